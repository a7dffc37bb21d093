/*
 * Drives the boss's and partner's abilities through the in-game wheel, the boss desk and the shop,
 * then checks the events sent, player properties and scene objects that result. Boot starts a
 * level with a chosen boss and an optional partner and switches off the rift, dreams and oracle.
 * Open, Pick and Use control the wheel with the Z key and the mouse direction, and Sabotage fires
 * a loaded sabotage with the middle button. Boot also makes frames coarser, so Dispose puts the
 * frame step back after every test.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SelteRel;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DreamersMod.Tests;

public class AbilityTests : IDisposable
{
    /// <summary>
    /// Boot changes FrameStep to 0.05 s, so each test puts back the 60 fps default here and the
    /// next test in the same process starts with normal frames.
    /// </summary>
    public void Dispose() => EngineLoop.FrameStep = 1f / 60f;

    static PlayerAvatar P(int actor) => GameHost.Player(actor);
    /// <summary>
    /// Takes the payload of the newest sent event with this code; it throws if none was sent, which
    /// is how a test fails when an ability sent nothing at all.
    /// </summary>
    static object[] Last(byte code) => (object[])Host.Sent(code).Last().Content;

    // A level with the crown on `boss` (1 = the host) and, if pact > 0, that puppet as its partner; no rift, dreams or oracle.
    static void Boot(int players = 3, int boss = 1, int pact = 2)
    {
        Host.Boot(players, level: false);
        Plugin.CoinChance.Value = 1f;
        Plugin.RiftEnabled.Value = false;
        Plugin.DreamRandomChance.Value = 0f;
        Plugin.OracleEnabled.Value = false;
        foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
            p.SetCustomProperties(new Hashtable { { Plugin.ModProp, p.ActorNumber == boss ? 1 : null } });
        GameHost.NextLevel();
        // Once the crown is settled every player carries the property again, so the rest of the
        // test sees all of them as mod players.
        foreach (var p in PhotonNetwork.CurrentRoom.Players.Values) p.SetCustomProperties(new Hashtable { { Plugin.ModProp, 1 } });
        // The pact event is injected as if the puppet sent it with its own actor number, which is
        // how a player binds itself.
        if (pact > 0) PhotonHost.Inject(pact, BossState.EventPact, new object[] { pact });
        // Frames of 0.05 s keep the many Host.Run waits short.
        EngineLoop.FrameStep = 0.05f;
        Host.Run(0.5f);
        // Checking the crown and the pact here makes a broken setup fail at once, before any
        // ability is tested; -1 means there is no partner.
        Assert.Equal(boss, BossState.Instance.BossActor);
        Assert.Equal(pact > 0 ? pact : -1, BossState.Instance.PactedActor);
    }

    static GameObject Wheel => Host.Find("SelteRel_Rad");
    /// <summary>
    /// Looked up again on each read, so a rebuilt wheel is still found; the texts come from the
    /// TextMeshPro children under "Segmente", in piece order.
    /// </summary>
    static string[] Labels => Wheel.transform.Find("Segmente").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
    static string Text(string n) => Wheel.transform.Find(n).GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// Holding Z opens the wheel, and the 0.3 s wait lets it come up before any labels are read.
    /// </summary>
    static void Open() { InputHost.Hold(Key.Z); Host.Run(0.3f); }
    // Moves the pointer toward piece `i` of `n` (piece 0 at the top, clockwise) and releases the key.
    static void Pick(int i, int n)
    {
        // The angle runs clockwise from the top: with n = 2, piece 1 gives a = π, so the delta
        // (sin π, cos π)·100 = (0, −100) points straight down.
        float a = i * 2f * Mathf.PI / n;
        InputHost.MouseDelta(new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 100f);
        // The pointer has to settle on the piece before Z is let go, because the release picks
        // whichever piece is highlighted at that moment.
        Host.Run(0.2f);
        InputHost.Release(Key.Z);
        Host.Run(0.3f);
    }
    static void Use(string label)
    {
        Open();
        var l = Labels;
        int i = Array.IndexOf(l, label);
        // On failure the message lists every label the wheel offered, which shows what was there
        // in place of the missing one.
        Assert.True(i >= 0, label + " not in " + string.Join(",", l));
        Pick(i, l.Length);
    }

    [Fact]
    public void WheelOpensOnZPicksByMouseAndTurnsToSabotage()
    {
        Boot();
        // Emptied so the menu-effect checks below see only calls made after the wheel opened.
        GameHost.Calls.Clear();
        Open();
        Assert.True(Wheel.activeInHierarchy);
        Assert.Equal("Expression Wheel", Wheel.transform.parent.name);
        Assert.Equal(new[] { BossShop.Title(BossShop.Instance.Owned), "Boss room" }, Labels);   // the new boss's one ability
        Assert.Contains(GameHost.Calls, c => c.StartsWith("MenuManager.MenuEffectMove"));

        // Scrolling up turns to the sabotage page, and with nothing bought it reads "no charges".
        InputHost.Scroll(1f);
        Host.Run(0.2f);
        Assert.Equal("SABOTAGE", Text("Titel"));
        Assert.Equal("no charges", Text("Name"));
        // Scroll back to the first page so that Pick works on the ability labels.
        InputHost.Scroll(-1f);
        Host.Run(0.2f);
        // Piece 1 of 2 is "Boss room", chosen by pointing straight down.
        Pick(1, 2);
        Assert.Contains("MenuManager.MenuEffectClick(UIback, -1)", GameHost.Calls);
        Host.Run(1f);
        Assert.False(Wheel.activeSelf);
        Assert.Equal("R", PhotonNetwork.LocalPlayer.CustomProperties["bp_space"]);
    }

    static bool Until(Func<bool> done, float seconds)
    {
        // t grows by FrameStep, so the limit is game time: 58 s at 0.05 s a frame is at most 1160
        // frames. done is asked once more after the loop, so the result reflects the last frame.
        for (float t = 0; t < seconds && !done(); t += EngineLoop.FrameStep) EngineLoop.Frame();
        return done();
    }

    static bool Clicked(string type) => GameHost.Calls.Contains($"MenuManager.MenuEffectClick({type}, -1)");

    [Fact]
    public void ListenAndWatchUseThePartnersEyeForLimitedTime()
    {
        Boot();
        Host.Buy(1, 2, Ability.Listen, Ability.Watch);
        var eye = P(2).PlayerVisionTarget.VisionTransform;
        Use("Listen");
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
        // While listening, the audio listener follows the partner's vision transform.
        Assert.Same(eye, AudioListenerFollow.instance.TargetPositionTransform);

        // Starting Watch sends a Listening false first, so the two never run together.
        Use("Watch");
        Assert.Equal(new object[] { false }, Last(BossState.EventListening));
        Assert.Equal(new object[] { true }, Last(BossState.EventWatching));
        Assert.NotSame(eye, AudioListenerFollow.instance.TargetPositionTransform);
        Assert.NotNull(Host.Find("SelteRel_WatchCam"));
        // The partner's own mesh stays hidden while the local camera sits at his eye position.
        Assert.False(P(2).playerAvatarVisuals.meshParent.GetComponent<MeshRenderer>().enabled);
        Assert.True(SemiFunc.PlayerCameraLocalViewGet(out var at, out _));
        Assert.Equal(eye.position, at);

        // Watching lasts more than 58 s and less than 61 s: it is still on after 58 s and off
        // within the next 3 s.
        Assert.False(Until(() => !BossState.Instance.Watching, 58f));
        Assert.True(Until(() => !BossState.Instance.Watching, 3f));
        Assert.Equal(new object[] { false }, Last(BossState.EventWatching));
        Assert.Null(Host.Find("SelteRel_WatchCam"));
        Assert.True(P(2).playerAvatarVisuals.meshParent.GetComponent<MeshRenderer>().enabled);
        GameHost.Calls.Clear();
        Use("Watch");
        // A second Watch is refused with the deny click, and only one Watching true was ever sent.
        Assert.True(Clicked("UIdeny"));
        Assert.Single(Host.Sent(BossState.EventWatching), e => (bool)((object[])e.Content)[0]);
    }

    [Fact]
    public void SwapAndDeathCurseReachThePartner()
    {
        Boot();
        Host.Buy(1, 2, Ability.Swap, Ability.Curse);
        GameHost.Goto(P(2), new Vector3(3f, 0f, 4f));
        Vector3 mine = GameHost.Local.transform.position;
        Use("Swap places");
        var swap = Last(PactPowers.EventPower);
        // Swap sends kind 0 with the boss's own position from before the swap plus false; the boss
        // ends up where the partner stood.
        Assert.Equal(new object[] { (byte)0, mine.x, mine.y, mine.z, false }, swap);
        Assert.Equal(new[] { 2 }, Host.Sent(PactPowers.EventPower).Last().TargetActors);
        Assert.Equal(new Vector3(3f, 0f, 4f), GameHost.Local.transform.position);

        Use("Death curse");
        // The curse is kind 1 with no further data.
        Assert.Equal(new object[] { (byte)1 }, Last(PactPowers.EventPower));
        GameHost.Calls.Clear();
        Use("Death curse");
        Assert.True(Clicked("UIdeny"));
        // The second curse is refused, so only the swap and one curse went out.
        Assert.Equal(2, Host.Sent(PactPowers.EventPower).Length);
    }

    [Fact]
    public void FetchCallsThePartnerIntoTheBossRoom()
    {
        Boot();
        Host.Buy(1, 2, Ability.Fetch);
        Use("Fetch pact");
        // Fetch sends event 188 with first byte 1, only to the partner.
        var e = Host.Sent(188).Last();
        Assert.Equal(new object[] { (byte)1 }, e.Content);
        Assert.Equal(new[] { 2 }, e.TargetActors);
        // The partner answers with byte 2, its actor number and true, and after that it counts as
        // the boss's guest.
        PhotonHost.Inject(2, 188, new object[] { (byte)2, 2, true });
        Host.Run(0.2f);
        Assert.Equal(2, OutOfBodyController.BossGuest);
        GameHost.Calls.Clear();
        Use("Fetch pact");
        Assert.True(Clicked("UIdeny"));
    }

    [Fact]
    public void BossRoomLockDoorAndAltarFromTheWheel()
    {
        Boot();
        Use("Boss room");
        Host.Run(1f);
        var props = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal("R", props["bp_space"]);
        Assert.NotNull(Host.Find("SelteRel_RoterRaum"));
        Use("Lock door");
        Assert.Equal(true, props["bp_lock"]);
        Use("Place altar");
        // Aims at a floor spot 2 m along x from the room centre; the left click then sets the
        // altar down there.
        GameHost.Look(OutOfBodyController.RoomCenter + new Vector3(2f, 0f, 0f));
        InputHost.Click("left");
        Host.Run(0.3f);
        var altar = Last(188);
        Assert.Equal((byte)3, altar[0]);
        Assert.Equal(true, altar[1]);
        Assert.True(OutOfBodyController.AltarPlaced);
        Use("Remove altar");
        // Removing the altar sends false with zero coordinates.
        Assert.Equal(new object[] { (byte)3, false, 0f, 0f }, Last(188));
        Assert.False(OutOfBodyController.AltarPlaced);
    }

    [Fact]
    public void PullInPicksAStrangerByName()
    {
        Boot();
        Host.Buy(1, 2, Ability.Drag);
        Use("Boss room");
        Host.Run(1f);
        Use("Pull in");
        // Pull in turns the wheel into a "WHO?" page that lists strangers only, so partner 2 is
        // left out and Player3 is the only piece.
        Assert.Equal("WHO?", Text("Titel"));
        Assert.Equal(new[] { "Player3" }, Labels);
        // A single piece sits at the top, so the pointer goes straight up, and here a left click
        // confirms the choice in place of letting go of Z.
        InputHost.MouseDelta(new Vector2(0f, 100f));
        Host.Run(0.2f);
        InputHost.Click("left");
        Host.Run(0.3f);
        var e = Host.Sent(188).Last();
        Assert.Equal(new object[] { (byte)0 }, e.Content);
        Assert.Equal(new[] { 3 }, e.TargetActors);
    }

    [Fact]
    public void PartnerCutsTheEavesdropperOncePerLevel()
    {
        // Puppet 2 is boss and the host is the partner.
        Boot(boss: 2, pact: 1);
        // A share of 100 leaves the partner all of the boss money, which pays for the block.
        PhotonHost.Inject(2, BossMoney.EventShare, 100);
        Host.Buy(1, 1, Ability.Block);
        Use("Cut the eavesdropper");
        var e = Host.Sent(BossShop.EventShop).Last();
        // The block is shop message byte 6, sent only to the boss.
        Assert.Equal(new object[] { (byte)6 }, e.Content);
        Assert.Equal(new[] { 2 }, e.TargetActors);
        GameHost.Calls.Clear();
        Use("Cut the eavesdropper");
        Assert.True(Clicked("UIdeny"));
    }

    [Fact]
    public void BlockFromThePartnerJamsTheBossLinkFor30Seconds()
    {
        Boot();
        Host.Buy(1, 2, Ability.Listen);
        Use("Listen");
        // The partner's byte 6 reaches the boss host, and listening stops at once.
        PhotonHost.Inject(2, BossShop.EventShop, new object[] { (byte)6 });
        Host.Run(0.2f);
        Assert.Equal(new object[] { false }, Last(BossState.EventListening));
        GameHost.Calls.Clear();
        // Still refused while the 30 s jam runs.
        Use("Listen");
        Assert.True(Clicked("UIdeny"));
        Host.Run(30f);
        Use("Listen");
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
        // The same message from actor 3, who is not the partner, is ignored and listening stays
        // on.
        PhotonHost.Inject(3, BossShop.EventShop, new object[] { (byte)6 });
        Host.Run(0.2f);
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
    }

    // Loads sabotage `kind` from the wheel's second page and fires it with the middle button at `target`.
    static void Sabotage(int kind, PlayerAvatar target)
    {
        Open();
        // The wheel may reopen on the sabotage page, as it does at the end of the sabotage test,
        // so it scrolls only when it is not already there.
        if (Text("Titel") != "SABOTAGE") { InputHost.Scroll(1f); Host.Run(0.1f); }
        Pick(Array.IndexOf(Labels, BossShop.Title((Sabo)kind)), Labels.Length);
        // Loaded holds the picked sabotage until it is fired and reads -1 afterwards.
        Assert.Equal(kind, BossShop.Instance.Loaded);
        // Aims 0.8 m above the target's feet so that the look lands on its body.
        GameHost.Look(target.transform.position + Vector3.up * 0.8f);
        InputHost.Click("middle");
        Host.Run(0.3f);
        Assert.Equal(-1, BossShop.Instance.Loaded);
    }

    [Fact]
    public void SabotageLuresSlamsDoorsAndChopsTheVoiceOfTheLookedAtPlayer()
    {
        Boot();
        Host.Buy(1, 2, Sabo.Lure, Sabo.Doors, Sabo.Voice);
        // The first door hinge marks a room; the host and player 3 stand at opposite corners
        // around its parent.
        var hinge = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).First();
        Vector3 room = hinge.transform.parent.position;
        GameHost.Goto(GameHost.Local, room + new Vector3(-2f, 0f, -2f));
        GameHost.Goto(P(3), room + new Vector3(2f, 0f, 2f));
        Host.Run(0.2f);
        Assert.False(hinge.closed);

        Sabotage(0, P(3));
        // The lure sets the investigate point 0.2 m above the target with a radius of 60.
        Assert.Equal(P(3).transform.position + Vector3.up * 0.2f, EnemyDirector.instance.investigatePosition);
        Assert.Equal(60f, EnemyDirector.instance.investigateRadius);

        Sabotage(1, P(3));
        Host.Run(0.5f);
        Assert.True(hinge.closed);
        // An open impulse right after the slam does not open the door, but after 10 more seconds
        // the same impulse does.
        hinge.OpenImpulse();
        Host.Run(0.5f);
        Assert.True(hinge.closed);
        Host.Run(10f);
        hinge.OpenImpulse();
        Host.Run(0.5f);
        Assert.False(hinge.closed);

        Sabotage(2, P(3));
        // The voice sabotage sends byte 5 with the target's actor number, and only that player is
        // muted.
        Assert.Equal(new object[] { (byte)5, 3 }, Last(BossShop.EventShop));
        Assert.True(Until(() => P(3).voiceChat.overrides.On("VolumeMute"), 1f));
        Assert.False(P(2).voiceChat.overrides.On("VolumeMute"));
        Open();
        // All three charges are used up, so the page again reads "no charges".
        Assert.Equal("SABOTAGE", Text("Titel"));
        Assert.Equal("no charges", Text("Name"));
    }

    static string Screen => Host.Screen;
    static void Press(string key) => Host.Press(key);
    static void AtDesk() => Host.AtDesk();

    [Fact]
    public void BossComputerShowsFundsShareShopAndHandbook()
    {
        Boot();
        // B opens the boss room, and the 1.5 s wait lets it finish before the desk is used.
        InputHost.Tap(Key.B);
        Host.Run(1.5f);
        AtDesk();
        Assert.Contains("> Funds", Screen);
        Assert.Contains("Pact share", Screen);
        Press("Confirm");
        Assert.Contains("Your funds", Screen);
        Press("Back");
        Press("Down");
        Press("Confirm");
        // Starting from the share of 0 seen in the money events, two Right presses make 10, so
        // each press adds 5.
        Press("Right");
        Press("Right");
        Press("Confirm");
        Assert.Equal(10, BossMoney.Instance.Share);
        Press("Down");
        Press("Confirm");
        Assert.Contains("Shop", Screen);
        foreach (var o in BossShop.Instance.Offers) Assert.Contains(BossShop.Title(o), Screen);
        Press("Back");
        Press("Down");
        Press("Confirm");
        // The next entry leaves the main menu, so the funds line is gone.
        Assert.DoesNotContain("> Funds", Screen);
    }

    [Fact]
    public void ComputerDeniesAPulledInStranger()
    {
        Boot(boss: 2, pact: 3);
        // The boss pulls the host in, but the host is neither boss nor partner (3), so the desk
        // refuses him even after Confirm.
        PhotonHost.Inject(2, 188, new object[] { (byte)0 });
        Host.Run(1.5f);
        Assert.True(OutOfBodyController.GuestPulled);
        AtDesk();
        Assert.Contains("ACCESS DENIED", Screen);
        Press("Confirm");
        Assert.Contains("ACCESS DENIED", Screen);
    }

    /// <summary>
    /// The newest event of this code sent to exactly this one actor, which skips broadcasts and
    /// events for other players.
    /// </summary>
    static SentEvent To(byte code, int actor) => Host.Sent(code).Last(e => e.TargetActors != null && e.TargetActors.SequenceEqual(new[] { actor }));
    /// <summary>
    /// Turns the i-th photon view id from the boss's object list into its grab object.
    /// </summary>
    static PhysGrabObject Tracked(int i) => PhotonView.Find(((int[])To(BossMoney.EventObjects, 2).Content)[i]).GetComponent<PhysGrabObject>();
    static void Break(PhysGrabObject o, float lost) { o.GetComponent<PhysGrabObjectImpactDetector>().Break(lost, o.transform.position, 1); Host.Run(0.3f); }

    [Fact]
    public void BossMoneyComesFromBossObjectsThePartnerBreaksSplitByTheShare()
    {
        Boot(boss: 2, pact: 3);
        // Six seconds lets the boss objects be chosen and announced.
        Host.Run(6f);
        int[] ids = (int[])To(BossMoney.EventObjects, 2).Content;
        Assert.InRange(ids.Length, 2, 3);
        // The money payload is a flag (true for the boss), an amount and the share; both start at
        // 0.
        Assert.Equal(new object[] { true, 0f, 0 }, To(BossMoney.EventMoney, 2).Content);
        Assert.Equal(new object[] { false, 0f, 0 }, To(BossMoney.EventMoney, 3).Content);
        var obj = Tracked(0);
        // The partner holds the object for a moment and lets go, and the break still counts for
        // him.
        obj.playerGrabbing.Add(P(3).physGrabber);
        Host.Run(0.1f);
        obj.playerGrabbing.Clear();
        // With share 0 the whole loss of 40 goes to the boss.
        Break(obj, 40f);
        Assert.Equal(new object[] { true, 40f, 0 }, To(BossMoney.EventMoney, 2).Content);
        PhotonHost.Inject(2, BossMoney.EventShare, 50);
        Host.Run(0.1f);
        Break(obj, 20f);
        // At share 50 a loss of 20 splits 10 and 10: the boss goes from 40 to 50 and the partner
        // gets 10.
        Assert.Equal(new object[] { true, 50f, 50 }, To(BossMoney.EventMoney, 2).Content);
        Assert.Equal(new object[] { false, 10f, 0 }, To(BossMoney.EventMoney, 3).Content);
        float rest = obj.GetComponent<ValuableObject>().dollarValueCurrent;
        obj.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true);
        Host.Run(0.3f);
        // Destroying the object splits the value it had left in the same way, so the partner gains
        // rest / 2.
        Assert.Equal(new object[] { false, 10f + rest / 2f, 0 }, To(BossMoney.EventMoney, 3).Content);
    }

    [Fact]
    public void BossSeesRedOutlinesOnHisObjects()
    {
        Boot();
        Host.Run(6.5f);
        var mine = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Where(BossMoney.Instance.HostIsBossObject).ToList();
        Assert.InRange(mine.Count, 2, 3);
        foreach (var o in mine)
            Assert.Contains(o.GetComponentsInChildren<Transform>(), t => t.name == "SelteRel_Umriss");
        // The host is the boss here and gets no object-list events; it outlines its own objects
        // with children named "SelteRel_Umriss".
        Assert.DoesNotContain(Host.Sent(BossMoney.EventObjects), e => e.TargetActors.Contains(1));
    }

    [Fact]
    public void ShopOffersPerAccountSellsForMoneyDeliversToTheTrayAndKeepsEquippedItems()
    {
        Boot(boss: 2, pact: 3);
        var toBoss = (object[])To(BossShop.EventShop, 2).Content;
        // The shop state for the boss has true at index 1 and an ability from BossShop.All at
        // index 2, and the partner's has false.
        Assert.Equal(true, toBoss[1]);
        Assert.Contains((Ability)toBoss[2], BossShop.All);
        Assert.Equal(false, ((object[])To(BossShop.EventShop, 3).Content)[1]);
        const string id = "I:Item Gun Handgun";
        Host.Buy(2, 3, id);
        var state = (object[])To(BossShop.EventShop, 2).Content;
        // state[3] holds the offered ids and state[5] the matching bought flags.
        Assert.True(((bool[])state[5])[Array.IndexOf((string[])state[3], id)]);
        var item = EngineLoop.AllObjects.Single(g => g.name == id.Substring(2) + "(Clone)");
        // The bought item appears within 0.3 m of the tray spot.
        Assert.True(Vector3.Distance(item.transform.position, OutOfBodyController.TraySpot) < 0.3f);
        Assert.StartsWith(item.name + "/", item.GetComponent<ItemAttributes>().instanceName);

        // The item is equipped in slot 1 for player 2, and after the next level it is still
        // equipped with the same slot and owner.
        item.GetComponent<ItemEquippable>().RequestEquip(1, P(2).photonView.ViewID);
        GameHost.NextLevel();
        Host.Run(8f);
        var kept = EngineLoop.AllObjects.Single(g => g.name == id.Substring(2) + "(Clone)").GetComponent<ItemEquippable>();
        Assert.True(kept.isEquipped);
        Assert.Equal((1, P(2).photonView.ViewID), (kept.inventorySpotIndex, kept.ownerPlayerId));
    }

    [Fact]
    public void ShopRefusesWithoutMoneyOffTheListWithoutAccountBoughtOnceAndOverTheShadowCap()
    {
        Boot(players: 4, boss: 2, pact: 3);
        PhotonHost.Inject(2, BossMoney.EventShare, 50);
        // The newest shop state sent to actor a.
        object[] State(int a) => (object[])To(BossShop.EventShop, a).Content;
        // A purchase request is byte 1 with an item id, injected as if actor sent it.
        void Try(int actor, string id) { PhotonHost.Inject(actor, BossShop.EventShop, new object[] { (byte)1, id }); Host.Run(0.3f); }
        var first = State(2);
        string offer = ((string[])first[3])[0];
        Try(2, offer);                                  // no money yet
        Try(4, offer);                                  // no account
        Try(2, "A:" + (int)Ability.Radio);              // the partner's, not on the boss's list
        // None of the three refused tries changed the boss's state.
        Assert.Equal(first, State(2));

        string mark = "U:" + (int)Upgrade.ShadowMark;
        // Ready when the ShadowMark upgrade is offered and its price fits the actor's pool.
        bool Ready(int a) { var s = Host.Shop(a); int i = Array.IndexOf(s.ids, mark); return i >= 0 && s.prices[i] <= s.pool; }
        // Each level the partner breaks boss objects to raise money, and 300 levels is the cap.
        for (int n = 0; !Ready(2) || !Ready(3); n++)
        {
            Assert.True(n < 300);
            GameHost.NextLevel();
            Host.Run(6.5f);
            Host.BreakBossObjects(3);
        }
        float boss = Host.Shop(2).pool, pact = Host.Shop(3).pool;
        Try(3, mark);
        Try(3, mark);                                   // bought once
        Try(2, mark);                                   // ShadowMark stops at 1 for both together
        Assert.Equal(1, ((int[])State(3)[6])[(int)Upgrade.ShadowMark]);
        Assert.Equal(0, ((int[])State(2)[6])[(int)Upgrade.ShadowMark]);
        // Only the partner's pool fell, and only by one ShadowMark price; the boss's pool is
        // unchanged.
        Assert.Equal((boss, pact - Host.Shop(3).prices[Array.IndexOf(Host.Shop(3).ids, mark)]), (Host.Shop(2).pool, Host.Shop(3).pool));
    }

    [Fact]
    public void PartnerBuffsGentleHandsAndQuietStepsFollowHisLevels()
    {
        Boot(boss: 2, pact: 3);
        PhotonHost.Inject(2, BossMoney.EventShare, 100);
        Host.Buy(3, 3, Upgrade.Health, Upgrade.Strength, Upgrade.Range, Upgrade.Tumble, Upgrade.Gentle, Upgrade.Quiet);
        GameHost.NextLevel();
        (int, float, float, int) Stats(PlayerAvatar p) => (p.playerHealth.maxHealth, p.physGrabber.grabStrength, p.physGrabber.grabRange, p.tumble.tumbleLaunch);
        var (health, strength, range, tumble) = Stats(P(3));
        int other = P(1).playerHealth.maxHealth;
        Host.Run(3.5f);
        // The bought levels add 20 health, 0.2 grab strength, 1 grab range and 1 tumble launch,
        // and other players keep their own values.
        Assert.Equal((health + 20, strength + 0.2f, range + 1f, tumble + 1), Stats(P(3)));
        Assert.Equal(other, P(1).playerHealth.maxHealth);

        var vase = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => !BossMoney.Instance.HostIsBossObject(v.GetComponent<PhysGrabObject>()));
        float before = vase.dollarValueCurrent;
        vase.GetComponent<PhysGrabObject>().playerGrabbing.Add(P(3).physGrabber);
        Break(vase.GetComponent<PhysGrabObject>(), 100f);
        // A loss of 100 while the partner holds the vase takes only 80 off its value.
        Assert.Equal(before - 80f, vase.dollarValueCurrent, 2);

        EnemyDirector.instance.SetInvestigate(P(3).transform.position + Vector3.up, 10f, false);
        // An alarm next to the partner shrinks from radius 10 to 7, while one near player 1 keeps
        // 10.
        Assert.Equal(7f, EnemyDirector.instance.investigateRadius, 3);
        EnemyDirector.instance.SetInvestigate(P(1).transform.position + Vector3.up * 20f, 10f, false);
        Assert.Equal(10f, EnemyDirector.instance.investigateRadius);
    }
}
