/*
 * Keeps the networked state of a round in which one player may hold the crown as boss. This state
 * is the boss's actor number, at most one pacted player, two mutually exclusive listening and
 * watching flags, and a count of crystal breaks that weakens the boss and finally defeats it. The
 * master client draws the boss at each new run level and broadcasts it. Each client takes state
 * from Photon events only after checking the sender: the master for boss, snapshot and crystal
 * events, the boss for listening and watching, and the player itself for a pact. Register must run
 * first, or no event or room callback reaches this object.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace SelteRel;

/// <summary>Netzwerk-Subrunde – dasselbe Spiel, schwächer.</summary>
internal class BossState : IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// A single shared instance, so every caller reads and changes the same state.
    /// </summary>
    public static BossState Instance { get; } = new BossState();

    /// <summary>Der Kronenträger, über seinen ActorNumber. -1 = kein Boss.</summary>
    public int BossActor { get; private set; } = -1;

    /// <summary>
    /// Used only for the coin toss and for picking the boss among candidates.
    /// </summary>
    private readonly System.Random rng = new System.Random();

    /// <summary>Der eine Nahkontakt der Runde, über den Actor – nie zwei.
    /// Vor dem Siegel immer -1; der Boss kann ihn nie selbst tragen.</summary>
    public int PactedActor { get; private set; } = -1;
    /// <summary>
    /// OnEvent dispatches on these codes, so each event kind needs its own value.
    /// </summary>
    public const byte EventSnapshot = 184;
    public const byte EventBossState = 181;
    public const byte EventCrystal = 194;
    /// <summary>
    /// Stands for the local player outside a room, so LocalIsBoss also works in solo test mode.
    /// </summary>
    private const int SoloActor = 0;
    public const byte EventListening = 182;
    public const byte EventPact = 183;
    public const byte EventWatching = 185;

    /// <summary>
    /// Only the master answers, and only the newcomer receives it; the order of the five values
    /// must match the unpacking in OnEvent's snapshot branch.
    /// </summary>
    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        var opt = new RaiseEventOptions { TargetActors = new int[] { newPlayer.ActorNumber } };
        PhotonNetwork.RaiseEvent(EventSnapshot,
            new object[] { BossActor, PactedActor, Listening, Watching, CrystalBreaks },
            opt, SendOptions.SendReliable);
    }

    /// <summary>
    /// Runs on every client without any event. Losing the boss clears the pact and both flags, and
    /// losing the pacted player clears the pact and flags but keeps the boss; CrystalBreaks stays
    /// in both cases.
    /// </summary>
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        int actor = otherPlayer.ActorNumber;
        if (actor == BossActor)
        {
            BossActor = -1;
            PactedActor = -1;
            Listening = false;
            Watching = false;
            return;
        }
        if (actor == PactedActor)
        {
            PactedActor = -1;
            Listening = false;
            Watching = false;
        }
    }

    /// <summary>
    /// Required by IInRoomCallbacks; these callbacks change nothing here.
    /// </summary>
    public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
    public void OnMasterClientSwitched(Player newMasterClient) { }

    public int CrystalBreaks { get; private set; }

    /// <summary>
    /// The third crystal break defeats the boss.
    /// </summary>
    public bool Defeated => CrystalBreaks >= 3;

    /// <summary>
    /// Capped at 2: zero breaks give 0, one gives 1, and two or more give 2.
    /// </summary>
    public int Weakness => Math.Min(2, CrystalBreaks);

    /// <summary>
    /// Example: one break and two bought levels of Longer give 45 + 30 × 2 = 105 seconds; other
    /// clients always count zero upgrades through Bought.
    /// </summary>
    public float ListenSeconds
        => (Weakness == 0 ? 60f : Weakness == 1 ? 45f : 25f) + 30f * Bought(Upgrade.Longer);

    /// <summary>
    /// No time at zero breaks, 90 seconds after one break, 45 after two or more.
    /// </summary>
    public float RoomSeconds
    {
        get
        {
            if (Weakness == 0) return 0f;
            if (Weakness == 1) return 90f;
            return 45f;
        }
    }

    /// <summary>
    /// Gives 0 unless the local player is the boss and a shop exists, so only the boss's own value
    /// includes upgrades.
    /// </summary>
    private int Bought(Upgrade u)
    {
        if (!LocalIsBoss || BossShop.Instance == null) return 0;
        return BossShop.Instance.Level(u);
    }

    /// <summary>
    /// In a room the count is not applied here; every client, the sender included, applies it when
    /// the event arrives from the master. Example: at two breaks n becomes 3, and ApplyCrystals
    /// then sets the round to defeated. After defeat further breaks are ignored.
    /// </summary>
    public void HostCrystalBroken()
    {
        if (Defeated) return;
        int n = CrystalBreaks + 1;
        Plugin.Log.LogInfo($"[SelteRel][SOUL] ??? Crystal im Boss-Raum zerbrochen: {n}/3");
        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.RaiseEvent(EventCrystal, new object[] { n },
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
            return;
        }
        ApplyCrystals(n);
    }

    /// <summary>
    /// RoomFractures gets the old and the new count before CrystalBreaks changes. A failure there
    /// is logged and swallowed, so the count is still stored, and defeat clears boss, pact and
    /// flags.
    /// </summary>
    private void ApplyCrystals(int n)
    {
        try
        {
            RoomFractures.OnBreaks(CrystalBreaks, n, LocalIsBoss);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[SelteRel][RISS] Raum-Risse: " + ex?.ToString());
        }
        CrystalBreaks = n;
        if (Defeated)
        {
            BossActor = -1;
            PactedActor = -1;
            Listening = false;
            Watching = false;
        }
    }

    /// <summary>
    /// Always false outside a room or when no pact exists.
    /// </summary>
    public bool LocalIsPacted => PhotonNetwork.InRoom && PactedActor >= 0
        && PhotonNetwork.LocalPlayer.ActorNumber == PactedActor;

    /// <summary>
    /// Requires a room, an existing boss and no pact yet, and the caller must not be the boss.
    /// </summary>
    public void SealPact()
    {
        if (!PhotonNetwork.InRoom || BossActor < 0 || PactedActor >= 0 || LocalIsBoss) return;
        // Sent to all, the sender included, and taken only from the event: the room orders the
        // events alike for every client, so the same first pact wins everywhere.
        PhotonNetwork.RaiseEvent(EventPact, new object[] { PhotonNetwork.LocalPlayer.ActorNumber },
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            SendOptions.SendReliable);
    }

    private void OnPactEvent(EventData e)
    {
        int actor = (int)((object[])e.CustomData)[0];
        // Rejected when there is no boss or a pact already exists, when the carried actor differs
        // from the Photon sender, so a client can only pact itself, or when the actor is the boss.
        if (BossActor < 0 || PactedActor >= 0 || actor != e.Sender || actor == BossActor) return;
        PactedActor = actor;
        if (LocalIsPacted) Plugin.Log.LogInfo("[SelteRel] Du hast den Pakt geschlossen.");
    }

    /// <summary>
    /// Set locally by the request methods, or remotely only by events from the boss.
    /// </summary>
    public bool Listening { get; private set; }

    public bool Watching { get; private set; }

    /// <summary>Two records of the same question must never disagree: asking to listen
    /// gives up seeing, and the other way round.</summary>
    public void RequestWatching(bool on)
    {
        if (on && Listening) RequestListening(false);
        Watching = on;
        Plugin.Log.LogInfo("[SelteRel] Zuschauen " + (on ? "AN" : "AUS"));
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EventWatching, new object[] { on },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
    }

    /// <summary>
    /// Mirror of RequestWatching: turning listening on first switches watching off.
    /// </summary>
    public void RequestListening(bool on)
    {
        if (on && Watching) RequestWatching(false);
        Listening = on;
        Plugin.Log.LogInfo("[SelteRel] Zuhoeren " + (on ? "AN" : "AUS"));
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EventListening, new object[] { on },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
    }

    /// <summary>
    /// In a room this compares the local actor number; outside a room the boss must be SoloActor.
    /// </summary>
    public bool LocalIsBoss => BossActor >= 0
        && (PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber == BossActor : BossActor == SoloActor);

    /// <summary>
    /// Unlike the leave and defeat paths, this also sets CrystalBreaks back to zero.
    /// </summary>
    public void ResetAll()
    {
        BossActor = -1;
        PactedActor = -1;
        Listening = false;
        Watching = false;
        CrystalBreaks = 0;
        Plugin.Log.LogInfo("[SelteRel] Zustand zurueckgesetzt.");
    }

    /// <summary>
    /// Adds this object as a Photon callback target, so OnEvent and the room callbacks start to
    /// fire.
    /// </summary>
    public void Register()
    {
        PhotonNetwork.AddCallbackTarget(this);
    }

    /// <summary>Pro Durchlauf neu. Nur der Host würfelt – er meldet, nicht
    /// würfelt man selbst, sonst wählen alle einen anderen.</summary>
    public void HostOnNewRunLevel()
    {
        // Solo path, only in TestMode. A positive actor number left over from a room triggers a
        // full reset, while a solo crown on actor 0 carries over, and a defeated round reports
        // without a toss.
        if (!PhotonNetwork.InRoom)
        {
            if (!Plugin.TestMode) { Plugin.Log.LogInfo("[SelteRel] Singleplayer, SoloTest aus – kein Muenzwurf."); return; }
            if (BossActor > 0) ResetAll();
            if (Defeated) { Report(); return; }
            if (BossActor < 0)
            {
                // 1 = immer, 0 = nie.
                double r = rng.NextDouble();
                bool vergibt = r < Plugin.CoinChance.Value;
                Plugin.Log.LogInfo($"[SelteRel][SOLO] Muenzwurf: {r:0.00} (Chance {Plugin.CoinChance.Value:0.00}) -> {(vergibt ? "Krone vergeben" : "kein Boss")}");
                if (vergibt) BossActor = SoloActor;
            }
            Report(); return;
        }
        // der gekürte Boss ist FORT (Abbruch kam nicht durch, Abstürzen …) –
        // sonst wäre der Raum für immer ohne zweiten Boss, obwohl der Durchlauf
        // längst neu anfängt.
        if (BossActor >= 0 && !PhotonNetwork.CurrentRoom.Players.ContainsKey(BossActor))
        {
            Plugin.Log.LogInfo("[SelteRel] Boss hat den Raum verlassen – Krone frei.");
            BossActor = -1;
            PactedActor = -1;
            Listening = false;
            Watching = false;
        }
        // A boss still in the room keeps the crown across levels; the toss runs only with no boss
        // and no defeat.
        if (BossActor < 0 && !Defeated)
        {
            // NUR Spieler mit Mod kommen in den Krug: GetRandom darf nie ins Leere greifen.
            double r = rng.NextDouble();
            // NextDouble lies in [0, 1); with a chance of 0.3, r = 0.25 gives the crown and r =
            // 0.5 does not.
            bool vergibt = r < Plugin.CoinChance.Value;
            Plugin.Log.LogInfo($"[SelteRel] Muenzwurf: {r:0.00} (Chance {Plugin.CoinChance.Value:0.00}) -> {(vergibt ? "Krone vergeben" : "kein Boss")}");
            if (vergibt)
            {
                // Candidates are players whose custom properties hold the key "dm". Each has an
                // equal chance, and with no candidate there is no boss even after a won toss.
                System.Collections.Generic.List<int> mit = PhotonNetwork.CurrentRoom.Players
                    .Where(kv => kv.Value.CustomProperties.ContainsKey("dm"))
                    .Select(kv => kv.Key).ToList();
                int ohne = PhotonNetwork.CurrentRoom.PlayerCount - mit.Count;
                if (ohne > 0) Plugin.Log.LogWarning($"[SelteRel] {ohne} Spieler ohne Mod – sie können nicht Boss werden.");
                if (mit.Count > 0) BossActor = mit[rng.Next(mit.Count)];
            }
        }
        // Sent even when nothing changed or the boss is -1. The master receives it too, so every
        // client resets and reports the same way.
        Broadcast();
    }

    /// <summary>
    /// Carries only the boss actor; receivers clear the pact and the flags themselves when the boss
    /// changes.
    /// </summary>
    private void Broadcast()
    {
        var opt = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        PhotonNetwork.RaiseEvent(EventBossState, new object[] { BossActor }, opt, SendOptions.SendReliable);
    }

    /// <summary>
    /// Each known code is handled and returns; any other code fails the final EventBossState check
    /// and is ignored.
    /// </summary>
    public void OnEvent(EventData e)
    {
        if (e.Code == EventListening)
        {
            // Accepted only from the current boss.
            if (BossActor >= 0 && e.Sender == BossActor)
                Listening = (bool)((object[])e.CustomData)[0];
            return;
        }
        if (e.Code == EventSnapshot)
        {
            // Taken only from the current master, and it overwrites all five values, including the
            // crystal count.
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            object[] d = (object[])e.CustomData;
            BossActor = (int)d[0];
            PactedActor = (int)d[1];
            Listening = (bool)d[2];
            Watching = (bool)d[3];
            CrystalBreaks = (int)d[4];
            Report();
            return;
        }
        if (e.Code == EventCrystal)
        {
            // Crystal counts are accepted only from the master, as the room-wide count.
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            ApplyCrystals((int)((object[])e.CustomData)[0]);
            return;
        }
        if (e.Code == EventWatching)
        {
            if (BossActor >= 0 && e.Sender == BossActor)
                Watching = (bool)((object[])e.CustomData)[0];
            return;
        }
        if (e.Code == EventPact) { OnPactEvent(e); return; }
        if (e.Code != EventBossState) return;
        // NUR der Masterclient darf den Boss verkünden – sonst macht ein
        // fremder Client des SELBEN Spiels aus jedem sich selbst den Boss.
        if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        int boss = (int)((object[])e.CustomData)[0];
        // The flags and the pact reset only when the boss changes; an unchanged boss keeps them.
        if (boss != BossActor)
        {
            Listening = false; // jeder neue Boss beginnt offline
            Watching = false;
            PactedActor = -1;  // ein neuer Nahkontakt, der alte ist mit dem Boss ausgegangen
        }
        // Once the round is defeated, any announced boss is replaced by -1.
        BossActor = Defeated ? -1 : boss;
        Report();
    }

    /// <summary>
    /// Only logs; the nickname comes from the room's player list, or is "(solo)" outside a room.
    /// </summary>
    private void Report()
    {
        if (BossActor < 0) { Plugin.Log.LogInfo("[SelteRel] Kein Boss in diesem Level."); return; }
        string nick =
            PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.TryGetValue(BossActor, out var p)
            ? p.NickName
            : "(solo)";
        if (LocalIsBoss) Plugin.Log.LogInfo($"[SelteRel] DU bist Boss (Schwächung {Weakness}/2).");
        else if (Plugin.Verbose) Plugin.Log.LogInfo($"[SelteRel][DEBUG] Boss ist {nick} (Actor {BossActor}).");
        else Plugin.Log.LogInfo("[SelteRel] Es gibt einen Boss (du nicht).");
    }
}
