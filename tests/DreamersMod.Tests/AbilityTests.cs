using System;
using System.Linq;
using System.Reflection;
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
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public void Dispose() => EngineLoop.FrameStep = 1f / 60f;

    static PlayerAvatar P(int actor) => GameHost.Player(actor);
    static object[] Last(byte code) => (object[])Host.Sent(code).Last().Content;
    static object F(object o, string f) => o.GetType().GetField(f, Any).GetValue(o);
    static void SetF(object o, string f, object v) => o.GetType().GetField(f, Any).SetValue(o, v);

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
        foreach (var p in PhotonNetwork.CurrentRoom.Players.Values) p.SetCustomProperties(new Hashtable { { Plugin.ModProp, 1 } });
        if (pact > 0) PhotonHost.Inject(pact, BossState.EventPact, new object[] { pact });
        EngineLoop.FrameStep = 0.05f;
        Host.Run(0.5f);
        Assert.Equal(boss, BossState.Instance.BossActor);
    }

    // The host's account of the boss (or partner) owns exactly these abilities.
    static void Own(Ability a, bool boss = true)
    {
        var acc = F(BossShop.Instance, boss ? "boss" : "pact");
        SetF(acc, "owned", a);
        SetF(acc, "dirty", true);
        Host.Run(0.3f);
    }

    static GameObject Wheel => Host.Find("SelteRel_Rad");
    static string[] Labels => Wheel.transform.Find("Segmente").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
    static string Text(string n) => Wheel.transform.Find(n).GetComponent<TextMeshProUGUI>().text;

    static void Open() { InputHost.Hold(Key.Z); Host.Run(0.3f); }
    // Moves the pointer toward piece `i` of `n` (piece 0 at the top, clockwise) and releases the key.
    static void Pick(int i, int n)
    {
        float a = i * 2f * Mathf.PI / n;
        InputHost.MouseDelta(new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 100f);
        Host.Run(0.2f);
        InputHost.Release(Key.Z);
        Host.Run(0.3f);
    }
    static void Use(string label)
    {
        Open();
        var l = Labels;
        int i = Array.IndexOf(l, label);
        Assert.True(i >= 0, label + " not in " + string.Join(",", l));
        Pick(i, l.Length);
    }

    [Fact]
    public void WheelOpensOnZPicksByMouseAndTurnsToSabotage()
    {
        Boot();
        Own(Ability.Listen);
        GameHost.Calls.Clear();
        Open();
        Assert.True(Wheel.activeInHierarchy);
        Assert.Equal("Expression Wheel", Wheel.transform.parent.name);
        Assert.Equal(new[] { "Listen", "Boss room" }, Labels);
        Assert.Contains(GameHost.Calls, c => c.StartsWith("MenuManager.MenuEffectMove"));

        InputHost.Scroll(1f);
        Host.Run(0.2f);
        Assert.Equal("SABOTAGE", Text("Titel"));
        Assert.Equal("no charges", Text("Name"));
        InputHost.Scroll(-1f);
        Host.Run(0.2f);
        Pick(0, 2);
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
        Assert.Contains("MenuManager.MenuEffectClick(UIback, -1)", GameHost.Calls);
        Host.Run(1f);
        Assert.False(Wheel.activeSelf);
    }

    static bool Clicked(string type) => GameHost.Calls.Contains($"MenuManager.MenuEffectClick({type}, -1)");

    [Fact]
    public void ListenAndWatchUseThePartnersEyeForLimitedTime()
    {
        Boot();
        Own(Ability.Listen | Ability.Watch);
        var eye = P(2).PlayerVisionTarget.VisionTransform;
        Use("Listen");
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
        Assert.Same(eye, AudioListenerFollow.instance.TargetPositionTransform);

        Use("Watch");
        Assert.Equal(new object[] { false }, Last(BossState.EventListening));
        Assert.Equal(new object[] { true }, Last(BossState.EventWatching));
        Assert.NotSame(eye, AudioListenerFollow.instance.TargetPositionTransform);
        Assert.NotNull(Host.Find("SelteRel_WatchCam"));
        Assert.False(P(2).playerAvatarVisuals.meshParent.GetComponent<MeshRenderer>().enabled);
        Assert.True(SemiFunc.PlayerCameraLocalViewGet(out var at, out _));
        Assert.Equal(eye.position, at);

        Host.Run(60f);
        Assert.Equal(new object[] { false }, Last(BossState.EventWatching));
        Assert.Null(Host.Find("SelteRel_WatchCam"));
        Assert.True(P(2).playerAvatarVisuals.meshParent.GetComponent<MeshRenderer>().enabled);
        GameHost.Calls.Clear();
        Use("Watch");
        Assert.True(Clicked("UIdeny"));
        Assert.Single(Host.Sent(BossState.EventWatching), e => (bool)((object[])e.Content)[0]);
    }

    [Fact]
    public void SwapAndDeathCurseReachThePartner()
    {
        Boot();
        Own(Ability.Swap | Ability.Curse);
        GameHost.Goto(P(2), new Vector3(3f, 0f, 4f));
        Vector3 mine = GameHost.Local.transform.position;
        Use("Swap places");
        var swap = Last(PactPowers.EventPower);
        Assert.Equal(new object[] { (byte)0, mine.x, mine.y, mine.z, false }, swap);
        Assert.Equal(new[] { 2 }, Host.Sent(PactPowers.EventPower).Last().TargetActors);
        Assert.Equal(new Vector3(3f, 0f, 4f), GameHost.Local.transform.position);

        Use("Death curse");
        Assert.Equal(new object[] { (byte)1 }, Last(PactPowers.EventPower));
        GameHost.Calls.Clear();
        Use("Death curse");
        Assert.True(Clicked("UIdeny"));
        Assert.Equal(2, Host.Sent(PactPowers.EventPower).Length);
    }

    [Fact]
    public void FetchCallsThePartnerIntoTheBossRoom()
    {
        Boot();
        Own(Ability.Fetch);
        Use("Fetch pact");
        var e = Host.Sent(188).Last();
        Assert.Equal(new object[] { (byte)1 }, e.Content);
        Assert.Equal(new[] { 2 }, e.TargetActors);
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
        Own(Ability.None);
        Use("Boss room");
        Host.Run(1f);
        var props = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal("R", props["bp_space"]);
        Assert.NotNull(Host.Find("SelteRel_RoterRaum"));
        Use("Lock door");
        Assert.Equal(true, props["bp_lock"]);
        Use("Place altar");
        GameHost.Look(OutOfBodyController.RoomCenter + new Vector3(2f, 0f, 0f));
        InputHost.Click("left");
        Host.Run(0.3f);
        var altar = Last(188);
        Assert.Equal((byte)3, altar[0]);
        Assert.Equal(true, altar[1]);
        Assert.True(OutOfBodyController.AltarPlaced);
        Use("Remove altar");
        Assert.Equal(new object[] { (byte)3, false, 0f, 0f }, Last(188));
        Assert.False(OutOfBodyController.AltarPlaced);
    }

    [Fact]
    public void PullInPicksAStrangerByName()
    {
        Boot();
        Own(Ability.Drag);
        Use("Boss room");
        Host.Run(1f);
        Use("Pull in");
        Assert.Equal("WHO?", Text("Titel"));
        Assert.Equal(new[] { "Player3" }, Labels);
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
        Boot(boss: 2, pact: 0);
        PhotonHost.Inject(2, 188, new object[] { (byte)3, true, 0f, 0f });
        PhotonHost.Inject(2, 188, new object[] { (byte)0 });
        Host.Run(1.5f);
        Assert.True(OutOfBodyController.GuestPulled);
        GameHost.Goto(GameHost.Local, OutOfBodyController.RoomCenter + Vector3.up * 0.05f);
        Host.Run(16f);
        Assert.Equal(new object[] { 1 }, Last(BossState.EventPact));
        Own(Ability.Block, boss: false);
        Use("Cut the eavesdropper");
        var e = Host.Sent(BossShop.EventShop).Last();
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
        Own(Ability.Listen);
        Use("Listen");
        PhotonHost.Inject(2, BossShop.EventShop, new object[] { (byte)6 });
        Host.Run(0.2f);
        Assert.Equal(new object[] { false }, Last(BossState.EventListening));
        GameHost.Calls.Clear();
        Use("Listen");
        Assert.True(Clicked("UIdeny"));
        Host.Run(30f);
        Use("Listen");
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
        PhotonHost.Inject(3, BossShop.EventShop, new object[] { (byte)6 });
        Host.Run(0.2f);
        Assert.Equal(new object[] { true }, Last(BossState.EventListening));
    }
}
