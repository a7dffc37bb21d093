/*
 * Exercises the shadow puzzles through the simulated host. Boot builds a level with shadows and,
 * if asked, boss pact upgrades bought in advance. Force keeps starting levels until a given puzzle
 * is drawn, Enter falls asleep beside a shadow and starts its puzzle, and Play acts out each
 * puzzle kind either right or wrong through looks, clicks, voice, faces and rigged random numbers.
 * Private state of ShadowObjects is read through reflection, and the shadow data objects are live,
 * so their status, progress and integrity can be polled while frames run. Rig replaces
 * UnityEngine.Random's generator, and Play always restores a fixed-seed one at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using SelteRel;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DreamersMod.Tests;

public class PuzzleTests
{
    /// <summary>
    /// The face index held at 100 to fall asleep and set back to 0 afterwards.
    /// </summary>
    const int Eyes = 5;
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Reads a field of the ShadowObjects singleton by name. If no field has that name, GetField
    /// gives null and the call throws.
    /// </summary>
    static T Get<T>(string f) => (T)typeof(ShadowObjects).GetField(f, Any).GetValue(ShadowObjects.Instance);
    static List<ShadowData> Data => Get<List<ShadowData>>("data");
    static ShadowView View(ShadowData d) => Get<Dictionary<int, ShadowView>>("views").GetValueOrDefault(d.id);
    /// <summary>
    /// The rows are the second entry of the event content. The tests read each row's first value as
    /// the shadow id.
    /// </summary>
    static object[] Rows(SentEvent e) => (object[])((object[])e.Content)[1];
    static int Goal => RoundDirector.instance.haulGoal;

    // A level whose shadows stand (dream world 2 s + settle 2 s), falling asleep takes 1 s; `boss` alone carries "dm".
    // The host as boss buys the `shop` upgrades first (puppet 2 his partner for the money); their level comes next.
    static void Boot(int players = 2, int boss = 0, params Upgrade[] shop)
    {
        Host.Boot(players, level: false);
        Plugin.DreamFallSeconds.Value = 1f;
        Plugin.MahrEnabled.Value = false;
        // Coins are switched on only when there is a boss.
        Plugin.CoinChance.Value = boss > 0 ? 1f : 0f;
        for (int a = 1; a <= players && boss > 0; a++)
            PhotonNetwork.CurrentRoom.Players[a].SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { Plugin.ModProp, a == boss ? 1 : null } });
        GameHost.NextLevel();
        if (shop.Length > 0)
        {
            // Puppet 2 is injected as the pact partner before the purchase. The level is then
            // restarted, so the bought upgrades act on the next one.
            PhotonHost.Inject(2, BossState.EventPact, new object[] { 2 });
            Host.Buy(1, 2, shop.Cast<object>().ToArray());
            GameHost.NextLevel();
        }
        Host.Run(4.5f);
    }

    // Plays levels until the placement draws the given puzzle for one of their shadows.
    static ShadowData Force(ShadowMethod m)
    {
        // Each attempt plays a fresh level, and the test fails after 50 levels without the puzzle.
        for (int n = 0; !Data.Any(d => d.method == (int)m); n++) { Assert.True(n < 50, "not drawn: " + m); GameHost.NextLevel(); Host.Run(4.5f); }
        return Data.First(d => d.method == (int)m);
    }

    // Falls asleep beside the shadow, wakes in its dream room and clicks it: the puzzle starts.
    static ShadowView Enter(ShadowData d, bool click = true)
    {
        // The target has the shadow's own height, so the step of 1.5 m from the shadow toward (kx,
        // kz) is horizontal.
        GameHost.Goto(GameHost.Local, d.pos + (new Vector3(d.kx, d.pos.y, d.kz) - d.pos).normalized * 1.5f);
        GameHost.Face(Eyes, 100f);
        // 1.8 s of holding the face covers the 1 s it takes to fall asleep, with room to spare.
        Host.Run(1.8f);
        GameHost.Face(Eyes, 0f);
        var v = View(d);
        GameHost.Look(v.DreamCenter);
        if (click) InputHost.Click("left");
        Host.Run(0.3f);
        return v;
    }

    // The real valuable a solve brought to the shadow's spot.
    static ValuableObject RealOf(ShadowData d) => UnityEngine.Object.FindObjectsOfType<ValuableObject>()
        .Single(x => new Vector2(x.transform.position.x - d.pos.x, x.transform.position.z - d.pos.z).magnitude < 0.01f);

    static Transform Part(ShadowData d, string name) =>
        Host.Find("SelteRel_SchattenTraum_" + d.id).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    // Stands 1.1 m in front of the row a..b, on the side of the shadow.
    static void Before(ShadowView v, Vector3 a, Vector3 b)
    {
        var mid = (a + b) / 2f;
        // The normal lies flat and at right angles to the row. For a = (0,0,0) and b = (2,0,0) it
        // is (0,0,−1). It is flipped toward the dream center, so with the center at z = 3 the
        // player stands at (1, ground, 1.1).
        var n = Vector3.Cross(Vector3.up, b - a).normalized;
        if (Vector3.Dot(v.DreamCenter - mid, n) < 0f) n = -n;
        GameHost.Goto(GameHost.Local, new Vector3(mid.x, PuzzleKit.Ground(v), mid.z) + n * 1.1f);
    }

    static void Click(Vector3 at, float after = 0.5f)
    {
        GameHost.Look(at);
        InputHost.Click("left");
        Host.Run(after);
    }

    // Every Random.Range(int, int) answers f(min, max): the host's dice and cards fall as the test says.
    sealed class Rigged(Func<int, int, int> f) : System.Random { public override int Next(int a, int b) => f(a, b); }
    /// <summary>
    /// Writes the static rng field. Null restores a generator with the fixed seed 1234.
    /// </summary>
    static void Rig(Func<int, int, int> f) => typeof(UnityEngine.Random).GetField("rng", Any).SetValue(null, f == null ? new System.Random(1234) : new Rigged(f));

    static void Tear(ShadowData d, int seal)
    {
        InputHost.HoldMouse("left");
        // Keeps aiming at the seal every frame for up to 1.4 s while holding the mouse, and stops
        // early once the shadow's status changes.
        for (float t = 0; t < 1.4f && d.status == 0; t += EngineLoop.FrameStep) { GameHost.Look(Part(d, "Siegel" + seal).position); EngineLoop.Frame(); }
        InputHost.ReleaseMouse("left");
        Host.Run(0.3f);
    }

    // Aims at a moving wisp within reach and clicks it when no other wisp crosses the aim, else steps toward it,
    // until the host changes the shadow.
    static void CatchWisps(ShadowData d, Func<string, bool> which)
    {
        // Progress and integrity are packed into one number, so a change in either one ends the
        // loop. This works while progress stays under 1000.
        int before = d.progress + d.integrity * 1000;
        for (int i = 0; i < 200 && d.status == 0 && d.progress + d.integrity * 1000 == before; i++)
        {
            var cam = Camera.main.transform.position;
            var all = Part(d, "Dunkel").parent.Cast<Transform>().Where(t => t.gameObject.activeSelf && (t.name == "Dunkel" || t.name.StartsWith("Funke"))).ToList();
            var w = all.Where(t => which(t.name)).OrderBy(t => (t.position - cam).magnitude).First();
            // The cross product of the unit aim direction with the offset to another wisp gives
            // that wisp's distance from the aim line. Under 0.3 m it counts as in the way.
            bool crossed = all.Any(o => o != w && Vector3.Cross((w.position - cam).normalized, o.position - cam).magnitude < 0.3f);
            var p = GameHost.Local.transform.position;
            // A wisp 3.8 m or more away is out of reach, so the player moves 0.3 m toward it
            // across the floor and tries again.
            if ((w.position - cam).magnitude >= 3.8f)
            { GameHost.Goto(GameHost.Local, Vector3.MoveTowards(p, new Vector3(w.position.x, p.y, w.position.z), 0.3f)); Host.Run(0.1f); }
            else if (crossed) Host.Run(0.02f);
            else Click(w.position, 0.02f);
        }
    }

    // Plays the puzzle once right (a solve, or one step more) or once wrong (an error).
    static void Play(ShadowData d, bool right)
    {
        var v = View(d);
        switch ((ShadowMethod)d.method)
        {
            case ShadowMethod.Seals:
                // A wrong play tears the seal at index aux. A right play tears every other seal
                // whose bit in progress is still clear.
                if (!right) { Tear(d, d.aux); break; }
                for (int i = 0; i < SealsPuzzle.SlotsFor(d.depth) && d.status == 0; i++) if (i != d.aux && (d.progress >> i & 1) == 0) Tear(d, i);
                break;
            case ShadowMethod.Silence:
                var ring = Part(d, "Kreis").position;
                GameHost.Goto(GameHost.Local, ring + Vector3.up * 0.05f);
                Host.Run(1.5f);
                // The right play stays silent in the ring for another 21 s. The wrong play speaks
                // briefly and then steps 0.9 m out of the ring toward the center.
                if (right) Host.Run(21f);
                else { GameHost.Voice(0.3f); Host.Run(0.4f); GameHost.Voice(0f); GameHost.Goto(GameHost.Local, ring + (v.DreamCenter - ring).normalized * 0.9f); Host.Run(2.2f); }
                break;
            case ShadowMethod.Mirror:
                for (int r = 0; r < (right ? MirrorPuzzle.RoundsFor(d.depth) : 1); r++)
                {
                    // The wrong face aux % 4 + 1 is never aux for aux from 1 to 4: 4 gives 1 and 1
                    // gives 2.
                    int face = right ? d.aux : d.aux % 4 + 1;
                    GameHost.Look(Part(d, "Maske").position);
                    GameHost.Face(face, 100f);
                    Host.Run(1.3f);
                    GameHost.Face(face, 0f);
                    Host.Run(1f);
                }
                break;
            case ShadowMethod.Call:
                // The right call is a voice level of 0.15 held for 6 s; the wrong one stays
                // silent.
                GameHost.Voice(right ? 0.15f : 0f);
                Host.Run(6f);
                GameHost.Voice(0f);
                break;
            case ShadowMethod.Eyes:
                int real = ShadowRules.EyesReal(d.depth);
                // The right play clicks eyes 0 to real − 1. The wrong play clicks only eye real,
                // the first eye past them.
                for (int i = right ? 0 : real; i < (right ? real : real + 1); i++) Click(Part(d, "Auge" + i).position);
                break;
            case ShadowMethod.Candles:
                var seq = ShadowRules.CandleSequence(d.aux, d.depth);
                Before(v, Part(d, "Flamme0").position, Part(d, "Flamme4").position);
                // The wrong play clicks only the candle after the first one in the sequence,
                // wrapping around after 4.
                foreach (int c in right ? seq : new[] { (seq[0] + 1) % 5 }) Click(Part(d, "Flamme" + c).position - Vector3.up * 0.05f, 0.4f);
                break;
            case ShadowMethod.Cups:
                var cups = Part(d, "CupsPuzzle").Cast<Transform>().Where(t => t.name.StartsWith("Cylinder")).ToList();
                for (int r = 0; r < (right ? ShadowRules.CupsRounds(d.depth) : 1); r++)
                {
                    Host.Run(0.1f);
                    var slots = cups.Select(c => c.position).ToList();
                    Before(v, slots[0], slots[2]);
                    GameHost.Look((slots[0] + slots[2]) / 2f);
                    // The 5.2 s spent watching the cups come before the click; the wrong play
                    // clicks the cup after the final one, wrapping around after 2.
                    Host.Run(5.2f);
                    int final = ShadowRules.CupsFinal(d.aux, d.depth);
                    Click(slots[right ? final : (final + 1) % 3], 1.6f);
                }
                break;
            case ShadowMethod.HiLo:
                for (int r = 0; r < (right ? ShadowRules.HiLoStreak(d.depth) : 1); r++)
                {
                    bool up = right || d.aux == 13;
                    // For a right play, up is true and the rig gives the top value b − 1 before
                    // Higher is pressed. For a wrong play with aux not 13, Lower is pressed with
                    // the top value. With aux 13, Higher is pressed with the bottom value a.
                    Rig((a, b) => up == right ? b - 1 : a);
                    Click(Part(d, up ? "Hoeher" : "Tiefer").position, 1.2f);
                }
                break;
            case ShadowMethod.Dice:
                int n = 0;
                // The right play makes every roll the minimum and throws once. The wrong play
                // cycles through the range, a, a + 1 and so on, for the full number of throws.
                Rig((a, b) => right ? a : a + n++ % (b - a));
                for (int r = 0; r < (right ? 1 : ShadowRules.DiceThrows(d.depth)); r++) Click(Part(d, "Wuerfel0").position, 2.3f);
                break;
            case ShadowMethod.Wisps:
                if (!right) { CatchWisps(d, t => t == "Dunkel"); break; }
                while (d.status == 0 && d.integrity > 0) CatchWisps(d, t => t.StartsWith("Funke"));
                break;
        }
        // Setting the rig back here keeps a rigged random from leaking into the frames that follow
        // or into the next test.
        Rig(null);
        Host.Run(0.2f);
    }

    [Theory]
    [InlineData("Seals")]
    [InlineData("Silence")]
    [InlineData("Mirror")]
    [InlineData("Call")]
    [InlineData("Eyes")]
    [InlineData("Candles")]
    [InlineData("Cups")]
    [InlineData("HiLo")]
    [InlineData("Dice")]
    [InlineData("Wisps")]
    public void EachPuzzleErrsOnceAndThenSolves(string method)
    {
        var m = Enum.Parse<ShadowMethod>(method);
        Boot();
        var d = Force(m);
        Enter(d);
        Assert.True(d.started);
        if (m == ShadowMethod.Seals)   // the dark back lies behind the rune, seen from the middle
        {
            var seal = Part(d, "Siegel0");
            var c = View(d).DreamCenter;
            Assert.True((seal.Find("Hinten").position - c).magnitude > (seal.Find("Vorne").position - c).magnitude);
        }
        if (m != ShadowMethod.Call)
        {
            Play(d, false);
            // One wrong play leaves the puzzle open with integrity 2. The Call puzzle skips this
            // step.
            Assert.Equal((0, 2), (d.status, d.integrity));
        }
        int goal = Goal, max = RoundDirector.instance.haulGoalMax;
        Play(d, true);
        Host.Run(1f);
        Assert.Equal(1, d.status);
        // The last broadcast must hold this shadow's row with its tenth value set to 1.
        Assert.Contains(Rows(Host.Sent(ShadowObjects.Ev).Last()), r => (int)((object[])r)[0] == d.id && (int)((object[])r)[9] == 1);
        Assert.Equal(d.value, RealOf(d).dollarValueCurrent);
        Assert.True(RealOf(d).GetComponentInChildren<Collider>().bounds.max.y > 0f);   // on the floor, not through it
        // A solve leaves haulGoal as it was and lowers haulGoalMax by the shadow's value.
        Assert.Equal((goal, max - d.value), (Goal, RoundDirector.instance.haulGoalMax));
        Assert.Null(Host.Find("SelteRel_Schatten_" + d.id));
    }

    [Fact]
    public void ShadowsArePlacedBroadcastAndStartOnATouch()
    {
        Boot();
        var rd = RoundDirector.instance;
        Assert.Equal(2, Data.Count);
        Assert.Equal(2, Data.Select(d => d.Key).Distinct().Count());
        Assert.Equal(2, Data.Select(d => d.method).Distinct().Count());
        // Expected goal: 40% of the maximum rounded to hundreds, then each shadow's value scaled
        // by the ratio of goal to maximum, clamped to 0.2..1. With a maximum of 10000 the start is
        // 4000, and a 1000 shadow adds 1000 × 0.4 = 400.
        int goal = Mathf.RoundToInt(rd.haulGoalMax * 0.4f / 100f) * 100;
        foreach (var d in Data)
        {
            var vol = UnityEngine.Object.FindObjectsOfType<ValuableVolume>().Single(x => x.transform.position == d.pos);
            Assert.NotEqual(ValuableVolume.Type.Tiny, vol.VolumeType);
            Assert.NotEqual(Module.Type.Exit, vol.GetComponentInParent<Module>().type);
            goal += Mathf.RoundToInt(d.value * Mathf.Clamp(goal / (float)rd.haulGoalMax, 0.2f, 1f));
            var real = Host.Find("SelteRel_Schatten_" + d.id);
            Assert.Equal(d.pos, real.transform.position);
            var col = real.GetComponent<BoxCollider>();
            var body = Resources.Load<GameObject>(d.path).GetComponentInChildren<MeshRenderer>();
            // The collider takes the bounds of the valuable's first mesh renderer.
            Assert.Equal((body.bounds.center, body.bounds.size), (col.center, col.size));   // the valuable's own size, standing on its spot
            Assert.All(real.transform.Find("Koerper").GetComponentsInChildren<MeshRenderer>().Where(r => r.name != "SelteRel_Umriss"), r => Assert.Same(ShadowArt.Silhouette, r.sharedMaterial));
            var dream = Host.Find("SelteRel_SchattenTraum_" + d.id);
            Assert.Equal(d.pos + View(d).Room.offset, dream.transform.position);
            Assert.False(dream.activeSelf);
            Assert.Equal(body.sharedMaterial.color, dream.transform.Find("Koerper").GetComponentInChildren<MeshRenderer>(true).sharedMaterial.color);
        }
        Assert.Equal(goal, Goal);
        var sent = Host.Sent(ShadowObjects.Ev);
        Assert.Equal(Data.Select(d => d.id), Rows(sent.Last()).Select(r => (int)((object[])r)[0]));
        // The broadcast goes to Others only, and 5 s later exactly one more is sent.
        Assert.Equal(Photon.Realtime.ReceiverGroup.Others, sent.Last().Receivers);
        Host.Run(5f);
        Assert.Equal(sent.Length + 1, Host.Sent(ShadowObjects.Ev).Length);

        var first = Data[0];
        var v = Enter(first, click: false);
        Assert.True(Host.Find("SelteRel_SchattenTraum_" + first.id).activeSelf);
        Assert.False(first.started);
        // Without a click, only stepping 0.3 m beyond the horizontal radius from the dream center
        // starts the puzzle.
        GameHost.Goto(GameHost.Local, new Vector3(v.DreamCenter.x, v.DreamFloorY, v.DreamCenter.z) + Vector3.right * (v.HorizRadius + 0.3f));
        Host.Run(0.3f);
        Assert.True(first.started);
        // The start is broadcast as the fourteenth value of the shadow's row.
        Assert.True((bool)((object[])Rows(Host.Sent(ShadowObjects.Ev).Last())[0])[13]);
        Assert.True(Part(first, Enum.GetName((ShadowMethod)first.method) + "Puzzle").gameObject.activeSelf);
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(3, false)]
    [InlineData(4, true)]
    public void ThirdErrorShattersAndTheBossTakesTheTollUnlessBossOrPactErred(int actor, bool toll)
    {
        Boot(players: 4, boss: 2);
        var d = Force(ShadowMethod.Eyes);
        // Actor 2 is the boss and actor 3 is injected as pact partner. Only actor 4's errors take
        // the toll.
        PhotonHost.Inject(3, BossState.EventPact, new object[] { 3 });
        int real = ShadowRules.EyesReal(d.depth);
        PhotonHost.Inject(actor, ShadowObjects.Ev, new object[] { 1, d.id, ShadowObjects.ActStart, 0, 0 });
        // Each of the three picks hits a fake eye. It carries the current stamp, and a frame is
        // run between picks so every pick sees the stamp left by the one before.
        for (int i = 0; i < 3; i++) { PhotonHost.Inject(actor, ShadowObjects.Ev, new object[] { 1, d.id, ShadowObjects.ActPick, real + i, ShadowObjects.Stamp(d) }); EngineLoop.Frame(); }
        Host.Run(1.5f);
        Assert.Equal((2, 0), (d.status, d.integrity));
        Assert.Null(Host.Find("SelteRel_Schatten_" + d.id));
        var money = (object[])Host.Sent(BossMoney.EventMoney).Last(e => e.TargetActors[0] == 2).Content;
        // The toll paid to the boss is the shadow's value times ShadowTollFactor, and zero when
        // the boss or the pact partner made the errors.
        Assert.Equal(toll ? d.value * Plugin.ShadowTollFactor.Value : 0f, (float)money[1]);
    }

    [Fact]
    public void ActionsCountOnlyOnceStartedAndWithTheStampLastSeen()
    {
        Boot();
        var d = Force(ShadowMethod.Eyes);
        object[] Pick(int eye, int stamp) => new object[] { 1, d.id, ShadowObjects.ActPick, eye, stamp };
        PhotonHost.Inject(2, ShadowObjects.Ev, Pick(0, ShadowObjects.Stamp(d)));
        EngineLoop.Frame();
        // A pick sent before any start is ignored.
        Assert.Equal(0, d.progress);
        PhotonHost.Inject(2, ShadowObjects.Ev, new object[] { 1, d.id, ShadowObjects.ActStart, 0, 0 });
        EngineLoop.Frame();
        int stale = ShadowObjects.Stamp(d);
        PhotonHost.Inject(2, ShadowObjects.Ev, Pick(0, stale));
        EngineLoop.Frame();
        PhotonHost.Inject(2, ShadowObjects.Ev, Pick(1, stale));
        // The first pick counts and moves the stamp, so the pick of eye 1 with the old stamp is
        // dropped. Picking eye 0 again with the fresh stamp neither advances nor costs integrity.
        PhotonHost.Inject(2, ShadowObjects.Ev, Pick(0, ShadowObjects.Stamp(d)));
        EngineLoop.Frame();
        Assert.Equal((1, 3, true), (d.progress, d.integrity, d.started));
        // The eleventh value of the broadcast row follows progress.
        Assert.Equal(1, (int)((object[])Rows(Host.Sent(ShadowObjects.Ev).Last()).First(r => (int)((object[])r)[0] == d.id))[10]);
    }

    [Fact]
    public void ShadowPactUpgradesShapeTheLevelsShadows()
    {
        Boot(boss: 1, shop: new[] { Upgrade.MoreShadows, Upgrade.DeepPuzzles, Upgrade.DeepPuzzles, Upgrade.Brittle, Upgrade.Veiled, Upgrade.Veiled, Upgrade.Veiled, Upgrade.ShadowMark });
        Assert.Equal(3, Data.Count);
        // The listed upgrades make three shadows, each at depth 2 with integrity 2 out of 2.
        Assert.All(Data, d => Assert.Equal((2, 2, 2), (d.depth, d.integrity, d.maxIntegrity)));
        Assert.Equal(new[] { 1, 2, 1, 0, 0, 3, 1 }, (int[])((object[])Host.Sent(ShadowObjects.Ev).Last().Content)[2]);
        var real = Host.Find("SelteRel_Schatten_" + Data[0].id).transform;
        // Bubble emission is 0.25 of 14 per second and the fog emission is off.
        Assert.Equal(14f * 0.25f, real.Find("Blasen").GetComponent<ParticleSystem>().emission.rateOverTime.constantMax, 3);
        Assert.False(real.Find("Nebel").GetComponent<ParticleSystem>().emission.enabled);

        var d = Force(ShadowMethod.Eyes);
        Enter(d);
        // At depth 2 the eyes are numbered from 0 to real plus fake minus one, so the last index
        // must exist.
        Assert.NotNull(Part(d, "Auge" + (ShadowRules.EyesReal(2) + ShadowRules.EyesFake(2) - 1)));
        Play(d, true);
        Host.Run(1f);
        // The valuable from the solve counts as one of the host-as-boss's objects.
        Assert.True(BossMoney.Instance.HostIsBossObject(RealOf(d).GetComponent<PhysGrabObject>()));
    }

    [Fact]
    public void HeavySleepSlowsFallingAsleepAndAHungryMahrComesSooner()
    {
        Boot(boss: 1, shop: new[] { Upgrade.HeavySleep, Upgrade.HungryMahr });
        Plugin.MahrEnabled.Value = true;
        Plugin.MahrWarnSeconds.Value = 10f;
        Plugin.MahrAppearSeconds.Value = 35f;
        GameHost.Face(Eyes, 100f);
        Host.Run(2f);
        // With HeavySleep the player is not yet asleep after 2 s, though the fall takes 1 s
        // without it, and is asleep by 3.5 s.
        Assert.True(GameHost.Local.transform.position.y < 100f);
        Host.Run(1.5f);
        Assert.True(GameHost.Local.transform.position.y > 400f);
        GameHost.Face(Eyes, 0f);
        // With HungryMahr, no Nightmare event comes in the 18 s after the eyes open, and one
        // arrives within the next 3 s, well before the 35 s appear setting.
        Host.Run(18f);
        Assert.Empty(Host.Sent(Nightmare.Ev));
        Host.Run(3f);
        Assert.NotEmpty(Host.Sent(Nightmare.Ev));
    }
}
