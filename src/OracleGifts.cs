/*
 * Runs the oracle's offers from roll to delivery: Roll builds a free side and, from rank 1 up, a
 * paid side with a price, Accept stores the chosen side, and Deliver later applies the price and
 * hands out the gifts. Oracle upgrade stages live in a static array that is reset on a new run and
 * mirrored into a Photon player property, so every client can add up the team's stages. Item and
 * crystal gifts, and raising the haul goal, run only on the master client or offline; other
 * clients forward them to the master by event. OracleGiftRunner watches the out-of-body state,
 * calls Deliver shortly after the player returns, and applies protection and curse effects every
 * frame. The calls must run in the order Roll, Accept, then Deliver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SelteRel
{
    /// <summary>Die Gaben des Orakels: ein geschenktes Stück und optional ein Preis, der bleibt.</summary>
    internal static class OracleGifts
    {
        /// <summary>
        /// Both name arrays are indexed by (int)OracleUp, so their order must match the enum and
        /// UpMax.
        /// </summary>
        public static readonly string[] UpNames = { "Herzschlag", "Kaltes Licht", "Fernsicht", "Tarnschläfer", "Traumschild" };
        static readonly string[] UpNamesEn = { "Heartbeat", "Cold Light", "Far Sight", "Nightwalker", "Dream Shield" };
        internal static string UpName(OracleUp u) => L.En ? UpNamesEn[(int)u] : UpNames[(int)u];
        /// <summary>
        /// Highest stage for each upgrade, in the same index order; PickGift offers an upgrade only
        /// while its level is below this, and Deliver clamps to it.
        /// </summary>
        public static readonly int[] UpMax = { 3, 3, 1, 2, 1 };
        const string PropUps = "BP_OU", PropMute = "BP_Mute";
        /// <summary>
        /// This client's own upgrade stages; the team view comes from the published copies in
        /// TeamLevel and TeamMax.
        /// </summary>
        static readonly int[] levels = new int[5];
        public static int Level(OracleUp u) => levels[(int)u];
        /// <summary>
        /// levelsCompleted as seen by the previous CheckRun; a drop below it marks a new run.
        /// </summary>
        static int lastLevels;
        /// <summary>
        /// Offer rank read by Roll: 0 gives at most a free gift, 1 to 3 add a paid side with richer
        /// gifts.
        /// </summary>
        public static int VisitRank;
        /// <summary>
        /// Set by Accept and consumed by Deliver; Roll clears it so an old choice is never
        /// delivered with a new offer.
        /// </summary>
        static OfferSide chosen;
        public static bool GiftDue => chosen != null;
        /// <summary>
        /// One flag per Curse value; Cursed honours them only while curseLevel equals the current
        /// LevelGenerator instance id, so they lapse once a new generator exists.
        /// </summary>
        static readonly bool[] curses = new bool[3];
        static int curseLevel;
        /// <summary>
        /// Deadline in Time.unscaledTime seconds, set by the runner after delivery.
        /// </summary>
        public static float ProtectedUntil;
        public static bool Cursed(Curse c) => curses[(int)c] && CurrentLevelId() == curseLevel;
        public static int MahrCurse => Cursed(Curse.Hunted) ? 1 : 0;
        public static bool Protected => Time.unscaledTime < ProtectedUntil;
        static int CurrentLevelId() => LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
        static readonly SemiFunc.itemType[] ItemTypes = { SemiFunc.itemType.health_pack_small, SemiFunc.itemType.health_pack_medium, SemiFunc.itemType.health_pack_large, SemiFunc.itemType.tracker, SemiFunc.itemType.drone_gas, SemiFunc.itemType.drone_feather, SemiFunc.itemType.drone_explosive, SemiFunc.itemType.drone_zero_gravity, SemiFunc.itemType.drone_shockwave, SemiFunc.itemType.gun_stungun, SemiFunc.itemType.gun_tranq, SemiFunc.itemType.gun_blaster, SemiFunc.itemType.gun_spiker, SemiFunc.itemType.gun_handgun, SemiFunc.itemType.gun_shotgun, SemiFunc.itemType.mine_stun, SemiFunc.itemType.mine_explosive, SemiFunc.itemType.mine_inhibitor };

        /// <summary>
        /// Example: lastLevels is 4 and the new run reports 0, so all stages are cleared and the
        /// zeros are published before any new offer is rolled.
        /// </summary>
        public static void CheckRun()
        {
            int done = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            if (done < lastLevels)
            {
                Array.Clear(levels, 0, levels.Length);
                Publish();
                Plugin.Log.LogInfo("[SelteRel][ORAKEL] neuer Lauf: Orakel-Upgrades zurückgesetzt");
            }
            lastLevels = done;
        }
        /// <summary>
        /// Sends a clone, so the array stored in the property is not the live levels array; outside
        /// a room nothing is published and only the local array counts.
        /// </summary>
        static void Publish()
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropUps, (int[])levels.Clone() } });
        }
        /// <summary>team-weiter Stand des Upgrades – jeder bekommt den Bonus.</summary>
        public static int TeamLevel(OracleUp u)
        {
            // Adds every player's published stage; players with no property or a too-short array
            // count as 0. Two players at stages 2 and 1 give 3, which can exceed UpMax.
            if (!PhotonNetwork.InRoom) return levels[(int)u];
            int sum = 0;
            foreach (var p in PhotonNetwork.PlayerList)
            {
                if (!p.CustomProperties.TryGetValue(PropUps, out var v)) continue;
                if (v is int[] a && a.Length > (int)u) sum += a[(int)u];
            }
            return sum;
        }
        /// <summary>team-weiter Höchststand.</summary>
        public static int TeamMax(OracleUp u)
        {
            // Like TeamLevel, but takes the highest single stage, so the result never exceeds what
            // one player holds.
            if (!PhotonNetwork.InRoom) return levels[(int)u];
            int max = 0;
            foreach (var p in PhotonNetwork.PlayerList)
            {
                if (!p.CustomProperties.TryGetValue(PropUps, out var v)) continue;
                if (v is int[] a && a.Length > (int)u) max = Mathf.Max(max, a[(int)u]);
            }
            return max;
        }
        /// <summary>Wer mit der Stimme bezahlt hat, bleibt stumm, bis die Frist abläuft.</summary>
        public static bool Voiceless(PlayerAvatar p)
        {
            // PropMute holds a PhotonNetwork.Time deadline as a double, written by Deliver; the
            // result is false without an owner, outside a room, or when the value is missing or of
            // another type.
            var pv = p != null ? p.photonView : null;
            var owner = pv != null ? pv.Owner : null;
            if (owner != null && PhotonNetwork.InRoom
                && owner.CustomProperties.TryGetValue(PropMute, out var v) && v is double t)
                return PhotonNetwork.Time < t;
            return false;
        }

        public static OracleOffer Roll()
        {
            // CheckRun runs first so a new run's reset happens before open upgrades are chosen.
            CheckRun();
            chosen = null;
            var rank = VisitRank;
            // At rank 0 three rolls in four return null, so there is no offer at all.
            if (rank == 0 && UnityEngine.Random.value >= 0.25f) return null;
            var o = new OracleOffer { rank = rank, free = new OfferSide() };
            o.free.gifts.Add(PickGift(rank));
            if (rank > 0)
            {
                o.paid = new OfferSide();
                // The paid side rolls one tier higher, capped at 4; rank 3 adds a second tier-3
                // gift. Example rank 2: free side PickGift(2), paid side PickGift(3, true).
                o.paid.gifts.Add(PickGift(Mathf.Min(4, rank + 1), true));
                if (rank == 3) o.paid.gifts.Add(PickGift(3, true));
                RollPrice(o.paid, rank);
            }
            Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Angebot (Rang {rank}): gratis {o.free.Label}"
                + (o.paid != null ? $" | mit Preis {o.paid.Label} ({o.paid.PriceText})" : ""));
            return o;
        }

        /// <summary>
        /// Sorted by valueMax, then by name ordinally, so the index bands in PickGift run from
        /// cheap to costly in a fixed order.
        /// </summary>
        static List<Item> Items(bool upgrades)
        {
            var sm = StatsManager.instance;
            if (sm == null) return new List<Item>();
            return sm.itemDictionary.Values
                .Where(i => i != null && !i.disabled && i.physicalItem && i.prefab != null
                    && (upgrades ? i.itemType == SemiFunc.itemType.item_upgrade || i.itemType == SemiFunc.itemType.player_upgrade
                        : ItemTypes.Contains(i.itemType)))
                .OrderBy(i => i.value != null ? i.value.valueMax : 0f).ThenBy(i => i.name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Falls back to the internal name when the display name is empty or "N/A".
        /// </summary>
        static string NameOf(Item i) => !string.IsNullOrEmpty(i.itemName) && i.itemName != "N/A" ? i.itemName : i.name;

        static Gift PickGift(int tier, bool paid = false)
        {
            // The same roll drives both the oracle-upgrade and the upgrade-item checks. At tier 3,
            // a roll below 0.35 gives an oracle upgrade and 0.35 to 0.75 gives an upgrade item;
            // with no open upgrades the whole range below 0.75 goes to upgrade items.
            float roll = UnityEngine.Random.value;
            var open = Enumerable.Range(0, 4).Where(i => levels[i] < UpMax[i]).ToList();
            if (open.Count > 0 && ((tier >= 3 && roll < 0.35f) || (tier == 2 && paid && roll < 0.25f)))
            {
                var u = (OracleUp)open[UnityEngine.Random.Range(0, open.Count)];
                return new Gift { kind = GiftKind.OracleUp, up = u, name = UpName(u) + " " + Roman(levels[(int)u] + 1) };
            }
            var upgrades = Items(true);
            if (upgrades.Count > 0 && ((tier >= 3 && roll < 0.75f) || (tier == 2 && roll < 0.45f) || (tier == 1 && paid && roll < 0.3f)))
            { var it = upgrades[UnityEngine.Random.Range(0, upgrades.Count)]; return new Gift { kind = GiftKind.Upgrade, item = it.name, name = NameOf(it) }; }
            // A fresh random value is drawn here, so at tiers 0 and 1 about a third of the
            // remaining picks become a crystal.
            if (tier <= 1 && UnityEngine.Random.value < 0.35f)
            {
                var kinds = new[] { SoulType.Chain, SoulType.Shatter, SoulType.Treasure, SoulType.BlackHole, SoulType.Rewind, SoulType.Silence, SoulType.Energy, SoulType.Switch };
                var k = kinds[UnityEngine.Random.Range(0, kinds.Length)];
                return new Gift { kind = GiftKind.Crystal, crystal = k, name = SoulCrystals.NameOf(k) };
            }
            var all = Items(false);
            // With no eligible items, an Energy crystal is given so a gift always exists.
            if (all.Count == 0) { var k = SoulType.Energy; return new Gift { kind = GiftKind.Crystal, crystal = k, name = SoulCrystals.NameOf(k) }; }
            // lo and hi choose a band of the sorted list. Example with 20 items at tier 2: a =
            // floor(7) = 7, b = ceil(17) = 17, and Random.Range(7, 17) picks index 7 to 16.
            // Clamping b to at least a + 1 keeps the range from being empty, so with one item
            // index 0 is chosen.
            float lo = tier <= 0 ? 0f : tier == 1 ? 0.1f : tier == 2 ? 0.35f : 0.6f;
            float hi = tier <= 0 ? 0.45f : tier == 1 ? 0.6f : tier == 2 ? 0.85f : 1f;
            int a = Mathf.Clamp(Mathf.FloorToInt(lo * all.Count), 0, all.Count - 1);
            int b = Mathf.Clamp(Mathf.CeilToInt(hi * all.Count), a + 1, all.Count);
            var it2 = all[UnityEngine.Random.Range(a, b)];
            return new Gift { kind = GiftKind.Item, item = it2.name, name = NameOf(it2) };
        }

        /// <summary>
        /// Every value from 3 up prints "III", which is UpMax's highest stage.
        /// </summary>
        static string Roman(int n) => n <= 1 ? "I" : n == 2 ? "II" : "III";

        /// <summary>
        /// Health is offered only above 40 health and Goal only when a haul goal above 0 exists;
        /// Voice and Curse are always possible.
        /// </summary>
        static void RollPrice(OfferSide side, int rank)
        {
            var pa = PlayerAvatar.instance;
            int hp = pa != null && pa.playerHealth != null ? Acc.Get<int>(pa.playerHealth, "health", 100) : 100;
            var rd = RoundDirector.instance;
            var pool = new List<PriceKind> { PriceKind.Voice, PriceKind.Curse };
            if (hp > 40) pool.Add(PriceKind.Health);
            if (rd != null && Acc.Get<int>(rd, "haulGoal", 0) > 0) pool.Add(PriceKind.Goal);
            side.price = pool[UnityEngine.Random.Range(0, pool.Count)];
            switch (side.price)
            {
                // Rank 3 takes the last branch of each chain (50, 18, 180). Health is capped at hp
                // - 10: rank 3 at 55 health costs min(50, 45) = 45.
                case PriceKind.Health: side.amount = Mathf.Min(rank == 2 ? 35 : rank == 1 ? 25 : 50, hp - 10); break;
                case PriceKind.Goal: side.amount = rank == 2 ? 12 : rank == 1 ? 8 : 18; break;
                case PriceKind.Voice: side.amount = rank == 2 ? 150 : rank == 1 ? 120 : 180; break;
                // The integer Range excludes 3, so one of the first three Curse values is chosen.
                case PriceKind.Curse: side.curse = (Curse)UnityEngine.Random.Range(0, 3); break;
            }
        }

        public static string Response(OracleOffer o, bool paid)
        {
            // A declined paid side gets a different answer than an offer that had only a free
            // side.
            if (!paid) return o.paid != null ? L.T("Bescheiden. Vielleicht klug.", "Modest. Perhaps wise.") : L.T("Nimm es. Es wird dir dienen.", "Take it. It will serve you.");
            var s = o.paid;
            switch (s.price)
            {
                case PriceKind.Health: return L.T("Dein Blut ist der Preis. Ich nehme es mir, wenn du aufwachst.", "Your blood is the price. I will take it when you wake.");
                case PriceKind.Goal: return L.T("Eure Last wird schwerer. Das Ziel wächst.", "Your burden grows heavier. The goal rises.");
                case PriceKind.Voice: return L.T("Deine Stimme gehört mir. Für eine Weile.", "Your voice belongs to me. For a while.");
                default: return s.curse switch { Curse.Hunted => L.T("Der Nachtmahr wird dich schneller finden. Bis diese Nacht endet.", "The nightmare will find you faster. Until this night ends."), Curse.Tired => L.T("Dein Atem wird kurz, bis diese Nacht endet.", "Your breath grows short until this night ends."), _ => L.T("Deine Schritte werden schwer, bis diese Nacht endet.", "Your steps grow heavy until this night ends.") };
            }
        }

        public static void Accept(OracleOffer o, bool paid)
        {
            // Only stores the choice; nothing takes effect until Deliver.
            chosen = paid ? o.paid : o.free;
            Plugin.Log.LogInfo("[SelteRel][ORAKEL] gewählt: " + (paid ? "mit Preis" : "gratis") + " – " + chosen.Label);
        }

        internal static void Deliver()
        {
            // Clearing chosen first means a repeated Deliver call does nothing.
            var o = chosen; chosen = null;
            var pa = PlayerAvatar.instance;
            if (o == null || pa == null) return;
            switch (o.price)
            {
                case PriceKind.Health:
                    int hp = Acc.Get<int>(pa.playerHealth, "health", 100);
                    // Capped at hp - 1, so this price by itself never takes the last point of the
                    // health value read here.
                    int take = Mathf.Min(o.amount, hp - 1);
                    if (take > 0) pa.playerHealth.Hurt(take, false, -1, false);
                    break;
                case PriceKind.Goal:
                    // The haul goal is changed only on the host; a client sends MsgGoal to the
                    // master client, which is expected to call HostGoal.
                    if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClientOrSingleplayer()) HostGoal(o.amount);
                    else PhotonNetwork.RaiseEvent(TarotCards.Ev, new object[] { TarotCards.MsgGoal, o.amount },
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                    break;
                case PriceKind.Voice:
                    if (PhotonNetwork.InRoom)
                    {
                        // Goal amount is in seconds added to the shared PhotonNetwork.Time, so
                        // Voiceless uses the same clock on every client; outside a room no mute is
                        // stored.
                        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropMute, PhotonNetwork.Time + o.amount } });
                    }
                    break;
                case PriceKind.Curse:
                    int levelId = CurrentLevelId();
                    // Curses from an earlier level are dropped before the new one is set, so only
                    // curses from the same level add up.
                    if (curseLevel != levelId) Array.Clear(curses, 0, curses.Length);
                    curses[(int)o.curse] = true;
                    curseLevel = levelId;
                    break;
            }
            // Forward is flattened; when looking nearly straight up or down, world forward is used
            // so the spawn point stays in front of the player.
            var fwd = pa.transform.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var pos = pa.transform.position + fwd * 0.9f + Vector3.up * 0.8f;
            foreach (var g in o.gifts)
            {
                if (g.kind == GiftKind.OracleUp)
                {
                    // Clamped to UpMax and published after each gift, so team sums update at once.
                    levels[(int)g.up] = Mathf.Min(UpMax[(int)g.up], levels[(int)g.up] + 1);
                    Publish();
                    Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Orakel-Upgrade: {UpNames[(int)g.up]} jetzt Stufe {levels[(int)g.up]}");
                }
                else
                {
                    // Message layout is [MsgGift, kind, item, crystal, pos], which HostGift reads
                    // by index; a null item name is sent as an empty string.
                    var m = new object[] { TarotCards.MsgGift, (int)g.kind, g.item ?? "", (int)g.crystal, pos };
                    if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClientOrSingleplayer()) HostGift(m);
                    else PhotonNetwork.RaiseEvent(TarotCards.Ev, m,
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                    // Each spawned gift is moved up and forward so several gifts do not spawn
                    // inside each other; the effects below play at the final offset.
                    pos += fwd * 0.1f + Vector3.up * 0.35f;
                }
            }
            Vfx.Sparks(pos, new Color(1f, 0.85f, 0.55f), 40, 3f);
            Vfx.LightFlash(pos, new Color(1f, 0.8f, 0.5f), 5f, 3f, 0.8f);
            Synth.Play(Synth.Snap(), pos, 0.5f, true, 1.3f, 12f);
        }

        internal static void HostGift(object[] m)
        {
            var kind = (GiftKind)(int)m[1];
            string name = (string)m[2];
            var st = (SoulType)(int)m[3];
            var pos = (Vector3)m[4];
            if (kind == GiftKind.Crystal)
            {
                // An Unknown crystal type becomes Energy.
                SoulCrystals.Instance?.SpawnForShop(pos, st == SoulType.Unknown ? SoulType.Energy : st);
                Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Geschenk: {st} Kristall");
                return;
            }
            var sm = StatsManager.instance;
            // Items are looked up by internal name, the key stored in Gift.item; an unknown name
            // spawns nothing.
            if (sm == null || !sm.itemDictionary.TryGetValue(name, out var it) || it == null || it.prefab == null) return;
            // In a room the object is created as a room object from its resource path; offline the
            // prefab is instantiated directly.
            var go = PhotonNetwork.InRoom
                ? PhotonNetwork.InstantiateRoomObject(it.prefab.ResourcePath, pos, Quaternion.identity)
                : UnityEngine.Object.Instantiate(it.prefab.Prefab, pos, Quaternion.identity);
            if (go == null) return;
            // Upgrade items are registered as purchased after a delay, on a coroutine owned by
            // TarotCards.Instance; without that instance the item spawns unregistered.
            if (kind == GiftKind.Upgrade && TarotCards.Instance != null)
                TarotCards.Instance.StartCoroutine(RegisterLater(go, name));
            Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Geschenk: {name} ({kind})");
        }

        static IEnumerator RegisterLater(GameObject go, string name)
        {
            // Waits one real-time second and then skips the registration if the object is already
            // gone.
            yield return new WaitForSecondsRealtime(1f);
            var sm = StatsManager.instance;
            if (go == null || sm == null) yield break;
            sm.itemsPurchased[name] = sm.itemsPurchased.GetValueOrDefault(name, 0) + 1;
            sm.itemsPurchasedTotal[name] = sm.itemsPurchasedTotal.GetValueOrDefault(name, 0) + 1;
            var iv = go.GetComponent<PhotonView>();
            // The view ID is passed only in a room; offline -1 is used.
            sm.ItemAdd(name, go.GetComponent<ItemAttributes>(), iv != null && PhotonNetwork.InRoom ? iv.ViewID : -1);
            Plugin.Log.LogInfo($"[SelteRel][ORAKEL] {name} zählt als gekauft");
        }

        internal static void HostGoal(int percent)
        {
            var rd = RoundDirector.instance;
            if (rd == null) return;
            int goal = Acc.Get<int>(rd, "haulGoal", 0);
            // Example: goal 1000 at 12% adds 120 for a new goal of 1120; the value is rounded to
            // the nearest whole number.
            int add = Mathf.RoundToInt(goal * percent / 100f);
            Acc.Set(rd, "haulGoal", goal + add);
            Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Preis: Level-Ziel +{add} (jetzt {goal + add})");
            var ep = Acc.Get<ExtractionPoint>(rd, "extractionPointCurrent", null);
            // If an extraction point is already active with its goal fetched, its own goal is
            // raised by the same percentage through the private HaulGoalSet method found by
            // reflection.
            if (ep != null && Acc.Get<bool>(rd, "extractionPointActive", false) && Acc.Get<bool>(ep, "haulGoalFetched", false) && ep.haulGoal > 0)
            {
                int v = ep.haulGoal + Mathf.RoundToInt(ep.haulGoal * percent / 100f);
                var m = AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet");
                if (m != null) m.Invoke(ep, new object[] { v });
                Plugin.Log.LogInfo($"[SelteRel][ORAKEL] laufende Extraktion: Ziel jetzt {v}");
            }
        }
    }

    /// <summary>nimmt das Angebot beim Schweben mit und gibt das Geschenk nach der Rückkehr.</summary>
    internal class OracleGiftRunner : MonoBehaviour
    {
        /// <summary>
        /// wasOracle keeps the last oracle state seen while away, because the oracle flags may
        /// already be off when the player is back.
        /// </summary>
        bool wasAway, wasOracle;
        /// <summary>
        /// -1 means no delivery is pending.
        /// </summary>
        float deliverAt = -1f;
        void Update()
        {
            bool away = OutOfBodyController.Active;
            bool oracle = OutOfBodyController.OracleActive || OutOfBodyController.BlueActive;
            if (away) wasOracle = oracle;
            // Only the step from away to back after an oracle or blue visit schedules delivery,
            // 1.1 seconds later.
            if (wasAway && !away && wasOracle) deliverAt = Time.unscaledTime + 1.1f;
            wasAway = away;
            if (deliverAt > 0f && !away && Time.unscaledTime >= deliverAt)
            {
                deliverAt = -1f;
                OracleGifts.Deliver();
                int dg = OracleGifts.Level(OracleUp.DreamGuard);
                // Each DreamGuard stage gives 5 seconds of protection, counted from delivery.
                if (dg > 0) { OracleGifts.ProtectedUntil = Time.unscaledTime + 5f * dg;
                    Plugin.Log.LogInfo($"[SelteRel][ORAKEL] Traumschutz {5 * dg} s"); }
            }
            var pa = PlayerAvatar.instance;
            if (pa == null || !SemiFunc.RunIsLevel()) return;
            if (OracleGifts.Protected && !away)
            {
                // The short 0.3-second overrides are renewed every frame, so they end shortly
                // after protection runs out or the player leaves the body.
                pa.OverrideDisableEnemyInvestigate(0.3f);
                var vc = Acc.Get<PlayerVoiceChat>(pa, "voiceChat", null);
                if (vc != null) vc.OverrideDisableEnemyInvestigate(0.3f);
                float rem = OracleGifts.ProtectedUntil - Time.unscaledTime;
                // Clamp01 of the remaining time fades the vignette over the last second.
                VanillaLook.Vignette(VanillaLook.Owner("Traumschutz"), new Color(0.45f, 0.3f, 0.9f), 0.3f * Mathf.Clamp01(rem), 0.7f);
            }
            var pc = PlayerController.instance;
            if (pc != null && !away)
            {
                // Both curses are applied again each frame and only while the player is in the
                // body; Tired holds energy at 55% of its starting value.
                if (OracleGifts.Cursed(Curse.Slow)) pc.OverrideSpeed(0.8f, 0.2f);
                if (OracleGifts.Cursed(Curse.Tired)) pc.EnergyCurrent = Mathf.Min(pc.EnergyCurrent, pc.EnergyStart * 0.55f);
            }
        }
    }
}
