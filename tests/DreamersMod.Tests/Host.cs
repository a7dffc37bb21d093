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
}
