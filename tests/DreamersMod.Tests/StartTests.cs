/*
 * Boots the plugin with two players and no level, and checks what BepInEx's chain loader left
 * behind: the written config file, the components added to the manager object, and a Harmony owner
 * on every patch target. It ends by injecting a boss-state event and checking that it is applied
 * and that the load message was logged.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SelteRel;
using Xunit;

namespace DreamersMod.Tests;

public class StartTests
{
    [Fact]
    public void PluginBootsThroughTheChainLoader()
    {
        Host.Boot(players: 2, level: false);

        string cfg = File.ReadAllText(Path.Combine(Chainloader.ConfigDir, Plugin.Guid + ".cfg"));
        Assert.Contains("[Fähigkeiten]", cfg);
        Assert.Contains("WheelKey = z", cfg);
        Assert.Contains("OutOfBodyKey = B", cfg);

        var components = Chainloader.ManagerObject.GetComponents<UnityEngine.Component>().Select(c => c.GetType()).ToList();
        Assert.Contains(typeof(Plugin), components);
        Assert.Contains(typeof(OutOfBodyController), components);
        Assert.Contains(typeof(BossIntro), components);
        // Exactly 26 components from the SelteRel namespace are on the manager object.
        Assert.Equal(26, components.Count(t => t.Namespace == "SelteRel"));

        foreach (var t in typeof(Plugin).Assembly.GetTypes())
        {
            var infos = t.GetCustomAttributes(typeof(HarmonyPatch), false).Cast<HarmonyPatch>().Select(a => a.info).ToList();
            if (infos.Count == 0) continue;
            // One class can spread type, method name and argument types over several HarmonyPatch
            // attributes, so the first non-null of each is merged before the target is resolved.
            var target = AccessTools.Method(infos.Select(i => i.declaringType).First(d => d != null),
                infos.Select(i => i.methodName).First(n => n != null), infos.Select(i => i.argumentTypes).FirstOrDefault(a => a != null));
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
        }

        PhotonHost.Inject(1, BossState.EventBossState, new object[] { 2 });
        // One engine frame gives the injected event time to be dispatched.
        UnityEngine.EngineLoop.Frame();
        Assert.Equal(2, BossState.Instance.BossActor);
        Assert.Contains("Dreamers Mod 0.37.2 geladen", Host.Console.ToString());
    }
}
