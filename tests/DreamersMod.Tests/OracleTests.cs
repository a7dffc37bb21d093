using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SelteRel;
using UnityEngine;
using Xunit;

namespace DreamersMod.Tests;

public class OracleTests
{
    // A level with no boss, no random sleep, no rift and (unless asked) no random visit.
    static void Boot(bool visits = false)
    {
        Host.Boot(level: false);
        Plugin.CoinChance.Value = 0f;
        Plugin.DreamRandomChance.Value = 0f;
        Plugin.RiftEnabled.Value = false;
        Plugin.OracleEnabled.Value = visits;
        GameHost.NextLevel();
        Host.Run(0.5f);
    }

    static bool Until(Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds; t += EngineLoop.FrameStep) { if (done()) return true; EngineLoop.Frame(); }
        return done();
    }

    static GameObject Card(int rank) => TarotCards.Instance.SpawnCard(GameHost.Local.transform.position + new Vector3(0f, 1f, 1.5f), rank);

    static void Visit(int rank)
    {
        Assert.True(OutOfBodyController.Instance.StartOracle(rank));
        Assert.True(Until(() => OutOfBodyController.OracleActive, 2f));
    }

    static GameObject Obj(string name) => Host.Find(name);
    static string Subtitle => string.Join("|", EngineLoop.AllObjects.Select(g => g.GetComponent<TMPro.TextMeshPro>()).Where(t => t != null).Select(t => t.text));

    // Looks at the offered card and presses Interact.
    static void Pick(string card)
    {
        Assert.True(Until(() => Obj(card) != null && Subtitle.Contains("Look at a card"), 60f));
        GameHost.Look(Obj(card).transform.position);
        EngineLoop.Frame();
        GameHost.Look(Obj(card).transform.position);
        GameHost.TapInput(InputKey.Interact);
        EngineLoop.Frame();
    }

    static bool Home() => !OutOfBodyController.Active && !OutOfBodyController.Busy;

    [Fact]
    public void Probe()
    {
        Boot();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Host.Run(10f);
        var a = sw.ElapsedMilliseconds; sw.Restart();
        Visit(2);
        Host.Run(2f);
        EngineLoop.FrameStep = 0.1f;
        try { Host.Run(10f); } finally { EngineLoop.FrameStep = 1f / 60f; }
        var b = sw.ElapsedMilliseconds;
        throw new Exception($"level {a} ms, scene {b} ms, objects {EngineLoop.AllObjects.Count()}");
    }

    [Fact]
    public void RandomVisitTakesThePlayerToTheOracleAndBack()
    {
        Boot(visits: true);
        Plugin.OracleMinutes.Value = 1f;
        var spot = GameHost.Local.transform.position;
        float start = Time.time;
        Assert.True(Until(() => Host.Sent(189).Length > 0, 400f));
        Assert.True(Time.time - start >= 29f);
        Assert.NotNull(Obj("SelteRel_Orakel"));
        Assert.True(Until(() => GameHost.Local.transform.position.y > 250f, 1f));
        Assert.True(Until(() => Host.Sent(189).Length == 2, 90f));
        Assert.Empty((object[])Host.Sent(189)[1].Content);
        Assert.True(Until(() => Obj("SelteRel_Orakel") == null && Vector3.Distance(GameHost.Local.transform.position, spot) < 0.5f, 2f));
    }

    [Fact]
    public void UsingATarotCardStartsTheVisitWithItsRankAndTheMasterDestroysIt()
    {
        Boot();
        var card = Card(3);
        Host.Run(1f);
        GameHost.Grab(card);
        Host.Run(0.2f);
        GameHost.TapInput(InputKey.Interact);
        Assert.True(Until(() => OutOfBodyController.OracleActive, 2f));
        Assert.True(card == null);
        Assert.Equal(3, OracleGifts.VisitRank);
        Assert.Equal(new object[] { 1f, 0f, -2f }, (object[])Host.Sent(189)[0].Content);
        Pick("Angebot_Preis");
        Assert.True(Until(() => Obj("Angebot_Gratis") == null, 2f));
    }
}
