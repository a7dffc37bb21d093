/*
 * Runs a shop for the boss and the player holding the pact. The master client, or the single
 * player, keeps the real accounts, and each client mirrors only its own account. The host rolls
 * offers once per generated level and prices them from the level's haul goal. It settles purchases
 * that arrive as Photon events and pushes changed state back every quarter second. Bought
 * abilities, upgrade levels and sabotage charges then drive local effects: stat buffs on the
 * pacted avatar, a held-key radio link, a once-per-level block that cuts the boss's listening, and
 * three sabotages fired at a player the local player looks at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelteRel
{
    /// <summary>
    /// One instance does both the host and the client side. OnEvent routes each message by the
    /// first byte of its payload. Update runs the client ticks every frame and the host ticks only
    /// on the master client or in single player.
    /// </summary>
    internal class BossShop : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Every shop message uses this one event code; the first payload element picks the message
        /// type from the constants below.
        /// </summary>
        public const byte EventShop = 180;

        /// <summary>
        /// MsgState goes from host to one account holder and carries owned abilities, offers with
        /// prices and bought flags, upgrade levels and sabotage charges.
        /// </summary>
        private const byte MsgState = 0;
        /// <summary>
        /// MsgBuy carries an offer id from a client to the host. MsgDebug is only honoured while
        /// Plugin.TestMode is set.
        /// </summary>
        private const byte MsgBuy = 1;
        private const byte MsgDebug = 2;
        private const byte MsgPact = 3;   // Host → alle: wer den Pakt hält und sein Sortiment
        private const byte MsgUse = 4;    // eigener Client → Host: Sabotage auf einen Spieler
        private const byte MsgChop = 5;   // Host → alle: dieser Spieler hört abgehackt
        private const byte MsgBlock = 6;  // Gepackter → sein Herr: den Lauscher abschalten

        /// <summary>
        /// Price multiplies the haul goal by Income and a per-kind factor, then rounds to whole
        /// hundreds. With a goal of 10000 and AbilityFactor 2 this is 10000*0.15*2/100 = 30, so the
        /// price is 3000.
        /// </summary>
        private const float Income = 0.15f;
        private const float AbilityFactor = 2.0f;
        private const float UpgradeFactor = 1.0f;
        /// <summary>
        /// Each level already bought adds half the base factor to an upgrade's price. At level 2
        /// the factor is 1*(1+0.5*2) = 2, so the price doubles.
        /// </summary>
        private const float UpgradeRise = 0.5f;
        private const float ItemFactor = 0.6f;
        private const float SaboFactor = 0.5f;

        /// <summary>
        /// This is the upper bound on offers per roll; fewer appear when every pool runs dry first.
        /// </summary>
        private const int OfferCount = 4;

        /// <summary>
        /// Block and chop expiries are compared with unscaled time. Lure and door expiries are
        /// compared with Time.time.
        /// </summary>
        private const float BlockSeconds = 30f;
        private const float LureSeconds = 30f;
        private const float DoorSeconds = 10f;
        private const float ChopSeconds = 30f;
        /// <summary>
        /// Sabotage kinds are indices 0 to 2, cast to Sabo. The charge arrays and the "X:" offer
        /// ids use the same indices.
        /// </summary>
        internal const int SaboCount = 3;

        /// <summary>
        /// Set in Awake, so it points at the latest instance that has woken.
        /// </summary>
        internal static BossShop Instance;

        /// <summary>
        /// Mirrors the flags from the host's last MsgState for the local account. Update clears it
        /// while the local player is neither boss nor pacted.
        /// </summary>
        internal Ability Owned { get; private set; }
        /// <summary>
        /// Tests with a bitwise AND, so Ability values are combined as flags.
        /// </summary>
        internal bool Has(Ability a) => (Owned & a) != 0;
        internal int Level(Upgrade u) => myLevels[(int)u];

        /// <summary>
        /// Returns 0 unless the last MsgPact named the actor who holds the pact now. Levels left
        /// over from a previous pact holder are therefore ignored until the host broadcasts again.
        /// </summary>
        internal int PactLevel(Upgrade u) =>
            pactActor < 0 || pactActor != BossState.Instance.PactedActor ? 0 : pactLevels[(int)u];

        /// <summary>
        /// Reads the host-side boss account, so the value is only current on the master client.
        /// </summary>
        internal int HostBossLevel(Upgrade u) => boss.levels[(int)u];

        /// <summary>
        /// ShadowMark caps at one level; every other upgrade caps at three.
        /// </summary>
        internal static int ShadowMax(Upgrade u) => u != Upgrade.ShadowMark ? 3 : 1;

        /// <summary>
        /// Shadow upgrades are shared between the roles. Boss and pact levels are added, each only
        /// while that account has an actor. For example, boss 2 plus pact 1 gives 3, which reaches
        /// the cap of 3 and stops further offers.
        /// </summary>
        int ShadowSum(Upgrade u) =>
            (boss.actor >= 0 ? boss.levels[(int)u] : 0) + (pact.actor >= 0 ? pact.levels[(int)u] : 0);

        internal int HostShadowLevel(Upgrade u) => Mathf.Min(ShadowMax(u), ShadowSum(u));

        /// <summary>
        /// Passes German and English names to L.T. Any value not listed returns "?".
        /// </summary>
        internal static string Title(Ability a)
        {
            switch (a)
            {
                case Ability.Listen: return L.T("Zuhören", "Listen");
                case Ability.Watch: return L.T("Zuschauen", "Watch");
                case Ability.Swap: return L.T("Plätze tauschen", "Swap places");
                case Ability.Curse: return L.T("Todesfluch", "Death curse");
                case Ability.Fetch: return L.T("Pakt holen", "Fetch pact");
                case Ability.Radio: return L.T("Funk zum Boss", "Radio to the boss");
                case Ability.Block: return L.T("Lauscher abschalten", "Cut the eavesdropper");
                case Ability.Drag: return L.T("Fremde reinziehen", "Pull in strangers");
                default: return "?";
            }
        }

        internal static string Title(Upgrade u)
        {
            switch (u)
            {
                case Upgrade.Longer: return L.T("Länger hören/sehen", "Listen/watch longer");
                case Upgrade.FarReach: return L.T("Größere Reichweite", "Greater reach");
                case Upgrade.Payout: return L.T("Mehr Auszahlung", "Bigger payout");
                case Upgrade.Health: return L.T("Leben", "Health");
                case Upgrade.Stamina: return L.T("Ausdauer", "Stamina");
                case Upgrade.Sprint: return L.T("Sprinttempo", "Sprint speed");
                case Upgrade.Strength: return L.T("Griffkraft", "Grab strength");
                case Upgrade.Range: return L.T("Griffreichweite", "Grab range");
                case Upgrade.Jump: return L.T("Extrasprung", "Extra jump");
                case Upgrade.Tumble: return L.T("Taumelwurf", "Tumble launch");
                case Upgrade.Gentle: return L.T("Sanfte Hände", "Gentle hands");
                case Upgrade.Quiet: return L.T("Unauffälligkeit", "Stealth");
                case Upgrade.MoreShadows: return L.T("Schattenpakt: Mehr Schatten", "Shadow pact: More shadows");
                case Upgrade.DeepPuzzles: return L.T("Schattenpakt: Tiefere Rätsel", "Shadow pact: Deeper puzzles");
                case Upgrade.Brittle: return L.T("Schattenpakt: Brüchige Schatten", "Shadow pact: Brittle shadows");
                case Upgrade.HungryMahr: return L.T("Schattenpakt: Hungriger Nachtmahr", "Shadow pact: Hungry nightmare");
                case Upgrade.HeavySleep: return L.T("Schattenpakt: Schwerer Schlaf", "Shadow pact: Heavy sleep");
                case Upgrade.Veiled: return L.T("Schattenpakt: Verhüllte Schatten", "Shadow pact: Veiled shadows");
                case Upgrade.ShadowMark: return L.T("Schattenpakt: Schattenzeichen", "Shadow pact: Shadow mark");
                default: return "?";
            }
        }

        /// <summary>
        /// An offer id is a type letter, a separator and an argument starting at index 2. "A", "U",
        /// "X" and "S" carry an enum number; any other letter means the argument is an item
        /// dictionary key.
        /// </summary>
        internal static string Title(Offer o)
        {
            // Every id built in NewOffers and ItemGoods has this two-character prefix.
            string arg = o.id.Substring(2);
            switch (o.id[0])
            {
                case 'A': return Title((Ability)int.Parse(arg));
                case 'U': return Title((Upgrade)int.Parse(arg));
                case 'X': return "Sabotage: " + Title((Sabo)int.Parse(arg));
                case 'S': return SoulCrystals.NameOf((SoulType)int.Parse(arg));
                default:
                    // Falls back to the raw key when StatsManager, the entry or the item is
                    // missing.
                    var stats = StatsManager.instance;
                    return stats != null && stats.itemDictionary.TryGetValue(arg, out var item) && item != null
                        ? item.itemName : arg;
            }
        }

        /// <summary>
        /// Builds a one-line summary of the local holdings, joined with three spaces, or an empty
        /// string when there are none. Abilities come first in BossBuyable then PactAbilities
        /// order. Upgrades follow in enum order with their level, and sabotage charges come last.
        /// </summary>
        internal string Belongings()
        {
            var lines = BossBuyable.Concat(PactAbilities).Where(Has).Select(Title).ToList();
            foreach (Upgrade u in Enum.GetValues(typeof(Upgrade)))
                if (Level(u) > 0)
                    lines.Add($"{Title(u)} {Level(u)}x");
            for (int kind = 0; kind < SaboCount; kind++)
                if (myCharges[kind] > 0)
                    lines.Add($"{Title((Sabo)kind)} x{myCharges[kind]}");
            return lines.Count > 0 ? string.Join("   ", lines) : "";
        }

        /// <summary>
        /// Receive replaces this list as a whole on every MsgState, so a client never edits it in
        /// place.
        /// </summary>
        internal List<Offer> Offers { get; private set; } = new List<Offer>();

        /// <summary>
        /// These are client-side copies. Receive swaps in the arrays from the message, so after the
        /// first state their length follows the host's arrays.
        /// </summary>
        int[] myLevels = new int[UpgradeCount];
        int[] myCharges = new int[SaboCount];

        /// <summary>
        /// These are the starting abilities; HostTick gives a new boss one of them at random for
        /// free.
        /// </summary>
        internal static readonly Ability[] All =
            { Ability.Listen, Ability.Watch, Ability.Swap, Ability.Curse, Ability.Fetch };
        /// <summary>
        /// The boss can buy All plus Drag. Radio and Block are offered only to the pact holder.
        /// </summary>
        static readonly Ability[] BossBuyable = All.Concat(new[] { Ability.Drag }).ToArray();
        static readonly Ability[] PactAbilities = { Ability.Radio, Ability.Block };
        static readonly Upgrade[] BossGoods = { Upgrade.Longer, Upgrade.Payout };
        static readonly Upgrade[] PactGoods =
        {
            Upgrade.Health, Upgrade.Stamina, Upgrade.Sprint, Upgrade.Strength,
            Upgrade.Range, Upgrade.Jump, Upgrade.Tumble, Upgrade.Gentle, Upgrade.Quiet,
        };
        /// <summary>
        /// Shadow upgrades are offered to both accounts while the combined level stays under
        /// ShadowMax.
        /// </summary>
        static readonly Upgrade[] ShadowGoods =
        {
            Upgrade.MoreShadows, Upgrade.DeepPuzzles, Upgrade.Brittle, Upgrade.HungryMahr,
            Upgrade.HeavySleep, Upgrade.Veiled, Upgrade.ShadowMark,
        };
        /// <summary>
        /// Arrays are indexed by (int)Upgrade, so the Upgrade values must run from 0 without gaps.
        /// </summary>
        static readonly int UpgradeCount = Enum.GetValues(typeof(Upgrade)).Length;
        /// <summary>
        /// Apply changes avatar stats only for these upgrades. Gentle and Quiet are sold to the
        /// pact, but Apply does not touch them.
        /// </summary>
        static readonly Upgrade[] Stats =
        {
            Upgrade.Health, Upgrade.Stamina, Upgrade.Sprint, Upgrade.Strength,
            Upgrade.Range, Upgrade.Jump, Upgrade.Tumble,
        };
        // Gegenstandsarten (SemiFunc.itemType), die im Laden angeboten werden.
        static readonly int[] ShopItemTypes = { 0, 1, 6, 7, 8, 9, 10, 11, 15 };

        /// <summary>
        /// Client copy of the latest MsgPact: the pact actor and their upgrade levels. PactLevel
        /// and TickBuffs read it.
        /// </summary>
        int pactActor = -1;
        int[] pactLevels = new int[UpgradeCount];
        /// <summary>
        /// Host-side accounts, one for the boss and one for the pact holder. An actor of -1 means
        /// the role is empty.
        /// </summary>
        readonly Account boss = new Account(), pact = new Account();
        /// <summary>
        /// level stores the LevelId the offers were rolled for. dirty asks Send to push a MsgState
        /// on the next send tick.
        /// </summary>
        class Account
        {
            public int actor = -1;
            public Ability owned;
            public int level;
            public List<Offer> offers = new List<Offer>();
            public bool dirty;
            public int[] levels = new int[UpgradeCount];
            public int[] charges = new int[SaboCount];
        }
        /// <summary>
        /// sendTimer limits sends to every 0.25 s. pactResend forces a MsgPact every 10 s even
        /// without changes, so clients that missed one catch up. pactDirty forces one on the next
        /// send tick.
        /// </summary>
        float sendTimer, pactResend;
        bool pactDirty;

        /// <summary>
        /// Items the host spawned for a buyer this level. ofBoss ties each item to an account, so
        /// ForgetItems can drop them when that role changes hands.
        /// </summary>
        readonly List<MafiaItem> mafia = new List<MafiaItem>();
        class MafiaItem { public GameObject go; public string id; public int actor; public bool ofBoss; }

        /// <summary>
        /// Items held equipped at level end, with their inventory spot and rounded battery (-1 when
        /// the item has no battery), waiting to be spawned again.
        /// </summary>
        readonly List<Kept> kept = new List<Kept>();
        class Kept { public string id; public int actor; public bool ofBoss; public int spot; public int battery; }

        /// <summary>
        /// Spawned-again items waiting to be equipped. at is the time of the next attempt and tries
        /// counts the attempts.
        /// </summary>
        readonly List<Equip> equips = new List<Equip>();
        class Equip { public GameObject go; public int actor, spot, tries, battery; public float at; }

        /// <summary>
        /// restoredLevel is the LevelId whose items have already been restored. restoreAt is 0
        /// while no restore is scheduled.
        /// </summary>
        int restoredLevel;
        float restoreAt;

        int shellLevel;
        GameObject shell;

        /// <summary>
        /// applied holds the levels already added to buffed's stats, so Apply only ever adds the
        /// difference.
        /// </summary>
        PlayerAvatar buffed;
        int buffedLevel;
        float buffAt;
        /// <summary>
        /// The highest Health level already healed for. It keeps the bonus heal from repeating
        /// every level and is reset only when nobody holds the pact.
        /// </summary>
        int healSeen;
        readonly int[] applied = new int[UpgradeCount];

        /// <summary>
        /// TickLink recomputes this every frame from the held key.
        /// </summary>
        internal static bool RadioOn;
        /// <summary>
        /// blockedUntil is the unscaled time until which the boss's link is cut. blockUsedLevel is
        /// the LevelId in which the local pact holder spent their block.
        /// </summary>
        float blockedUntil;
        int blockUsedLevel;
        AudioSource noise;

        /// <summary>
        /// Holds the sabotage kind armed for the next middle click, or -1 when none is armed.
        /// </summary>
        internal int Loaded { get; private set; } = -1;
        /// <summary>
        /// Host only: maps a lured target actor to its expiry in Time.time. Every client fills
        /// chopped from MsgChop with unscaled expiries.
        /// </summary>
        readonly Dictionary<int, float> lured = new Dictionary<int, float>();
        readonly List<Shut> shut = new List<Shut>();
        class Shut { public PhysGrabHinge hinge; public float until; }
        readonly Dictionary<int, float> chopped = new Dictionary<int, float>();
        float lureTick;

        /// <summary>
        /// Registering here and removing in OnDestroy ties event delivery to this component's
        /// lifetime.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        /// <summary>
        /// Returns 0 outside a room. Account actors are compared against this value in single
        /// player.
        /// </summary>
        private static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        private void Update()
        {
            var s = BossState.Instance;
            bool inPact = s.LocalIsBoss || s.LocalIsPacted;

            // Once the local player leaves both roles, the mirrored shop data is wiped so no stale
            // abilities or charges stay usable.
            if (!inPact)
            {
                Owned = Ability.None;
                Offers.Clear();
                Array.Clear(myLevels, 0, myLevels.Length);
                Array.Clear(myCharges, 0, myCharges.Length);
            }
            // With no pact holder, the pact copy is forgotten; PactLevel and TickBuffs then see
            // nothing.
            if (s.PactedActor < 0)
            {
                pactActor = -1;
                Array.Clear(pactLevels, 0, pactLevels.Length);
            }

            TickShell();
            TickBuffs();
            TickLink();

            TickSabotageFire();
            TickChop();

            // Host duties run on the master client, or locally in single player.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostTick(s);
                HostTickItems();
                HostTickSabotage();
            }

            var kb = Keyboard.current;
            bool typing = ChatManager.instance != null && !ChatManager.instance.StateIsInactive();
            // The debug key works only in test mode, for a boss or pact holder, and not while chat
            // is open.
            if (kb != null && !typing && inPact && Plugin.TestMode)
            {
                if (kb[Plugin.DebugShopKey.Value].wasPressedThisFrame)
                {
                    if (SemiFunc.IsMasterClientOrSingleplayer())
                        HostDebug(LocalActor);
                    else
                        ToHost(MsgDebug);
                }
            }
        }

        // ------------------------------------------------------------------
        // Host: Lager, Preise, Käufe
        // ------------------------------------------------------------------

        static int LevelId()
        {
            // Returns the LevelGenerator's instance id once a level run has generated, and 0
            // otherwise. A change in this value marks a new level everywhere in the class.
            var l = LevelGenerator.Instance;
            return l != null && SemiFunc.RunIsLevel() && Acc.Get<bool>(l, "Generated", false)
                ? l.GetInstanceID() : 0;
        }

        /// <summary>
        /// Returns 0 without a RoundDirector, which blocks offer rolls and debug grants.
        /// </summary>
        static int Goal() => RoundDirector.instance != null
            ? Acc.Get<int>(RoundDirector.instance, "haulGoal", 0) : 0;

        /// <summary>
        /// Never returns less than 100. For example, a goal of 2000 with factor 1 gives 3, so 300.
        /// A goal of 200 gives 0.3, which rounds to 0 and is raised to 100.
        /// </summary>
        static int Price(float factor) => Mathf.Max(100, Mathf.RoundToInt(Goal() * Income * factor / 100f) * 100);

        /// <summary>
        /// Wipes an account for a new actor. Setting level to 0 makes the next in-level tick roll
        /// offers for them. Setting dirty sends them the empty state.
        /// </summary>
        static void Reset(Account a, int actor)
        {
            a.actor = actor;
            a.owned = Ability.None;
            a.level = 0;
            a.dirty = true;
            a.offers.Clear();
            Array.Clear(a.levels, 0, a.levels.Length);
            Array.Clear(a.charges, 0, a.charges.Length);
        }

        void HostTick(BossState s)
        {
            // When the boss changes, the old boss's delivered and kept items are forgotten and the
            // new boss starts with one random free ability.
            if (s.BossActor != boss.actor)
            {
                Reset(boss, s.BossActor);
                ForgetItems(true);
                if (boss.actor >= 0)
                {
                    // The integer Random.Range excludes its upper bound, so any of the five
                    // entries in All can be picked.
                    boss.owned = All[UnityEngine.Random.Range(0, All.Length)];
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[SelteRel][SHOP] neuer Boss startet mit: {Title(boss.owned)}");
                }
            }
            if (s.PactedActor != pact.actor)
            {
                Reset(pact, s.PactedActor);
                ForgetItems(false);
                pactDirty = true;
            }

            // Offers are rolled only after the level has generated and the goal is known.
            // Comparing with a.level keeps each account to one roll per level.
            int level = LevelId();
            if (level != 0 && Goal() > 0)
            {
                if (boss.actor >= 0 && boss.level != level)
                {
                    boss.level = level;
                    NewOffers(boss, true);
                    // Set after the boss roll as well, so MsgPact goes out on this tick.
                    pactDirty = true;
                }
                if (pact.actor >= 0 && pact.level != level)
                {
                    pact.level = level;
                    NewOffers(pact, false);
                    pactDirty = true;
                }
            }

            // Unscaled time keeps sends running even when the time scale is changed.
            sendTimer -= Time.unscaledDeltaTime;
            pactResend -= Time.unscaledDeltaTime;
            if (sendTimer > 0) return;
            sendTimer = 0.25f;
            Send(boss);
            Send(pact);

            // Broadcasts the pact holder and a copy of their levels to everyone, including the
            // host. A copy keeps later purchases from altering the sent array.
            if (pact.actor >= 0 && (pactDirty || pactResend <= 0))
            {
                pactDirty = false;
                pactResend = 10f;
                var data = new object[] { MsgPact, pact.actor, (int[])pact.levels.Clone() };
                if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(EventShop, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
        }

        /// <summary>
        /// Builds five pools: abilities the role lacks, sabotage kinds, role upgrades priced by
        /// their own level, shop items and soul crystals, and shadow upgrades under cap priced by
        /// the combined level. Each draw picks a non-empty pool uniformly, then an entry uniformly,
        /// and removes it. A small pool is therefore as likely per draw as a large one, and no
        /// offer repeats within a roll.
        /// </summary>
        void NewOffers(Account a, bool isBoss)
        {
            var pools = new List<List<Offer>> {
                (isBoss ? BossBuyable : PactAbilities).Where(x => (a.owned & x) == 0)
                    .Select(x => new Offer { id = "A:" + (int)x, price = Price(AbilityFactor) }).ToList(),
                Enumerable.Range(0, SaboCount)
                    .Select(i => new Offer { id = "X:" + i, price = Price(SaboFactor) }).ToList(),
                (isBoss ? BossGoods : PactGoods)
                    .Select(u => new Offer { id = "U:" + (int)u, price = Price(UpgradeFactor * (1 + UpgradeRise * a.levels[(int)u])) }).ToList(),
                ItemGoods().Select(id => new Offer { id = id, price = Price(ItemFactor) }).ToList(),
                ShadowGoods.Where(u => ShadowSum(u) < ShadowMax(u))
                    .Select(u => new Offer { id = "U:" + (int)u, price = Price(UpgradeFactor * (1 + UpgradeRise * ShadowSum(u))) }).ToList(),
            };
            // The new list replaces the old one, so earlier bought flags disappear with it.
            a.offers = new List<Offer>();
            while (a.offers.Count < OfferCount)
            {
                var avail = pools.Where(p => p.Count > 0).ToList();
                if (avail.Count == 0) break;
                var pool = avail[UnityEngine.Random.Range(0, avail.Count)];
                int i = UnityEngine.Random.Range(0, pool.Count);
                a.offers.Add(pool[i]);
                pool.RemoveAt(i);
            }
            a.dirty = true;
        }

        /// <summary>
        /// Sends only when the account is dirty and has an actor. The host's own account is handed
        /// straight to Receive, skipping the network.
        /// </summary>
        void Send(Account a)
        {
            if (!a.dirty || a.actor < 0) return;
            a.dirty = false;
            // The payload layout, indices 1 to 7, must match what Receive reads.
            var data = new object[] { MsgState, a == boss, (int)a.owned,
                a.offers.Select(o => o.id).ToArray(),
                a.offers.Select(o => o.price).ToArray(),
                a.offers.Select(o => o.bought).ToArray(),
                (int[])a.levels.Clone(), (int[])a.charges.Clone() };
            if (a.actor == LocalActor) Receive(data);
            else if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(EventShop, data, new RaiseEventOptions { TargetActors = new[] { a.actor } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Returns null for -1 and for any actor holding neither role. If both roles held the same
        /// actor, the boss account would win.
        /// </summary>
        Account AccountOf(int actor) => actor >= 0 && actor == boss.actor ? boss : actor >= 0 && actor == pact.actor ? pact : null;

        /// <summary>
        /// Checks that the offer exists and is unbought, that an ability is not owned yet, and that
        /// a shadow upgrade is still under its cap, since the other role may have bought it
        /// meanwhile. Only after HostTrySpend succeeds from the boss or pact purse is the purchase
        /// applied. Each offer can be bought once.
        /// </summary>
        void HostBuy(int actor, string id)
        {
            var a = AccountOf(actor);
            var offer = a?.offers.FirstOrDefault(o => o.id == id);
            if (offer == null || offer.bought || BossMoney.Instance == null) return;
            string arg = offer.id.Substring(2);
            if (offer.id[0] == 'A' && (a.owned & (Ability)int.Parse(arg)) != 0) return;
            if (offer.id[0] == 'U' && ShadowGoods.Contains((Upgrade)int.Parse(arg))
                && ShadowSum((Upgrade)int.Parse(arg)) >= ShadowMax((Upgrade)int.Parse(arg)))
                return;
            if (!BossMoney.Instance.HostTrySpend(a == boss, offer.price)) return;
            offer.bought = true;
            if (offer.id[0] == 'A') a.owned |= (Ability)int.Parse(arg);
            else if (offer.id[0] == 'U') a.levels[int.Parse(arg)]++;
            else if (offer.id[0] == 'X') a.charges[int.Parse(arg)]++;
            else HostDeliver(offer.id, actor);
            a.dirty = true;
            // A pact purchase can change levels other clients use, so MsgPact goes out on the next
            // send tick.
            if (a == pact) pactDirty = true;
            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SelteRel][SHOP] {(a == boss ? "Boss" : "Gepakter")} kauft {Title(offer)} für ${offer.price}");
        }

        /// <summary>
        /// Grants the larger of 10000 and a factor-10 price, then rolls new offers. A goal of
        /// 100000 gives 100000*0.15*10/100 = 1500, so 150000 is granted.
        /// </summary>
        void HostDebug(int actor)
        {
            var a = AccountOf(actor);
            if (a == null || BossMoney.Instance == null || Goal() <= 0) return;
            BossMoney.Instance.HostGrant(a == boss, Mathf.Max(10000, Price(10f)));
            NewOffers(a, a == boss);
            Plugin.Log.LogInfo("[SelteRel][SHOP] Test: Geld gutgeschrieben, neues Sortiment");
        }

        static void ToHost(params object[] data) =>
            PhotonNetwork.RaiseEvent(EventShop, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);

        /// <summary>
        /// The host buys directly. A client only sends the id, and the host checks and settles it.
        /// </summary>
        internal void Buy(Offer o)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                HostBuy(LocalActor, o.id);
            else
                ToHost(MsgBuy, o.id);
        }

        /// <summary>
        /// State, pact and chop messages are accepted only from the master client. A block from any
        /// sender is passed on, and ReceiveBlock checks the sender itself. All other types are
        /// handled only while this client is master.
        /// </summary>
        public void OnEvent(EventData e)
        {
            object[] d;
            if (e.Code == EventShop && (d = e.CustomData as object[]) != null && d.Length >= 1)
            {
                byte type = (byte)d[0];
                bool fromHost = PhotonNetwork.MasterClient != null && e.Sender == PhotonNetwork.MasterClient.ActorNumber;
                if (type == MsgState && fromHost)
                {
                    Receive(d);
                }
                else if (type == MsgPact && fromHost)
                {
                    pactActor = (int)d[1];
                    pactLevels = (int[])d[2];
                }
                else if (type == MsgChop && fromHost)
                {
                    chopped[(int)d[1]] = Time.unscaledTime + ChopSeconds;
                }
                else if (type == MsgBlock)
                {
                    ReceiveBlock(e.Sender);
                }
                else if (PhotonNetwork.IsMasterClient)
                {
                    if (type == MsgBuy) HostBuy(e.Sender, (string)d[1]);
                    else if (type == MsgUse) HostSabotage(e.Sender, (int)d[1], (int)d[2]);
                    else if (type == MsgDebug && Plugin.TestMode) HostDebug(e.Sender);
                }
            }
        }

        /// <summary>
        /// d[1] says whether the state belongs to the boss account. A message is dropped if the
        /// local role no longer matches, for example when roles changed while it was in flight.
        /// </summary>
        void Receive(object[] d)
        {
            var s = BossState.Instance;
            if ((bool)d[1] ? !s.LocalIsBoss : !s.LocalIsPacted) return;
            Owned = (Ability)(int)d[2];
            var ids = (string[])d[3];
            var prices = (int[])d[4];
            var bought = (bool[])d[5];
            Offers = ids.Select((id, i) => new Offer { id = id, price = prices[i], bought = bought[i] }).ToList();
            myLevels = (int[])d[6];
            myCharges = (int[])d[7];
        }

        /// <summary>
        /// Yields lazily: "I:" ids for enabled items that have a prefab and a listed type, then
        /// "S:" ids for every SoulType except Unknown.
        /// </summary>
        static IEnumerable<string> ItemGoods()
        {
            var stats = StatsManager.instance;
            if (stats != null)
            {
                foreach (var entry in stats.itemDictionary)
                {
                    var item = entry.Value;
                    if (item == null || item.disabled || item.prefab == null) continue;
                    if (!ShopItemTypes.Contains((int)item.itemType)) continue;
                    yield return "I:" + entry.Key;
                }
            }
            foreach (SoulType soul in Enum.GetValues(typeof(SoulType)))
                if (soul != SoulType.Unknown)
                    yield return "S:" + (int)soul;
        }

        /// <summary>
        /// Offline, an item is instantiated from its prefab; in a room, it is created as a room
        /// object. Returns null for an unknown id or a missing SoulCrystals instance.
        /// </summary>
        static GameObject Spawn(string id, Vector3 at)
        {
            string arg = id.Substring(2);
            if (id[0] == 'S')
                return SoulCrystals.Instance != null
                    ? SoulCrystals.Instance.SpawnForShop(at, (SoulType)int.Parse(arg)) : null;
            var stats = StatsManager.instance;
            if (stats == null || !stats.itemDictionary.TryGetValue(arg, out var item) || item == null) return null;
            if (!PhotonNetwork.InRoom)
                return Instantiate(item.prefab.Prefab, at, Quaternion.identity);
            return PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, at, Quaternion.identity, 0, null);
        }

        void HostDeliver(string id, int actor)
        {
            // Adds a small random offset so several deliveries do not spawn inside each other on
            // the tray.
            Vector3 at = OutOfBodyController.TraySpot + new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f), 0.18f, UnityEngine.Random.Range(-0.06f, 0.06f));
            var go = Spawn(id, at);
            if (go == null) { Plugin.Log.LogWarning($"[SelteRel][SHOP] Lieferung fehlgeschlagen: {id}"); return; }
            // Only items that actually spawned are tracked for the next level.
            mafia.Add(new MafiaItem { go = go, id = id, actor = actor, ofBoss = actor == boss.actor });
        }

        void ForgetItems(bool ofBoss)
        {
            mafia.RemoveAll(m => m.ofBoss == ofBoss);
            kept.RemoveAll(k => k.ofBoss == ofBoss);
        }

        /// <summary>
        /// An item counts as held when it is equipped. In a room, its owner id must also equal the
        /// avatar's view id; offline, any equipped item counts.
        /// </summary>
        static bool HeldBy(ItemEquippable eq, PlayerAvatar avatar)
        {
            if (eq == null || avatar == null || (!Acc.Get<bool>(eq, "isEquipped", false) && !eq.IsEquipped()))
                return false;
            return !PhotonNetwork.InRoom || Acc.Get<int>(eq, "ownerPlayerId", -1) == avatar.photonView.ViewID;
        }

        /// <summary>
        /// Moves each delivered item that its buyer holds equipped into kept, with its inventory
        /// spot and rounded battery. Then mafia and equips are cleared, so items not held drop out
        /// of tracking.
        /// </summary>
        internal void HostRememberItems()
        {
            foreach (var own in mafia)
            {
                if (own.go == null) continue;
                var eq = own.go.GetComponent<ItemEquippable>();
                if (!HeldBy(eq, SoulPlayers.AvatarOf(own.actor))) continue;
                var battery = own.go.GetComponent<ItemBattery>();
                kept.Add(new Kept { id = own.id, actor = own.actor, ofBoss = own.ofBoss,
                    spot = Acc.Get<int>(eq, "inventorySpotIndex", 0),
                    battery = battery != null ? Mathf.RoundToInt(battery.batteryLife) : -1 });
            }
            mafia.Clear();
            equips.Clear();
        }

        /// <summary>
        /// After a new level is seen, the restore waits 6 s, spawns each kept item above its owner,
        /// then tries to equip it once per second. restoredLevel limits this to once per level.
        /// </summary>
        void HostTickItems()
        {
            int level = LevelId();
            if (level != 0 && level != restoredLevel && kept.Count > 0)
            {
                // A restoreAt of 0 means no restore is scheduled yet, so the first tick in a new
                // level only schedules it.
                if (restoreAt <= 0)
                {
                    restoreAt = Time.time + 6f;
                }
                else if (Time.time >= restoreAt)
                {
                    restoredLevel = level;
                    restoreAt = 0;
                    foreach (var k in kept.ToList())
                    {
                        var avatar = SoulPlayers.AvatarOf(k.actor);
                        // Entries whose owner has no avatar or whose item fails to spawn are
                        // skipped, and kept is cleared after the loop.
                        if (avatar == null) continue;
                        var go = Spawn(k.id, avatar.transform.position + Vector3.up * 1.1f);
                        if (go == null) continue;
                        mafia.Add(new MafiaItem { go = go, id = k.id, actor = k.actor, ofBoss = k.ofBoss });
                        equips.Add(new Equip { go = go, actor = k.actor, spot = k.spot, battery = k.battery, at = Time.time + 1f });
                    }
                    kept.Clear();
                }
            }
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = equips.Count - 1; i >= 0; i--)
            {
                var e = equips[i];
                if (e.go == null) { equips.RemoveAt(i); continue; }
                if (Time.time < e.at) continue;
                var battery = e.go.GetComponent<ItemBattery>();
                // The battery is restored once; -1 then marks it as done.
                if (battery != null && e.battery >= 0) { battery.SetBatteryLife(e.battery); e.battery = -1; }
                var eq = e.go.GetComponent<ItemEquippable>();
                var avatar = SoulPlayers.AvatarOf(e.actor);
                if (eq == null || avatar == null || eq.IsEquipped()) { equips.RemoveAt(i); continue; }
                // An entry is dropped after four equip requests, one second apart, or as soon as
                // the item is equipped.
                if (++e.tries > 4) { equips.RemoveAt(i); continue; }
                e.at = Time.time + 1f;
                int spot = FreeSpot(avatar, e.spot);
                if (spot < 0) { equips.RemoveAt(i); continue; }
                eq.RequestEquip(spot, PhotonNetwork.InRoom ? avatar.photonView.ViewID : -1);
            }
        }

        /// <summary>
        /// Inventory spots are 0 to 2. The preferred spot is used if free, otherwise the lowest
        /// free one; -1 means all three are taken.
        /// </summary>
        static int FreeSpot(PlayerAvatar avatar, int preferred)
        {
            var taken = new HashSet<int>();
            foreach (var eq in FindObjectsOfType<ItemEquippable>())
                if (HeldBy(eq, avatar))
                    taken.Add(Acc.Get<int>(eq, "inventorySpotIndex", -1));
            if (preferred >= 0 && preferred < 3 && !taken.Contains(preferred)) return preferred;
            for (int spot = 0; spot < 3; spot++)
                if (!taken.Contains(spot)) return spot;
            return -1;
        }

        internal bool IsMafia(GameObject go) => go != null && mafia.Any(m => m.go == go);
        internal bool IsMafiaInstance(string instanceName) => mafia.Any(m => m.go != null
            && Acc.Get<string>(m.go.GetComponent<ItemAttributes>(), "instanceName", null) == instanceName);

        /// <summary>
        /// Builds invisible colliders once per level around OutOfBodyController.RoomCenter. The
        /// floor slab is 0.5 thick, centred 0.25 below, so its top lies at the centre's height.
        /// Three 4 m walls stand at -z, +x and -x, and the +z side stays open. A thin shelf goes
        /// under the tray.
        /// </summary>
        void TickShell()
        {
            int level = LevelId();
            // Rebuilds within the same level when the shell object has been destroyed.
            if (level == 0 || level == shellLevel && shell != null) return;
            shellLevel = level;
            shell = new GameObject("SelteRel_Raumhuelle");
            Vector3 center = OutOfBodyController.RoomCenter;
            Box(center + new Vector3(0f, -0.25f, 0f), new Vector3(10.8f, 0.5f, 10.8f));
            Box(center + new Vector3(0f, 2f, -5.2f), new Vector3(10.8f, 4f, 0.4f));
            Box(center + new Vector3(5.2f, 2f, 0f), new Vector3(0.4f, 4f, 10f));
            Box(center + new Vector3(-5.2f, 2f, 0f), new Vector3(0.4f, 4f, 10f));
            Vector3 tray = OutOfBodyController.TraySpot;
            Box(tray + Vector3.down * 0.04f, new Vector3(0.6f, 0.08f, 0.5f));
        }

        /// <summary>
        /// Walls are parented to the shell so they share its lifetime.
        /// </summary>
        void Box(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wand");
            wall.transform.SetParent(shell.transform, false);
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// On a level change, the buffed avatar and the applied levels are forgotten, and buffing
        /// waits 3 s. After that, the pact avatar named by MsgPact is buffed each frame. A previous
        /// avatar loses its bonuses when the target changes.
        /// </summary>
        void TickBuffs()
        {
            int level = LevelId();
            if (level != buffedLevel)
            {
                buffedLevel = level;
                buffed = null;
                buffAt = Time.time + 3f;
                Array.Clear(applied, 0, applied.Length);
            }
            if (level == 0 || Time.time < buffAt) return;
            var target = pactActor >= 0 && pactActor == BossState.Instance.PactedActor ? SoulPlayers.AvatarOf(pactActor) : null;
            if (buffed != null && buffed != target)
            {
                Apply(buffed, true);
                buffed = null;
            }
            if (target == null)
            {
                if (BossState.Instance.PactedActor < 0) healSeen = 0;
                return;
            }
            buffed = target;
            // Runs every frame, but Apply skips each stat whose delta is zero.
            Apply(target, false);
        }

        /// <summary>
        /// For each stat, adds want minus applied and records want. Passing remove drives want to
        /// 0. Health adds 20 max per level for any avatar, but clamps and heals only the local one,
        /// and only for levels above healSeen. For example, level 2 first gives +40 max and 40
        /// heal; after a new level it gives +40 max again with no heal.
        /// </summary>
        void Apply(PlayerAvatar avatar, bool remove)
        {
            bool local = avatar == PlayerAvatar.instance;
            var pc = PlayerController.instance;
            foreach (var u in Stats)
            {
                int want = remove ? 0 : pactLevels[(int)u];
                int delta = want - applied[(int)u];
                if (delta == 0) continue;
                applied[(int)u] = want;
                switch (u)
                {
                    case Upgrade.Health:
                        var health = Acc.Get<PlayerHealth>(avatar, "playerHealth", null);
                        if (health == null) break;
                        int max = Acc.Get<int>(health, "maxHealth", 100) + 20 * delta;
                        Acc.Set(health, "maxHealth", max);
                        if (!local) break;
                        if (Acc.Get<int>(health, "health", 0) > max) Acc.Set(health, "health", max);
                        if (want > healSeen)
                        {
                            health.Heal(20 * (want - healSeen), false);
                            healSeen = want;
                        }
                        break;
                    // Stamina, Sprint and Jump touch PlayerController, so they apply only when the
                    // buffed avatar is the local player. Stamina refills only when it goes up.
                    case Upgrade.Stamina:
                        if (!local || pc == null) break;
                        pc.EnergyStart += 10 * delta;
                        if (delta > 0) pc.EnergyCurrent = pc.EnergyStart;
                        break;
                    case Upgrade.Sprint:
                        if (!local || pc == null) break;
                        pc.SprintSpeed += delta;
                        Acc.Set(pc, "SprintSpeedUpgrades", Acc.Get<float>(pc, "SprintSpeedUpgrades", 0f) + delta);
                        Acc.Set(pc, "playerOriginalSprintSpeed", Acc.Get<float>(pc, "playerOriginalSprintSpeed", 0f) + delta);
                        break;
                    // Each Strength level adds 0.2 grab strength, and each Range level adds 1 grab
                    // range, on whichever avatar is buffed.
                    case Upgrade.Strength:
                    case Upgrade.Range:
                        var grabber = Acc.Get<PhysGrabber>(avatar, "physGrabber", null);
                        if (grabber == null) break;
                        if (u == Upgrade.Strength)
                            Acc.Set(grabber, "grabStrength", Acc.Get<float>(grabber, "grabStrength", 1f) + 0.2f * delta);
                        else
                            Acc.Set(grabber, "grabRange", Acc.Get<float>(grabber, "grabRange", 4f) + delta);
                        break;
                    case Upgrade.Jump:
                        if (!local || pc == null) break;
                        Acc.Set(pc, "JumpExtra", Acc.Get<int>(pc, "JumpExtra", 0) + delta);
                        break;
                    case Upgrade.Tumble:
                        var tumble = Acc.Get<PlayerTumble>(avatar, "tumble", null);
                        if (tumble != null) Acc.Set(tumble, "tumbleLaunch", Acc.Get<int>(tumble, "tumbleLaunch", 0) + delta);
                        break;
                }
            }
        }

        internal bool LinkBlocked => Time.unscaledTime < blockedUntil;

        /// <summary>
        /// An avatar counts as alive when it is not null and its isDisabled value is false.
        /// </summary>
        static bool Alive(PlayerAvatar p) => p != null && !Acc.Get<bool>(p, "isDisabled", false);

        /// <summary>
        /// Keys count as free when a keyboard exists and chat is inactive or absent.
        /// </summary>
        static bool KeysFree() => Keyboard.current != null
            && (ChatManager.instance == null || ChatManager.instance.StateIsInactive());

        // Die Verbindung besteht genau so lange, wie die Taste gehalten wird – und nur
        // dann, wenn auch der Boss da ist.
        void TickLink()
        {
            var s = BossState.Instance;
            var me = PlayerAvatar.instance;
            bool inLevel = SemiFunc.RunIsLevel();
            // Only the boss keeps a block timer; any other role clears it.
            if (!s.LocalIsBoss) blockedUntil = 0;

            bool want = false;
            // The link needs a level, the pact role, the Radio ability, the key held, and both the
            // local player and the boss alive.
            if (inLevel && s.LocalIsPacted && Has(Ability.Radio)
                && KeysFree() && Keyboard.current[Plugin.RadioKey.Value].isPressed)
                want = Alive(me) && Alive(SoulPlayers.AvatarOf(s.BossActor));
            RadioOn = want;
        }

        /// <summary>
        /// Allows one block per level, because the stored LevelId only matches within the level
        /// where it was used.
        /// </summary>
        internal bool BlockUsed => LevelId() != 0 && blockUsedLevel == LevelId();

        /// <summary>
        /// Marks the block as used before sending it, then sends it only to the boss's actor.
        /// </summary>
        internal void UseBlock()
        {
            var s = BossState.Instance;
            if (!SemiFunc.RunIsLevel() || !s.LocalIsPacted || !Has(Ability.Block)
                || !Alive(PlayerAvatar.instance)
                || BlockUsed) return;
            blockUsedLevel = LevelId();
            PhotonNetwork.RaiseEvent(EventShop, new object[] { MsgBlock }, new RaiseEventOptions { TargetActors = new[] { s.BossActor } }, SendOptions.SendReliable);
        }

        void ReceiveBlock(int sender)
        {
            var s = BossState.Instance;
            // Accepted only on the boss and only from the current pact holder, so a block from
            // anyone else is ignored.
            if (!s.LocalIsBoss || sender != s.PactedActor) return;
            blockedUntil = Time.unscaledTime + BlockSeconds;
            // Was der Boss aufgedreht hatte, geht sofort zu.
            bool crackled = s.Listening || s.Watching;
            if (s.Listening) s.RequestListening(false);
            if (s.Watching) s.RequestWatching(false);
            // The static plays longer when something was open (1.4 s) than when nothing was (0.6
            // s).
            Static(crackled ? 1.4f : 0.6f);
        }

        // Das kurze Aufrauschen, wenn der Boss in den abgeschalteten Funk sprechen will.
        internal bool RefuseLink()
        {
            // Returns false and stays silent while the link is not blocked.
            if (!LinkBlocked) return false;
            Static(0.4f);
            return true;
        }

        /// <summary>
        /// On first use, builds a one-second looping mono clip: 22050 samples at 22050 Hz. Each
        /// random sample has half of the previous one subtracted and is halved. A slow Perlin gate
        /// lowers stretches where the gate is not above 0.55 to 35%. Volume is fixed from
        /// Plugin.Vol when the source is created. Each call restarts playback and schedules a stop
        /// after the given seconds.
        /// </summary>
        void Static(float seconds)
        {
            if (noise == null)
            {
                var samples = new float[22050];
                // The fixed seed makes the same noise every time the clip is built.
                var rng = new System.Random(7);
                float last = 0f;
                for (int i = 0; i < samples.Length; i++)
                {
                    float n = (float)(rng.NextDouble() * 2.0 - 1.0);
                    float gate = Mathf.PerlinNoise(i * 0.004f, 0.5f) > 0.55f ? 1f : 0.35f;
                    samples[i] = (n - 0.5f * last) * 0.5f * gate;
                    last = n;
                }
                var clip = AudioClip.Create("SelteRel_Rauschen", samples.Length, 1, 22050, false);
                clip.SetData(samples, 0);
                noise = gameObject.AddComponent<AudioSource>();
                noise.spatialBlend = 0f;
                noise.clip = clip;
                noise.loop = true;
                noise.volume = 0.18f * Plugin.Vol;
            }
            noise.Play();
            noise.SetScheduledEndTime(AudioSettings.dspTime + seconds);
        }

        // ------------------------------------------------------------------
        // Sabotage
        // ------------------------------------------------------------------

        internal int Charges(int kind) => myCharges[kind];

        /// <summary>
        /// Arming needs a charge. Loading the armed kind again disarms it.
        /// </summary>
        internal void Load(int kind)
        {
            if (myCharges[kind] <= 0) return;
            Loaded = Loaded == kind ? -1 : kind;
        }

        /// <summary>
        /// Any value other than Doors and Lure is named as voice scrambling.
        /// </summary>
        internal static string Title(Sabo s)
        {
            switch (s)
            {
                case Sabo.Doors: return L.T("Türen zuschlagen", "Slam doors");
                case Sabo.Lure: return L.T("Monster locken", "Lure monsters");
                default: return L.T("Stimme stören", "Scramble voice");
            }
        }

        /// <summary>
        /// Disarms when the charges are gone or the local player leaves both roles. Otherwise fires
        /// on a middle click in a level, with keys free and the local player alive, at the
        /// looked-at player. Loaded is cleared before sending, so each click makes one attempt; the
        /// host checks and spends the charge.
        /// </summary>
        void TickSabotageFire()
        {
            var s = BossState.Instance;
            if (Loaded >= 0 && (myCharges[Loaded] <= 0 || !s.LocalIsBoss && !s.LocalIsPacted))
                Loaded = -1;
            if (Loaded < 0 || !SemiFunc.RunIsLevel() || !KeysFree() || Mouse.current == null
                || !Mouse.current.middleButton.wasPressedThisFrame) return;
            if (!Alive(PlayerAvatar.instance)) return;
            var target = LookedAt();
            if (target == null) return;
            int targetActor = SoulPlayers.ActorOf(target);
            int kind = Loaded;
            Loaded = -1;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                HostSabotage(LocalActor, kind, targetActor);
            else
                ToHost(MsgUse, kind, targetActor);
        }

        /// <summary>
        /// Picks the living player closest to the view axis, aiming 0.8 m above their origin,
        /// within 8 degrees. The angle is reduced by the angular radius of 0.4 m at that distance:
        /// at 4 m, atan2(0.4, 4) is about 5.7 degrees, so a player 12 degrees off counts as about
        /// 6.3. Any hit on the Default layer that is not part of a player blocks the line of sight.
        /// </summary>
        static PlayerAvatar LookedAt()
        {
            var cam = Camera.main;
            if (cam == null) return null;
            PlayerAvatar best = null;
            float bestAngle = 8f;
            int mask = LayerMask.GetMask("Default");
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || p == PlayerAvatar.instance || !Alive(p)) continue;
                Vector3 to = p.transform.position + Vector3.up * 0.8f - cam.transform.position;
                float angle = Vector3.Angle(cam.transform.forward, to);
                angle -= Mathf.Atan2(0.4f, to.magnitude) * Mathf.Rad2Deg;
                if (angle >= bestAngle) continue;
                bool blocked = Physics.RaycastAll(cam.transform.position, to.normalized, to.magnitude, mask, QueryTriggerInteraction.Ignore)
                    .Any(h => h.collider.GetComponentInParent<PlayerAvatar>() == null && h.collider.GetComponentInParent<PlayerController>() == null);
                if (blocked) continue;
                bestAngle = angle;
                best = p;
            }
            return best;
        }

        /// <summary>
        /// Checks the account, kind, charge, a living target other than the user, and a running
        /// level. Then spends one charge and marks the account dirty so the user sees the new
        /// count.
        /// </summary>
        void HostSabotage(int user, int kind, int targetActor)
        {
            var a = AccountOf(user);
            var target = SoulPlayers.AvatarOf(targetActor);
            if (a == null || kind < 0 || kind >= SaboCount || a.charges[kind] <= 0 || user == targetActor
                || !Alive(target) || LevelId() == 0) return;
            a.charges[kind]--;
            a.dirty = true;
            switch ((Sabo)kind)
            {
                case Sabo.Lure:
                    lured[targetActor] = Time.time + LureSeconds;
                    // Zeroing lureTick makes the next host tick lure monsters at once instead of
                    // after up to 2 s.
                    lureTick = 0f;
                    break;
                case Sabo.Doors:
                    SlamDoors(target);
                    break;
                default:
                    var data = new object[] { MsgChop, targetActor };
                    // ReceiverGroup.All includes the host. Outside a room no chop message is sent.
                    if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(EventShop, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                    break;
            }
            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SelteRel][SABO] {Title((Sabo)kind)} auf Actor {targetActor}");
        }

        /// <summary>
        /// Finds the modules of the rooms the target is in and collects the colliders of every room
        /// volume in those modules. Every live hinge within 1.2 m (squared 1.44) of such a collider
        /// has its grabbers released for 0.5 s, is closed if open, and is held shut for
        /// DoorSeconds.
        /// </summary>
        void SlamDoors(PlayerAvatar target)
        {
            var rooms = target.RoomVolumeCheck != null ? target.RoomVolumeCheck.CurrentRooms : null;
            var modules = new HashSet<Module>();
            if (rooms != null)
                foreach (var room in rooms)
                    if (room != null && room.Module != null)
                        modules.Add(room.Module);
            var colliders = new List<Collider>();
            foreach (var volume in FindObjectsOfType<RoomVolume>())
                if (volume != null && volume.Module != null && modules.Contains(volume.Module))
                    colliders.AddRange(volume.GetComponentsInChildren<Collider>());
            int count = 0;
            foreach (var hinge in FindObjectsOfType<PhysGrabHinge>())
            {
                if (Acc.Get<bool>(hinge, "dead", false) || Acc.Get<bool>(hinge, "broken", false)) continue;
                Vector3 p = hinge.transform.position;
                // ClosestPoint is only tested on colliders that are not non-convex mesh colliders.
                if (!colliders.Any(c => c != null && (!(c is MeshCollider mc) || mc.convex)
                    && (c.ClosestPoint(p) - p).sqrMagnitude < 1.44f)) continue;
                var grab = hinge.GetComponent<PhysGrabObject>();
                var view = hinge.GetComponent<PhotonView>();
                if (grab != null && view != null && grab.playerGrabbing != null)
                    foreach (var grabber in grab.playerGrabbing.ToList())
                        if (grabber != null && PhotonNetwork.InRoom)
                            grabber.OverrideGrabRelease(view.ViewID, 0.5f);
                if (!Acc.Get<bool>(hinge, "closed", true))
                {
                    Hold(hinge);
                    AccessTools.Method(typeof(PhysGrabHinge), "CloseImpulse").Invoke(hinge, new object[] { true, true });
                }
                // Removing first means a hinge hit again gets a fresh timer instead of a second
                // entry.
                shut.RemoveAll(x => x.hinge == hinge);
                shut.Add(new Shut { hinge = hinge, until = Time.time + DoorSeconds });
                count++;
            }
            Plugin.Log.LogInfo($"[SelteRel][SABO] {count} Türen/Klappen zu");
        }

        /// <summary>
        /// Stops a non-kinematic body and places it at the hinge's rest position and rotation, then
        /// clears closing and sets closedForceTimer.
        /// </summary>
        static void Hold(PhysGrabHinge hinge)
        {
            var grab = hinge.GetComponent<PhysGrabObject>();
            var rb = grab != null ? grab.rb : null;
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = Acc.Get<Vector3>(hinge, "restPosition", rb.position);
                rb.rotation = Acc.Get<Quaternion>(hinge, "restRotation", rb.rotation);
            }
            Acc.Set(hinge, "closing", false);
            Acc.Set(hinge, "closedForceTimer", 0.25f);
        }

        /// <summary>
        /// Re-holds each listed hinge every physics step and marks it closed until it expires,
        /// breaks or is destroyed. The list is only filled by SlamDoors in HostSabotage.
        /// </summary>
        private void FixedUpdate()
        {
            for (int i = shut.Count - 1; i >= 0; i--)
            {
                var s = shut[i];
                if (s.hinge == null || Time.time > s.until || Acc.Get<bool>(s.hinge, "broken", false))
                {
                    shut.RemoveAt(i);
                    continue;
                }
                Hold(s.hinge);
                Acc.Set(s.hinge, "closed", true);
            }
        }

        /// <summary>
        /// Outside a level, lures and held doors are dropped. Every 2 s, each lured target still
        /// alive and in time makes the EnemyDirector investigate a point 0.2 m above them; expired
        /// or dead targets are removed.
        /// </summary>
        void HostTickSabotage()
        {
            if (LevelId() == 0)
            {
                lured.Clear();
                shut.Clear();
                return;
            }
            if (lured.Count == 0) return;
            lureTick -= Time.deltaTime;
            if (lureTick > 0) return;
            lureTick = 2f;
            foreach (var entry in lured.ToList())
            {
                var avatar = SoulPlayers.AvatarOf(entry.Key);
                if (Time.time > entry.Value || !Alive(avatar))
                    lured.Remove(entry.Key);
                else if (EnemyDirector.instance != null)
                    EnemyDirector.instance.SetInvestigate(avatar.transform.position + Vector3.up * 0.2f, 60f, false);
            }
        }

        /// <summary>
        /// On every client except the chopped player's own, that player's voice is muted in short
        /// gaps. A gap is when Perlin noise over time, offset per actor, is below 0.5, or during
        /// the first 0.09 s of each 0.31 s cycle. Entries end on expiry, on a missing avatar, or
        /// outside a level.
        /// </summary>
        void TickChop()
        {
            if (chopped.Count == 0) return;
            foreach (var entry in chopped.ToList())
            {
                var avatar = SoulPlayers.AvatarOf(entry.Key);
                if (Time.unscaledTime > entry.Value || avatar == null || !SemiFunc.RunIsLevel())
                {
                    chopped.Remove(entry.Key);
                    continue;
                }
                if (avatar == PlayerAvatar.instance) continue;
                var voice = Acc.Get<PlayerVoiceChat>(avatar, "voiceChat", null);
                float t = Time.unscaledTime;
                bool gap = Mathf.PerlinNoise(t * 9f, entry.Key * 3.7f) < 0.5f || Mathf.Repeat(t, 0.31f) < 0.09f;
                // Each frame in a gap renews a 0.03 s mute, so the mute stops soon after the gap
                // ends.
                if (voice != null && gap) voice.OverrideVolumeMute(0.03f);
            }
        }
    }
}
