// Boots the plug-in through the stand-in host the way the example does, for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using SelteRel;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DreamersMod.Tests;

internal static class Host
{
    internal static readonly StringWriter Console = new StringWriter();

    // A fresh game, the plug-in loaded by the chain-loader, a room with `players` players carrying "dm".
    internal static void Boot(int players = 2, bool level = true)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        foreach (Key k in Enum.GetValues(typeof(Key))) InputHost.Release(k);
        foreach (var b in new[] { "left", "right", "middle" }) InputHost.ReleaseMouse(b);
        Chainloader.Reset();
        GameHost.Reset();
        ResetStatics();
        EngineLoop.Errors.Clear();
        if (Directory.Exists(Chainloader.ConfigDir)) Directory.Delete(Chainloader.ConfigDir, true);
        Console.GetStringBuilder().Clear();
        System.Console.SetOut(Console);
        Chainloader.LoadAssembly(typeof(Plugin).Assembly);
        PhotonHost.JoinRoom();
        GameHost.StartLobby();
        for (int actor = 2; actor <= players; actor++)
        {
            var p = PhotonHost.AddPuppet(actor, "Player" + actor);
            GameHost.AddPlayer(actor, p.NickName);
            p.SetCustomProperties(new Hashtable { { Plugin.ModProp, 1 } });
        }
        EngineLoop.Frame();
        if (level) GameHost.NextLevel();
    }

    // The plug-in's static state back to how the first boot found it: fields to their first values, arrays'
    // contents restored, collections that started empty emptied, own singletons' fields copied from a fresh instance.
    static List<(FieldInfo f, object v, Array copy, bool clear)> initial;
    static void ResetStatics()
    {
        initial ??= typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral).Select(f => (f, v: f.GetValue(null))).ToList()
            .Select(x => (x.f, x.v, (x.v as Array)?.Clone() as Array, !(x.v is Array) && x.v?.GetType().GetProperty("Count")?.GetValue(x.v) is 0)).ToList();
        foreach (var (f, v, copy, clear) in initial)
        {
            if (!f.IsInitOnly) f.SetValue(null, v);
            if (copy != null) Array.Copy(copy, (Array)v, copy.Length);
            else if (v != null && f.IsInitOnly && v.GetType().Assembly == typeof(Plugin).Assembly && !(v is UnityEngine.Object))
            {
                object fresh = Activator.CreateInstance(v.GetType(), true);
                foreach (var x in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    x.SetValue(v, x.GetValue(fresh));
            }
            if (clear) v.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(v, null);
        }
    }

    internal static void Run(float seconds) => EngineLoop.Run(seconds);

    internal static SentEvent[] Sent(byte code) => PhotonHost.Outbox.Where(e => e.Code == code).ToArray();

    internal static GameObject Find(string name) => EngineLoop.AllObjects.FirstOrDefault(g => g.name == name);

    // The desk in the boss room: its screen, and a key pressed by looking at it and using.
    internal static string Screen => Find("Supercomputer").transform.Find("Text").GetComponent<TextMeshPro>().text;
    internal static void Press(string key)
    {
        GameHost.Look(Find("Knopf_" + key).GetComponent<Collider>().bounds.center);
        GameHost.TapInput(InputKey.Use);
        Run(0.3f);
    }
    internal static void AtDesk() { GameHost.Goto(GameHost.Local, OutOfBodyController.RoomCenter + new Vector3(0f, 0.05f, -2.4f)); Run(0.2f); }

    // The money the plug-in pays: `partner` grabs the level's boss objects last and breaks them.
    internal static void BreakBossObjects(int partner)
    {
        var p = GameHost.Player(partner);
        var objs = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Where(BossMoney.Instance.HostIsBossObject).ToList();
        foreach (var o in objs) o.playerGrabbing.Add(p.physGrabber);
        EngineLoop.Frame();
        foreach (var o in objs) { o.playerGrabbing.Clear(); o.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true); }
        Run(0.3f);
    }

    static string Id(object g) => g as string ?? (g is Ability ? "A:" : g is Upgrade ? "U:" : "X:") + Convert.ToInt32(g);

    // The shop as `actor` sees it: owned abilities, offer ids, prices and his pool (the host's mirror, a puppet's last messages).
    internal static (int owned, string[] ids, int[] prices, float pool) Shop(int actor)
    {
        if (actor == PhotonNetwork.LocalPlayer.ActorNumber)
            return ((int)BossShop.Instance.Owned, BossShop.Instance.Offers.Select(o => o.id).ToArray(), BossShop.Instance.Offers.Select(o => o.price).ToArray(), BossMoney.Instance.MyPool);
        bool To(SentEvent e) => e.TargetActors != null && e.TargetActors.SequenceEqual(new[] { actor });
        var s = (object[])Sent(BossShop.EventShop).Last(e => To(e) && (byte)((object[])e.Content)[0] == 0).Content;
        return ((int)s[2], (string[])s[3], (int[])s[4], (float)((object[])Sent(BossMoney.EventMoney).Last(To).Content)[1]);
    }

    // Plays levels (0.05 s frames) until `buyer`, boss or partner, has bought `goods` (abilities, upgrades, sabotage kinds
    // or offer ids) from his own account's rolls with the money of the boss objects `partner` breaks: a puppet sends the
    // buy message, the host uses the desk. Ends in the level of the last purchase.
    internal static void Buy(int buyer, int partner, params object[] goods)
    {
        float step = EngineLoop.FrameStep;
        EngineLoop.FrameStep = 0.05f;
        var want = goods.ToList();
        want.RemoveAll(g => g is Ability a && (Shop(buyer).owned & (int)a) != 0);
        for (int n = 0; want.Count > 0; n++)
        {
            Assert.True(n < 100, "not bought: " + string.Join(",", want));
            if (n > 0) GameHost.NextLevel();
            Run(6.5f);
            BreakBossObjects(partner);
            var (_, ids, prices, pool) = Shop(buyer);
            int at = -1;
            for (int i = 0; i < ids.Length; i++)
            {
                var g = want.FirstOrDefault(w => Id(w) == ids[i]);
                if (g == null || prices[i] > pool) continue;
                want.Remove(g);
                pool -= prices[i];
                if (buyer != PhotonNetwork.LocalPlayer.ActorNumber) { PhotonHost.Inject(buyer, BossShop.EventShop, new object[] { (byte)1, ids[i] }); continue; }
                if (at < 0)
                {
                    InputHost.Tap(Key.B);
                    Run(1.5f);
                    AtDesk();
                    foreach (var k in BossState.Instance.LocalIsBoss ? new[] { "Down", "Down", "Confirm" } : new[] { "Down", "Confirm" }) Press(k);
                    at = 0;
                }
                for (; at < i; at++) Press("Down");
                Press("Confirm");
            }
            if (at >= 0) { GameHost.Goto(GameHost.Local, OutOfBodyController.RoomCenter + new Vector3(0f, 0.05f, 4.6f)); Run(1f); }   // out by the door
            Run(0.3f);
        }
        EngineLoop.FrameStep = step;
    }
}
