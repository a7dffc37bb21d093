using System;
using System.Linq;
using Photon.Pun;
using SelteRel;
using UnityEngine;
using Xunit;

namespace DreamersMod.Tests;

public class RiftTests
{
    static void Log(string s) => System.IO.File.AppendAllText("/tmp/scratch/out.txt", s + "\n");
    static GameObject OpenRift(float open = 60f)
    {
        Host.Boot();
        Plugin.RiftEarliest.Value = 0f; Plugin.RiftLatest.Value = 0f; Plugin.RiftSeconds.Value = open;
        Host.Run(31.1f);
        return Host.Find("SelteRel_Riss");
    }

    static void Put(GameObject g, Vector3 p)
    {
        g.transform.position = p;
        var rb = g.GetComponentInParent<Rigidbody>() ?? g.GetComponent<Rigidbody>();
        if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
    }
    static string Ev(byte code) => string.Join(" | ", Host.Sent(code).Select(e => (e.TargetActors != null ? "@" + string.Join(",", e.TargetActors) + " " : "") + string.Join(",", (object[])e.Content)));

    [Fact]
    public void Explore3()
    {
        Host.Boot();
        Host.Run(6f);
        var cs = UnityEngine.Object.FindObjectsOfType<SoulCrystal>();
        Log("crystals " + string.Join(",", cs.Select(c => c.type + "@" + c.transform.position)) + " ev190 " + Ev(190));
        Plugin.SoulBreakSpeed.Value = 1f;
        var ens = EnemyDirector.instance.enemiesSpawned;
        foreach (SoulType t in Enum.GetValues(typeof(SoulType)))
        {
            PhotonHost.Outbox.Clear();
            var before = EngineLoop.AllObjects.Count(g => g.GetComponent<ValuableObject>());
            var at = ens[0].Enemy.CenterTransform.position + new Vector3(2f, 0.5f, 0f);
            var go = SoulCrystals.Instance.SpawnForShop(at, t);
            Host.Run(1f);
            if (go != null) Log("  crystal at " + go.transform.position + " v " + go.GetComponent<Rigidbody>().linearVelocity + " contacts " + string.Join(",", UnityEngine.Physics.OverlapSphere(go.transform.position, 0.2f).Select(c => c.name)));
            var pos = ens.Select(e => e.Enemy.transform.position).ToList();
            var names = EngineLoop.AllObjects.Where(g => g.name.StartsWith("SelteRel_So")).Select(g => g.name).Distinct();
            Log(t + " gone " + (go == null) + " 192 " + Ev(192) + " 193 " + Ev(193).Length + " objs " + string.Join(",", names)
                + " freeze " + string.Join(",", ens.Select(e => e.Enemy.freezeTimer)) + " spawned " + string.Join(",", ens.Select(e => e.Spawned))
                + " vals " + (EngineLoop.AllObjects.Count(g => g.GetComponent<ValuableObject>()) - before));
            Host.Run(4f);
            Log("   moved " + string.Join(",", ens.Select((e, i) => Vector3.Distance(pos[i], e.Enemy.transform.position))) + " spawned " + string.Join(",", ens.Select(e => e.Spawned)) + " lp " + (UnityEngine.Object.FindObjectsOfType<AudioLowPassFilter>().Length));
            Host.Run(20f);
        }
        Log("errors " + string.Join("\n", EngineLoop.Errors.Select(e => e.Message + e.StackTrace.Split('\n')[0])));
    }

    [Fact]
    public void Explore2()
    {
        var rift = OpenRift(60f);
        var mouth = rift.transform.position + rift.transform.forward * 0.2f;
        var val = UnityEngine.Object.FindObjectsOfType<ValuableObject>().First(v => v.dollarValueCurrent > 6000);
        Log("val " + val.name + " " + val.dollarValueCurrent);
        Put(val.gameObject, mouth);
        Host.Run(0.3f);
        Log("val gone " + (val == null) + " ev " + Ev(175));
        Host.Run(2f);
        var cards = UnityEngine.Object.FindObjectsOfType<TarotCard>();
        Log("cards " + cards.Length + " " + Ev(174));
        var card = TarotCards.Instance.SpawnCard(mouth + Vector3.up * 2, 1);
        Host.Run(0.1f);
        Put(card, mouth);
        Host.Run(2f);
        Log("cards " + string.Join(",", UnityEngine.Object.FindObjectsOfType<TarotCard>().Select(c => c.rank + " " + c.GetComponent<ItemAttributes>().itemName)) + " " + Ev(174));
        var ep = EnemyDirector.instance.enemiesSpawned.First(e => e.difficulty == EnemyParent.Difficulty.Big);
        Put(ep.Enemy.gameObject, mouth - (ep.Enemy.CenterTransform.position - ep.Enemy.transform.position));
        ep.Enemy.CurrentState = EnemyState.Targeting;
        GameHost.Goto(GameHost.Local, mouth + new Vector3(3, 0, 3));
        Host.Run(0.3f);
        Log("enemy spawned " + ep.Spawned + " timer " + ep.DespawnedTimer + " " + Ev(175));
        var p2 = GameHost.Player(2);
        GameHost.Kill(p2);
        Host.Run(0.1f);
        Put(p2.playerDeathHead.gameObject, mouth);
        Host.Run(0.3f);
        Log("p2 disabled " + p2.isDisabled + " " + Ev(175) + " rift " + (Host.Find("SelteRel_Riss") != null));
        Log("errors " + string.Join("\n", EngineLoop.Errors));
    }

    [Fact]
    public void Explore()
    {
        var rift = OpenRift(10f);
        Assert.NotNull(rift);
        var open = Host.Sent(LevelRift.Ev).Last();
        var d = (object[])open.Content;
        Log(string.Join(",", d) + " " + rift.transform.position + " " + rift.transform.forward);
        var risse = rift.GetComponentsInChildren<MeshFilter>().Where(m => m.name == "Risse").ToList();
        foreach (var mf in rift.GetComponentsInChildren<MeshFilter>())
        {
            var v = mf.sharedMesh?.vertices;
            if (v == null || v.Length == 0) continue;
            var far = v.Max(x => Vector3.Distance(mf.transform.TransformPoint(x), rift.transform.position));
            Log(mf.name + " far " + far);
        }
        Host.Run(11f);
        Log(string.Join(" | ", Host.Sent(LevelRift.Ev).Select(e => string.Join(",", (object[])e.Content))));
        Log("rift " + (Host.Find("SelteRel_Riss") != null) + " errors " + string.Join("\n", EngineLoop.Errors));
    }
}
