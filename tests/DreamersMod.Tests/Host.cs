// Boots the plug-in through the stand-in host the way the example does, for each test.
using System;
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

    // The plug-in's static state back to a fresh process: defaults, then each type's initialisers again.
    static void ResetStatics()
    {
        foreach (var t in typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
        {
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            try { t.TypeInitializer?.Invoke(null, null); } catch (TargetInvocationException) { }
        }
    }

    internal static void Run(float seconds) => EngineLoop.Run(seconds);

    internal static SentEvent[] Sent(byte code) => PhotonHost.Outbox.Where(e => e.Code == code).ToArray();

    internal static GameObject Find(string name) => EngineLoop.AllObjects.FirstOrDefault(g => g.name == name);
}
