/*
 * Checks the boss features from start to end: who gets the crown, how the pact forms, crystal
 * breaks that weaken the boss, the red room and its lock, pulling and fetching, voice spaces, the
 * partner's radio, the key HUD and the intro whispers. HostBoss and PuppetBoss start a level with
 * the host or puppet 2 as boss, and Join adds a late player who carries the mod property. From
 * injects an event as if another actor sent it and then runs 0.1 s, and asserts read the sent
 * events, player properties and scene objects.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SelteRel;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DreamersMod.Tests;

public class BossTests
{
    static readonly Vector3 Room = OutOfBodyController.RoomCenter;
    static BossState S => BossState.Instance;
    static Vector3 Me => GameHost.Local.transform.position;

    // Only the host carries "dm" and the toss always crowns: the host is boss.
    static void HostBoss()
    {
        // One player alone, with CoinChance at 1, so the toss has to crown the host.
        Host.Boot(1, level: false);
        Plugin.CoinChance.Value = 1f;
        GameHost.NextLevel();
        // One frame lets the level-start handling run before the asserts.
        EngineLoop.Frame();
    }

    // Puppet 2 is crowned by the master's announcement; the host is a plain player.
    static void PuppetBoss(int players = 2)
    {
        Host.Boot(players, level: false);
        // With CoinChance at 0 the master's own toss crowns nobody, so the injected announcement
        // below decides.
        Plugin.CoinChance.Value = 0f;
        GameHost.NextLevel();
        // Injected from actor 1 because only the master's announcement counts.
        PhotonHost.Inject(1, BossState.EventBossState, new object[] { 2 });
        Host.Run(0.5f);
    }

    static PlayerAvatar Join(int actor)
    {
        var p = PhotonHost.AddPuppet(actor, "Player" + actor);
        var av = GameHost.AddPlayer(actor, p.NickName);
        // The property is set after the avatar exists, so the newcomer counts as a mod player.
        p.SetCustomProperties(new Hashtable { { Plugin.ModProp, 1 } });
        return av;
    }

    static void Tap(Key k, float wait = 1f) { InputHost.Tap(k); Host.Run(wait); }
    static void Go(Vector3 p, float wait = 0f) { GameHost.Goto(GameHost.Local, p); Host.Run(wait); }
    static object Prop(int actor, string key) => PhotonNetwork.CurrentRoom.Players[actor].CustomProperties[key];
    static object[] Last(byte code) => (object[])Host.Sent(code).Last().Content;
    static void From(int actor, byte code, params object[] data) { PhotonHost.Inject(actor, code, data); Host.Run(0.1f); }
    // The partner (the host) buys the radio at the desk with the money the boss (2) leaves him all of.
    static void BuyRadio()
    {
        PhotonHost.Inject(2, BossMoney.EventShare, 100);
        Host.Buy(1, 1, Ability.Radio);
    }

    /// <summary>
    /// Counts the renderers under "RaumRisse", or 0 when that object does not exist yet.
    /// </summary>
    static int Cracks() => Host.Find("RaumRisse")?.GetComponentsInChildren<MeshRenderer>().Length ?? 0;
    /// <summary>
    /// The room's sounds are the sources on the chainloader's manager object that bypass listener
    /// effects.
    /// </summary>
    static AudioSource[] RoomSounds() => Chainloader.ManagerObject.GetComponents<AudioSource>().Where(a => a.bypassListenerEffects).ToArray();
    static AudioSource VoiceOf(int actor) => GameHost.Player(actor).voiceChat.audioSource;

    // Long waits at 0.1 s a frame keep the test quick.
    static void RunCoarse(float seconds)
    {
        float step = EngineLoop.FrameStep;
        EngineLoop.FrameStep = 0.1f;
        // The finally puts the old step back even when the run throws.
        try { Host.Run(seconds); } finally { EngineLoop.FrameStep = step; }
    }

    // ── 1. Crowning ──

    [Fact]
    public void CrownGoesToAModPlayerAndLateJoinersGetTheSnapshot()
    {
        HostBoss();
        Assert.Equal(1, PhotonNetwork.LocalPlayer.CustomProperties[Plugin.ModProp]);
        // Exactly one crown broadcast goes to all, naming the host.
        var crown = Host.Sent(BossState.EventBossState).Single();
        Assert.Equal(ReceiverGroup.All, crown.Receivers);
        Assert.Equal(new object[] { 1 }, crown.Content);
        Join(3);
        // A later join gets one snapshot, sent only to that actor: boss 1, no partner, two false
        // flags and a last value of 0, which WeaknessShortensTheRoomStay changes.
        var snap = Host.Sent(BossState.EventSnapshot).Single();
        Assert.Equal(new[] { 3 }, snap.TargetActors);
        Assert.Equal(new object[] { 1, -1, false, false, 0 }, snap.Content);
    }

    [Fact]
    public void CrownRulesTossModCarriersOnlyAndClearOnLeaving()
    {
        Host.Boot(3, level: false);
        Plugin.CoinChance.Value = 0f;
        GameHost.NextLevel();
        // With a toss of 0 the announcement is -1, so there is no boss.
        Assert.Equal(new object[] { -1 }, Last(BossState.EventBossState));
        PhotonNetwork.LocalPlayer.CustomProperties.Remove(Plugin.ModProp);
        // Only actor 2 still carries the property, so a toss of 1 must crown 2.
        PhotonNetwork.CurrentRoom.Players[3].CustomProperties.Remove(Plugin.ModProp);
        Plugin.CoinChance.Value = 1f;
        GameHost.NextLevel();
        Assert.Equal(new object[] { 2 }, Last(BossState.EventBossState));
        // only the master may announce
        From(3, BossState.EventBossState, 3);
        Assert.Equal(2, S.BossActor);
        // A non-boss may bind itself.
        From(3, BossState.EventPact, 3);
        Assert.Equal(3, S.PactedActor);
        // When the partner leaves, the pact is cleared; when the boss leaves, the crown is
        // cleared.
        PhotonHost.RemovePuppet(3);
        Assert.Equal((2, -1), (S.BossActor, S.PactedActor));
        PhotonHost.RemovePuppet(2);
        Assert.Equal(-1, S.BossActor);
        GameHost.NextLevel();
        Assert.Equal(new object[] { 1 }, Last(BossState.EventBossState));
    }

    // ── 2. The pact ──

    [Fact]
    public void GuestPulledOntoTheAltarSealsThePactAfter15Seconds()
    {
        PuppetBoss();
        From(2, 188, (byte)3, true, 0f, 0f);   // the boss places the altar in the middle
        // The host answers the pull with byte 2, its actor number and true.
        From(2, 188, (byte)0);                 // and pulls the host in
        Host.Run(1f);
        Assert.Equal("R", Prop(1, "bp_space"));
        Assert.NotNull(Host.Find("Paktaltar"));
        Assert.Equal(new object[] { (byte)2, 1, true }, Last(188));
        // Stands on the altar in the room centre, 0.05 m above the floor.
        Go(Room + Vector3.up * 0.05f);
        // No pact after 14 s; after 1.5 s more it is sealed.
        RunCoarse(14f);
        Assert.Empty(Host.Sent(BossState.EventPact));
        Host.Run(1.5f);
        var pact = Host.Sent(BossState.EventPact).Single();
        Assert.Equal(ReceiverGroup.All, pact.Receivers);   // the room's order decides a pact sealed by two at once
        Assert.Equal(new object[] { 1 }, pact.Content);
        Assert.Equal(1, S.PactedActor);
    }

    [Fact]
    public void PactRulesUnbrokenStandFirstComerAndNoSelfPact()
    {
        PuppetBoss(players: 4);
        From(2, 188, (byte)3, true, 0f, 0f);
        From(2, 188, (byte)0);
        Host.Run(1f);
        Go(Room + Vector3.up * 0.05f);
        RunCoarse(10f);
        // Stepping off starts the stand over, so two 10 s stands with a step in between seal
        // nothing.
        Go(Room + new Vector3(2f, 0.05f, 0f), 0.5f);
        Go(Room + Vector3.up * 0.05f);
        RunCoarse(10f);
        Assert.Empty(Host.Sent(BossState.EventPact));
        From(2, BossState.EventPact, 2);       // the boss cannot bind itself
        From(3, BossState.EventPact, 4);       // nor anyone bind another
        Assert.Equal(-1, S.PactedActor);
        // Actor 3 binds first, and actor 4's later try does not replace it.
        From(3, BossState.EventPact, 3);
        From(4, BossState.EventPact, 4);
        Assert.Equal(3, S.PactedActor);
        RunCoarse(6f);
        Assert.Empty(Host.Sent(BossState.EventPact));   // the altar no longer counts for the host
    }

    // ── 3. Crystal weakness ──

    static void Blink(float weight) { GameHost.Face(5, weight); Host.Run(2f); }

    // The ??? crystal is taken from its dream room into the inventory and carried into the red room.
    static SoulCrystal CarryUnknownIntoRoom()
    {
        Plugin.DreamFallSeconds.Value = 1f;
        Blink(100f);
        var c = Object.FindObjectsOfType<SoulCrystal>().Single(x => x.type == SoulType.Unknown);
        Assert.True(c.transform.position.y > 400f);   // in the dream
        // Equipping it in slot 0 lets the crystal travel with the player out of the dream.
        GameHost.Equip(c.GetComponent<ItemEquippable>(), 0);
        Blink(0f);
        Blink(100f);                                   // awake again
        Blink(0f);
        // B takes the player and the carried crystal into the red room.
        Tap(Key.B);
        Assert.True(OutOfBodyController.Contains(c.transform.position));
        return c;
    }

    static void ThrowDown(SoulCrystal c)
    {
        GameHost.Unequip(0);
        GameHost.Grab(c.gameObject);
        // Looks 1.5 m back along z and throws, so the crystal hits the room floor.
        GameHost.Look(Me + new Vector3(0f, 0f, -1.5f));
        GameHost.Throw(10f);
        Host.Run(0.5f);
    }

    [Fact]
    public void UnknownCrystalBrokenInTheRoomCracksItAndThreeBreaksTopple()
    {
        HostBoss();
        for (int n = 1; n <= 3; n++)
        {
            // Each new round needs a new level to get a fresh crystal.
            if (n > 1) GameHost.NextLevel();
            RunCoarse(5f);
            var c = CarryUnknownIntoRoom();
            int before = Cracks();
            ThrowDown(c);
            // The broadcast carries the break count so far, so round n sends n.
            Assert.Equal(new object[] { n }, Last(BossState.EventCrystal));
            Assert.Equal(ReceiverGroup.All, Host.Sent(BossState.EventCrystal).Last().Receivers);
            Assert.Equal(n, S.CrystalBreaks);
            Assert.True(Cracks() > before);
            Assert.Equal(n == 3, RoomFractures.HoldUntil > Time.unscaledTime);   // the third stops time
        }
        Assert.True(PostProcessing.Instance.overrides.Until.ContainsKey("LensDistortion"));
        // Three breaks defeat the boss and clear the crown, and no boss is crowned on the next
        // level.
        Assert.True(S.Defeated);
        Assert.Equal(-1, S.BossActor);
        RunCoarse(4f);
        Assert.False(OutOfBodyController.Contains(Me));   // out once the time stop is over
        GameHost.NextLevel();
        Assert.Equal(new object[] { -1 }, Last(BossState.EventBossState));
        RunCoarse(5f);
        // No unknown crystal appears once the boss is defeated.
        Assert.DoesNotContain(Object.FindObjectsOfType<SoulCrystal>(), x => x.type == SoulType.Unknown);
    }

    [Fact]
    public void WeaknessShortensTheRoomStay()
    {
        HostBoss();
        // A snapshot whose last value is 1 sets the stay to 90 s.
        From(1, BossState.EventSnapshot, 1, -1, false, false, 1);
        Assert.Equal(90f, S.RoomSeconds);
        // With a value of 2 the stay ends between 43 and 46 s.
        From(1, BossState.EventSnapshot, 1, -1, false, false, 2);
        Tap(Key.B);
        RunCoarse(43f);
        Assert.True(OutOfBodyController.Contains(Me));
        RunCoarse(3f);
        Assert.False(OutOfBodyController.Contains(Me));
    }

    // ── 4. The red room ──

    [Fact]
    public void RedRoomOpensLocksAndLetsOutThroughTheDoor()
    {
        HostBoss();
        Vector3 body = Me;
        Tap(Key.B);
        Assert.True(OutOfBodyController.Contains(Me));
        Assert.NotNull(Host.Find("SelteRel_RoterRaum"));
        Assert.Equal("R", Prop(1, "bp_space"));
        // Event 189 carries the body's position when entering and is empty when leaving.
        Assert.Equal(new object[] { body.x, body.y, body.z }, Last(189));
        var sounds = RoomSounds();
        Assert.Contains(sounds, a => a.loop && a.isPlaying && a.volume > 0f);
        // One looping sound plays audibly and one single sound has played once.
        Assert.Contains(sounds, a => !a.loop && a.played.Count == 1);
        // Each K press flips bp_lock.
        Tap(Key.K, 0.2f);
        Assert.Equal(true, Prop(1, "bp_lock"));
        Tap(Key.K, 0.2f);
        Assert.Equal(false, Prop(1, "bp_lock"));
        // The door sits 4.6 m along z; walking there returns the player to the body and clears the
        // space key.
        Go(Room + new Vector3(0f, 0.05f, 4.6f), 1f);
        Assert.Equal(body, Me);
        Assert.Equal("", Prop(1, "bp_space"));
        Assert.Equal(new object[0], Last(189));
        Assert.Null(Host.Find("SelteRel_RoterRaum"));
        Host.Run(1f);
        // A second after leaving, none of the room sounds is playing.
        Assert.DoesNotContain(sounds, a => a.isPlaying);
    }

    [Fact]
    public void RoomRulesReturnPointFallingOutAndWhoMayEnter()
    {
        HostBoss();
        Plugin.OutOfBodyReturnAtDoor.Value = true;
        Vector3 body = Me;
        Tap(Key.B);
        // Falling 3 m below the room puts the player back at the entrance.
        Go(Room + new Vector3(0f, -3f, 0f), 1.5f);       // fallen out: back at the entrance
        Assert.True(OutOfBodyController.Contains(Me));
        Go(Room + new Vector3(0f, 0.05f, 4.6f), 1f);
        // With return at door on, the player comes out 1 m from the body.
        Assert.Equal(1f, Vector3.Distance(body, Me), 1);   // at the door, one step ahead of the body
        Tap(Key.K, 0.2f);
        Assert.Equal(false, Prop(1, "bp_lock"));           // outside the room K does nothing

        PuppetBoss(players: 3);
        Vector3 spot = Me;
        Tap(Key.B);
        Assert.Equal(spot, Me);                            // neither boss nor partner
        From(1, BossState.EventPact, 1);
        // The boss (2) locks the room.
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_lock", true } });
        Tap(Key.B);
        Assert.Equal(spot, Me);                            // locked out
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_lock", false } });
        Tap(Key.B);
        Assert.True(OutOfBodyController.Contains(Me));
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_lock", true } });
        Go(Room + new Vector3(0f, 0.05f, 4.6f), 1f);
        Assert.True(OutOfBodyController.Contains(Me));      // the partner cannot leave through a locked door
        Tap(Key.K, 0.2f);
        Assert.Equal(false, Prop(1, "bp_lock"));            // only the boss locks

        // another player's body stays behind as a sleeping figure
        From(3, 189, 4f, 0f, 5f);
        var sleeper = Host.Find("SelteRel_Schlaefer_3");
        Assert.NotEmpty(sleeper.GetComponentsInChildren<MeshRenderer>());
        Assert.Equal(4f, sleeper.GetComponentsInChildren<MeshRenderer>()[0].transform.position.x, 1);
        From(3, 189);
        Host.Run(0.1f);
        Assert.Null(Host.Find("SelteRel_Schlaefer_3"));
    }

    // ── 5. Pulling in and fetching ──

    [Fact]
    public void BossPullsAStrangerFromTheRoomWithACooldownButNotThePartner()
    {
        HostBoss();
        Join(2); Join(3);
        From(2, BossState.EventPact, 2);
        Host.Buy(1, 2, Ability.Drag);
        var ooc = OutOfBodyController.Instance;
        ooc.PullIn(GameHost.Player(3));
        Assert.Empty(Host.Sent(188));                      // only from inside the room
        Tap(Key.B);
        ooc.PullIn(GameHost.Player(2));                    // the partner is fetched, not pulled
        ooc.PullIn(GameHost.Player(3));
        var pull = Host.Sent(188).Single();
        Assert.Equal(new[] { 3 }, pull.TargetActors);
        Assert.Equal(new object[] { (byte)0 }, pull.Content);
        ooc.PullIn(GameHost.Player(3));
        Assert.Single(Host.Sent(188));                     // cooling down
        From(3, 188, (byte)2, 3, false);                   // refused: the cooldown is given back
        ooc.PullIn(GameHost.Player(3));
        Assert.Equal(2, Host.Sent(188).Length);
        // Accepted: player 3 becomes the boss's guest.
        From(3, 188, (byte)2, 3, true);
        Assert.Equal(3, OutOfBodyController.BossGuest);
    }

    [Fact]
    public void OnlyTheBossCanPullTheHostAndFetchNeedsThePact()
    {
        PuppetBoss(players: 3);
        // Actor 3 is not the boss, so the host refuses the pull with false.
        From(3, 188, (byte)0);
        Assert.Equal(new object[] { (byte)2, 1, false }, Last(188));
        // A fetch from the boss is refused too while there is no pact.
        From(2, 188, (byte)1);
        Assert.Equal(new object[] { (byte)2, 1, false }, Last(188));
        Assert.Equal("", OutOfBodyController.SpaceKey);
        From(1, BossState.EventPact, 1);
        // After the pact the boss's fetch takes the host into the room.
        From(2, 188, (byte)1);
        Host.Run(1f);
        Assert.True(OutOfBodyController.Contains(Me));
        Assert.True(OutOfBodyController.GuestPulled);
    }

    [Fact]
    public void APullRefusedByTheGuestInsideKeepsHisPlace()
    {
        PuppetBoss();
        From(2, 188, (byte)0);
        Host.Run(1f);
        // A second pull while the host is already inside is answered true again, and the host
        // stays the guest.
        From(2, 188, (byte)0);
        Assert.Equal(new object[] { (byte)2, 1, true }, Last(188));
        Assert.Equal(1, OutOfBodyController.BossGuest);
    }

    // ── 6. Voice spaces ──

    [Fact]
    public void VoicesAreHeardOnlyWithinTheSameSpace()
    {
        HostBoss();
        Join(2); Join(3);
        // Player 2 is in space "R" and the host is outside, so 2 is muted and 3 is heard; inside
        // the room the two switch.
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_space", "R" } });
        Host.Run(0.2f);
        Assert.True(VoiceOf(2).mute);
        Assert.False(VoiceOf(3).mute);
        Tap(Key.B);
        Assert.False(VoiceOf(2).mute);
        Assert.True(VoiceOf(3).mute);
        var src = VoiceOf(2).gameObject;
        // Voices in "R" get stone room reverb, a 1600 cutoff and a pitch of 0.9.
        Assert.Equal(AudioReverbPreset.Stoneroom, src.GetComponent<AudioReverbFilter>().reverbPreset);
        Assert.Equal(1600f, src.GetComponent<VoiceMuffle>().Cutoff);
        Assert.Equal(0.9f, VoiceOf(2).pitch);
    }

    [Fact]
    public void DreamSpacesEchoAndAllAreHeardOutsideALevel()
    {
        Host.Boot(2, level: false);
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_space", "D:1:2" } });
        Host.Run(0.2f);
        Assert.False(VoiceOf(2).mute);                      // the lobby has no spaces
        GameHost.NextLevel();
        Host.Run(0.2f);
        // Inside a level a different space mutes.
        Assert.True(VoiceOf(2).mute);
        // ... a dead host (ghost) hears every space, with the space's echo
        GameHost.Kill(GameHost.Local);
        Host.Run(0.2f);
        var src = VoiceOf(2).gameObject;
        Assert.True(src.GetComponent<AudioReverbFilter>().enabled);
        Assert.Equal(AudioReverbPreset.Hallway, src.GetComponent<AudioReverbFilter>().reverbPreset);
        // A dream space has a hallway echo and a cutoff of 0.
        Assert.Equal(0f, src.GetComponent<VoiceMuffle>().Cutoff);
    }

    [Fact]
    public void TheRedRoomHearsPlayersStandingByAnOpenRift()
    {
        HostBoss();
        Join(2); Join(3);
        // Earliest and latest both 0 make the rift open at the first chance.
        Plugin.RiftEarliest.Value = 0f;
        Plugin.RiftLatest.Value = 0f;
        GameHost.NextLevel();
        Tap(Key.B);
        RunCoarse(32f);
        var rift = Host.Find("SelteRel_Riss").transform.position;
        GameHost.Goto(GameHost.Player(2), rift + Vector3.up * 0.5f);
        Host.Run(0.5f);
        // Next to the open rift, player 2 is heard in the room, not spatial and muffled at 1600;
        // player 3 stays muted.
        Assert.False(VoiceOf(2).mute);
        Assert.Equal(0f, VoiceOf(2).spatialBlend);
        Assert.Equal(1600f, VoiceOf(2).gameObject.GetComponent<VoiceMuffle>().Cutoff);
        Assert.True(VoiceOf(3).mute);
    }

    // ── 7. Radio ──

    [Fact]
    public void PartnerRadioIsHeardByTheBossAlone()
    {
        PuppetBoss();
        From(1, BossState.EventPact, 1);
        BuyRadio();
        InputHost.Hold(Key.H);
        Host.Run(0.2f);
        // bp_radio is true only while H is held.
        Assert.Equal(true, Prop(1, "bp_radio"));
        InputHost.Release(Key.H);
        Host.Run(0.2f);
        Assert.Equal(false, Prop(1, "bp_radio"));

        HostBoss();
        Join(2); Join(3);
        From(2, BossState.EventPact, 2);
        Tap(Key.B);
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "bp_radio", true } });
        Host.Run(0.2f);
        Assert.False(VoiceOf(2).mute);                      // heard in the red room
        Assert.Equal(0f, VoiceOf(2).spatialBlend);
        PhotonNetwork.CurrentRoom.Players[3].SetCustomProperties(new Hashtable { { "bp_radio", true } });
        Host.Run(0.2f);
        Assert.True(VoiceOf(3).mute);                       // only the partner's radio counts
    }

    [Fact]
    public void RadioNeedsThePurchaseAndIsMutedForOthers()
    {
        PuppetBoss(players: 3);
        From(1, BossState.EventPact, 1);
        InputHost.Hold(Key.H);
        Host.Run(0.2f);
        // Without the purchase, holding H leaves bp_radio false.
        Assert.Equal(false, Prop(1, "bp_radio"));
        InputHost.Release(Key.H);
        // a third player is not the boss: the partner's radio stays silent for him
        PuppetBoss(players: 3);
        From(3, BossState.EventPact, 3);
        PhotonNetwork.CurrentRoom.Players[3].SetCustomProperties(new Hashtable { { "bp_radio", true } });
        Host.Run(0.2f);
        Assert.True(VoiceOf(3).mute);
    }

    // ── 8. Key HUD and task line ──

    [Fact]
    public void KeyHudListsTheBossKeysUnderTheEnergyBar()
    {
        Host.Boot(1, level: false);
        // Marked as already seen, so no intro whisper runs.
        PlayerPrefs.SetInt("SelteRel_IntroBoss", 1);
        Plugin.CoinChance.Value = 1f;
        Plugin.HudOffsetX.Value = 30f;
        Plugin.HudOffsetY.Value = -20f;
        GameHost.NextLevel();
        Host.Run(0.5f);
        var hud = Host.Find("SelteRel_Tasten");
        Assert.Equal("Energy", hud.transform.parent.name);
        string text = hud.GetComponent<TextMeshProUGUI>().text;
        Assert.Contains("<color=orange>[</color>Z<color=orange>]</color></b> Abilities", text);
        Assert.Contains("[</color>B<color=orange>]</color></b> Boss room", text);
        Assert.Contains("» [B] Open boss room", text);
        Vector3 at = hud.transform.localPosition;
        Plugin.HudOffsetX.Value = 0f;
        Plugin.HudOffsetY.Value = 0f;
        // The destroyed HUD comes back within 0.1 s, and with the offsets at 0 it sits exactly
        // (30, -20) away from before.
        Object.DestroyImmediate(hud);
        Host.Run(0.1f);
        Assert.Equal(new Vector3(30f, -20f, 0f), at - Host.Find("SelteRel_Tasten").transform.localPosition);
        Tap(Key.B);
        text = Host.Find("SelteRel_Tasten").GetComponent<TextMeshProUGUI>().text;
        // Inside the room the lock key is listed, the room key is gone and the task line changes.
        Assert.Contains("[</color>K<color=orange>]</color></b> Lock door", text);
        Assert.DoesNotContain("Boss room", text);
        Assert.Contains("» [Click] Use the desk", text);
    }

    [Fact]
    public void KeyHudFollowsRoleWheelKeyAndRadio()
    {
        PuppetBoss();
        Host.Run(0.2f);
        // A plain player gets no key HUD.
        Assert.Null(Host.Find("SelteRel_Tasten"));
        From(1, BossState.EventPact, 1);
        BuyRadio();
        // The wheel key setting is shown in upper case.
        Plugin.WheelKey.Value = "y";
        Host.Run(0.2f);
        var text = Host.Find("SelteRel_Tasten").GetComponent<TextMeshProUGUI>();
        Assert.Contains("[</color>Y<color=orange>]</color>", text.text);
        Assert.Contains("[</color>H<color=orange>]</color></b> Radio", text.text);
        Assert.DoesNotContain("»", text.text);               // the task line is the boss's
        PhotonHost.RemovePuppet(2);
        Host.Run(0.2f);
        // When the boss leaves, the partner's HUD is switched off.
        Assert.False(text.enabled);
    }

    // ── 9. The introduction ──

    [Fact]
    public void BossIntroWhispersOnceAndIsRemembered()
    {
        HostBoss();
        // The whisper starts between 7.5 and 8.5 s into the level.
        Host.Run(7.5f);
        Assert.Null(Host.Find("SelteRel_Fluestern"));
        Host.Run(1f);
        var w = Host.Find("SelteRel_Fluestern");
        Assert.Equal("HUD Canvas", w.transform.parent.name);
        var text = w.GetComponent<TextMeshProUGUI>();
        Assert.StartsWith("<b>Attention.", text.text);
        // It is typed out, with at most 26 characters visible so far.
        Assert.InRange(text.maxVisibleCharacters, 1, 26);
        RunCoarse(62f);
        // At the end the intro is marked as seen and the text is cleared, and the next level does
        // not play it again.
        Assert.Equal(1, PlayerPrefs.GetInt("SelteRel_IntroBoss"));
        Assert.Equal("", text.text);
        GameHost.NextLevel();
        RunCoarse(10f);
        Assert.Equal("", text.text);
    }

    [Fact]
    public void IntroStopsUnmarkedWhenTheCrownGoesAndTheResetClearsIt()
    {
        HostBoss();
        Join(2);
        Host.Run(10f);
        // Handing the crown to 2 clears the whisper without marking it seen.
        From(1, BossState.EventBossState, 2);
        Assert.Equal("", Host.Find("SelteRel_Fluestern").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(0, PlayerPrefs.GetInt("SelteRel_IntroBoss"));
        From(1, BossState.EventPact, 1);                    // the partner's own whisper, 4 s into the pact
        RunCoarse(11.5f);
        Assert.StartsWith("You are bound.", Host.Find("SelteRel_Fluestern").GetComponent<TextMeshProUGUI>().text);

        PlayerPrefs.SetInt("SelteRel_IntroBoss", 1);
        PlayerPrefs.SetInt("SelteRel_GuideBoss", 2);
        // IntroReset deletes both marks when the plugin loads and writes false back to the config
        // file.
        Plugin.IntroReset.Value = true;
        // the next start of the game
        Chainloader.Reset();
        // The patches are removed so the assembly can be loaded and patched again.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Chainloader.LoadAssembly(typeof(Plugin).Assembly);
        Assert.False(PlayerPrefs.HasKey("SelteRel_IntroBoss"));
        Assert.False(PlayerPrefs.HasKey("SelteRel_GuideBoss"));
        Assert.Contains("EinfuehrungZuruecksetzen = false", File.ReadAllText(Path.Combine(Chainloader.ConfigDir, Plugin.Guid + ".cfg")));
    }

    [Fact]
    public void PartnerBuffsStartFromANewAvatarEachLevel()
    {
        PuppetBoss();
        PhotonHost.MasterActor = 2;
        From(1, BossState.EventPact, 1);
        // Indexed by Upgrade: 2 levels of health and 1 of stamina.
        var levels = new int[19];
        levels[(int)Upgrade.Health] = 2;
        levels[(int)Upgrade.Stamina] = 1;
        From(2, BossShop.EventShop, (byte)3, 1, levels);   // the master hands out the partner's upgrades
        var me = GameHost.Local;
        for (int i = 0; i < 2; i++)
        {
            if (i > 0) GameHost.NextLevel();
            RunCoarse(3.5f);
            // Each level gives the same 140 health and 50 energy, so the buffs do not stack across
            // levels.
            Assert.Equal((140, 50f), (me.playerHealth.maxHealth, PlayerController.instance.EnergyStart));
        }
        PhotonHost.Inject(2, BossState.EventBossState, new object[] { -1 });   // the crown and the pact end with the level
        GameHost.NextLevel();
        RunCoarse(3.5f);
        // Without a pact, the defaults of 100 and 40 return.
        Assert.Equal((100, 40f), (me.playerHealth.maxHealth, PlayerController.instance.EnergyStart));
    }
}
