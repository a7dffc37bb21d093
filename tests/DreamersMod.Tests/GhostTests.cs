/*
 * Exercises the ghost features: a dead local player flying with its own HUD and camera,
 * telekinesis on small valuables with the master moving objects for dead clients, lamp flicker,
 * ghosts seeing and hearing each other, the master's periodic enemy report and the client's
 * correction, grab collider repair and soul crystal damage. The helpers kill the local player,
 * feed keys and mouse deltas, or inject Photon events as another actor, then run time forward and
 * read what was sent through Host.Sent. Ghost events carry the on flag first, x, y and z in
 * elements 1 to 3, and the yaw in element 4.
 */
using System.Linq;
using Photon.Pun;
using SelteRel;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DreamersMod.Tests;

public class GhostTests
{
    /// <summary>
    /// LINQ Last throws when nothing with this code was sent, so callers need at least one event.
    /// </summary>
    static object[] Last(byte code) => (object[])Host.Sent(code).Last().Content;
    static Vector3 GhostAt() { var c = Last(Poltergeist.EventGhost); return new Vector3((float)c[1], (float)c[2], (float)c[3]); }
    /// <summary>
    /// Half a second after the kill the ghost is expected to be flying.
    /// </summary>
    static void Die() { GameHost.Kill(GameHost.Local); Host.Run(0.5f); }
    /// <summary>
    /// The extra 0.2 s after release lets the movement settle before the caller reads the position.
    /// </summary>
    static void Hold(InputKey k, float s) { GameHost.SetInput(k, true); Host.Run(s); GameHost.SetInput(k, false); Host.Run(0.2f); }
    static void Mouse(float dx, float dy) { InputHost.MouseDelta(new Vector2(dx, dy)); Host.Run(1f); }

    [Fact]
    public void DeadHostFliesAsPoltergeist()
    {
        Host.Boot();
        Die();
        var hud = Host.Find("SelteRel_GeistHUD");
        Assert.True(hud.activeSelf);
        Assert.Equal("HUD Canvas", hud.transform.parent.name);
        Assert.Equal(Aim.State.Hidden, Aim.instance.currentState);
        Assert.NotNull(Host.Find("SelteRel_Look_Ghost"));
        var sent = Host.Sent(Poltergeist.EventGhost);
        // The first ghost event announces the ghost reliably to others only; the position updates
        // after it are unreliable.
        Assert.True(sent[0].Reliable && !sent[1].Reliable && sent[0].Receivers == Photon.Realtime.ReceiverGroup.Others);
        // The ghost starts at the death spot 1, 2.5, -4 with both trailing angles zero.
        Assert.Equal(new object[] { true, 1f, 2.5f, -4f, 0f, 0f }, (object[])sent[0].Content);
        // For the ghost the living players' voices are muted.
        Assert.True(GameHost.Player(2).voiceChat.overrides.On("VolumeMute"));

        // The first 2 s forward bring z to between 2.8 and 3.4; the second push ends at 4.56 to
        // two decimals, and the main camera sits exactly on the spectate camera.
        Hold(InputKey.Forward, 2f);
        Assert.InRange(GhostAt().z, 2.8f, 3.4f);
        Hold(InputKey.Forward, 2f);
        Assert.Equal(4.56f, GhostAt().z, 2);
        Assert.InRange(Camera.main.transform.position.z, 4.3f, 4.6f);
        Assert.Equal(SpectateCamera.instance.transform.position, Camera.main.transform.position);
    }

    // Dies, puts a ring on the floor below the ghost, looks down and holds Grab.
    static GameObject GrabRingBelow()
    {
        var ring = EngineLoop.AllObjects.First(g => g.name == "Ring(Clone)");
        Die();
        // Rigidbody and transform both get the new position so they agree; the ring lies on the
        // floor just below the ghost's start.
        ring.GetComponent<Rigidbody>().position = ring.transform.position = new Vector3(1f, 0.05f, -3.8f);
        // A large downward mouse delta pitches the view down onto the ring.
        Mouse(0f, -1000f);
        GameHost.SetInput(InputKey.Grab, true);
        Host.Run(0.3f);
        return ring;
    }

    [Fact]
    public void GhostLiftsASmallValuableWithTelekinesis()
    {
        Host.Boot();
        var ring = GrabRingBelow();
        // Dragging the mouse up raises the ring above 1.5 m; as the host is master it moves the
        // ring itself and sends no grab event, and the Fuellung scale ends between 0.8 and 0.9.
        Mouse(0f, 570f);
        Assert.True(ring.transform.position.y > 1.5f, "ring at " + ring.transform.position);
        Assert.InRange(Host.Find("Fuellung").transform.localScale.x, 0.8f, 0.9f);
        Assert.Empty(Host.Sent(Poltergeist.EventGhostGrab));
    }

    [Fact]
    public void ClientGhostSendsItsPullToTheMaster()
    {
        Host.Boot();
        // With actor 2 as master, the pull goes only to the master, unreliably, with the ring's
        // view ID first, and the ring stays on the floor locally.
        PhotonHost.MasterActor = 2;
        var ring = GrabRingBelow();
        var ev = Host.Sent(Poltergeist.EventGhostGrab).Last();
        Assert.Equal(Photon.Realtime.ReceiverGroup.MasterClient, ev.Receivers);
        Assert.False(ev.Reliable);
        Assert.Equal(ring.GetComponent<PhotonView>().ViewID, ((object[])ev.Content)[0]);
        Assert.True(ring.transform.position.y < 0.1f);
    }

    static void Pull(int actor, GameObject o, Vector3 to)
    {
        // Fifteen pulls 0.08 s apart, 1.2 s in total, with the target in elements 4 to 6.
        for (int i = 0; i < 15; i++)
        {
            PhotonHost.Inject(actor, Poltergeist.EventGhostGrab, new object[] { o.GetComponent<PhotonView>().ViewID, 0f, 0f, 0f, to.x, to.y, to.z });
            Host.Run(0.08f);
        }
    }

    [Fact]
    public void HostPullsForDeadClientsOnlyAndOnlyWhatAGhostMayMove()
    {
        Host.Boot(players: 3);
        GameHost.Kill(GameHost.Player(2));
        var ring = EngineLoop.AllObjects.First(g => g.name == "Ring(Clone)");
        var vase = EngineLoop.AllObjects.First(g => g.name == "Vase(Clone)");
        var door = EngineLoop.AllObjects.First(g => g.GetComponent<PhysGrabHinge>() != null).GetComponent<PhysGrabHinge>();
        Vector3 ringAt = ring.transform.position, vaseAt = vase.transform.position;

        // Actor 3 is alive, so its pull is ignored; dead actor 2 lifts the ring more than 1 m but
        // cannot lift the vase.
        Pull(3, ring, ringAt + Vector3.up * 2f);
        Assert.True(ring.transform.position.y < ringAt.y + 0.1f);
        Pull(2, ring, ringAt + Vector3.up * 2f);
        Assert.True(ring.transform.position.y > ringAt.y + 1f);
        Pull(2, vase, vaseAt + Vector3.up * 2f);
        Assert.True(vase.transform.position.y < vaseAt.y + 0.1f);

        // Even pulled toward its own position, a closed hinge door must open past 45°.
        door.CloseImpulse(false, false);
        Host.Run(1f);
        Assert.True(door.closed);
        Pull(2, door.gameObject, door.transform.position);
        Assert.False(door.closed);
        Assert.True(door.angle > 45f);
    }

    /// <summary>
    /// Lights under the module named "Module - " plus the room.
    /// </summary>
    static Light[] Lamps(string room) => EngineLoop.AllObjects.First(g => g.name == "Module - " + room).GetComponentsInChildren<Light>();

    [Fact]
    public void GhostMakesTheRoomsLampsFlicker()
    {
        Host.Boot();
        Plugin.GhostFlickerSeconds.Value = 1f;
        Die();
        // Pressing F sends a single flicker to all with the ghost's position, and the local lamp
        // flicker sound plays twice.
        InputHost.Tap(Key.F);
        Host.Run(0.1f);
        var ev = Host.Sent(Poltergeist.EventFlicker).Single();
        Assert.Equal(Photon.Realtime.ReceiverGroup.All, ev.Receivers);
        Assert.Equal(new object[] { 1f, 2.5f, -4f }, (object[])ev.Content);
        Assert.Equal(2, LightManager.instance.lampFlickerSound.Plays);
        var seen = new System.Collections.Generic.HashSet<float>();
        // Over 40 frames the Start lamps take only two rounded values, 0.06 and 1.38, while Hall
        // stays at 1.2; half a second later Start is back at 1.2.
        for (int i = 0; i < 40; i++) { EngineLoop.Frame(); foreach (var l in Lamps("Start")) seen.Add(l.intensity); }
        Assert.Equal(new[] { 0.06f, 1.38f }, seen.Select(v => (float)System.Math.Round(v, 2)).OrderBy(v => v));
        Assert.All(Lamps("Hall"), l => Assert.Equal(1.2f, l.intensity));
        Host.Run(0.5f);
        Assert.All(Lamps("Start"), l => Assert.Equal(1.2f, l.intensity));
    }

    [Fact]
    public void FlickerCostsHalfTheGhostPowerAndComesFromOthersToo()
    {
        Host.Boot();
        // While alive F sends nothing, yet a flicker injected by actor 2 at x 10 still reaches the
        // Hall lamps and leaves Start alone.
        InputHost.Tap(Key.F);
        Host.Run(0.2f);
        Assert.Empty(Host.Sent(Poltergeist.EventFlicker));
        PhotonHost.Inject(2, Poltergeist.EventFlicker, new object[] { 10f, 1.5f, 0f });
        Host.Run(0.5f);
        Assert.Contains(Lamps("Hall"), l => System.Math.Abs(l.intensity - 1.2f) > 0.1f);
        Assert.All(Lamps("Start"), l => Assert.Equal(1.2f, l.intensity));

        Die();
        // Three taps send only two flickers, since each costs half, leaving the Fuellung scale
        // near zero.
        for (int i = 0; i < 3; i++) { InputHost.Tap(Key.F); Host.Run(0.1f); }
        Assert.Equal(2, Host.Sent(Poltergeist.EventFlicker).Length);
        Assert.InRange(Host.Find("Fuellung").transform.localScale.x, 0f, 0.05f);
    }

    static void Report(int actor, bool on, Vector3 at, float s)
    {
        // One report every 0.1 s with yaw 90; the on flag decides whether the shade should exist.
        for (float t = 0f; t < s; t += 0.1f) { PhotonHost.Inject(actor, Poltergeist.EventGhost, new object[] { on, at.x, at.y, at.z, 90f, 0f }); Host.Run(0.1f); }
    }

    [Fact]
    public void GhostsSeeOtherGhostsAndDoNotHearTheLiving()
    {
        Host.Boot(players: 3);
        var at = new Vector3(2f, 1.5f, 0f);
        GameHost.Kill(GameHost.Player(2));
        Report(2, true, at, 0.5f);
        // A living local player sees no shade of a dead actor.
        Assert.Null(Host.Find("SelteRel_Geist"));

        Die();
        Report(2, true, at, 0.5f);
        var shade = Host.Find("SelteRel_Geist");
        // Once dead, the shade stands at the reported spot facing 90°, the other ghost's voice
        // moves there and is unmuted, and the living actor 3 stays muted.
        Assert.True((shade.transform.position - at).magnitude < 0.1f, "shade at " + shade.transform.position);
        Assert.Equal(90f, shade.transform.eulerAngles.y, 1);
        Assert.True((GameHost.Player(2).voiceChat.transform.position - at).magnitude < 0.1f);
        Assert.False(GameHost.Player(2).voiceChat.overrides.On("VolumeMute"));
        Assert.True(GameHost.Player(3).voiceChat.overrides.On("VolumeMute"));

        // Two seconds without reports remove the shade; a new report brings it back and an off
        // report removes it at once.
        Host.Run(2f);
        Assert.Null(Host.Find("SelteRel_Geist"));
        Report(2, true, at, 0.3f);
        Assert.NotNull(Host.Find("SelteRel_Geist"));
        Report(2, false, at, 0.1f);
        Assert.Null(Host.Find("SelteRel_Geist"));
    }

    [Fact]
    public void PlayerReportingAsGhostNeitherStartsATumbleNorDiesButMayEndOne()
    {
        Host.Boot();
        var p2 = GameHost.Player(2);
        // While actor 2 reports as a ghost, ending a tumble still works, but starting one and
        // dying are refused.
        Report(2, true, new Vector3(2f, 1.5f, 0f), 0.3f);
        p2.tumble.isTumbling = true;
        p2.tumble.TumbleSet(false, false);
        Assert.False(p2.tumble.isTumbling);
        p2.tumble.TumbleRequest(true, false);
        Assert.False(p2.tumble.isTumbling);
        GameHost.Kill(p2);
        Assert.False(p2.isDisabled);
        // Two seconds after the last report the player may tumble again.
        Host.Run(2f);
        p2.tumble.TumbleRequest(true, false);
        Assert.True(p2.tumble.isTumbling);
    }

    [Fact]
    public void ListeningBossHearsTheLivingAsGhost()
    {
        Host.Boot();
        // A boss state injected from actor 1 plus a listening request keeps the living audible
        // after death.
        PhotonHost.Inject(1, BossState.EventBossState, new object[] { 1 });
        Host.Run(0.1f);
        BossState.Instance.RequestListening(true);   // the wheel's Listen entry
        Die();
        Assert.True(BossState.Instance.Listening);
        Assert.False(GameHost.Player(2).voiceChat.overrides.On("VolumeMute"));
    }

    static EnemyParent Enemy(int i) => EnemyDirector.instance.enemiesSpawned[i];
    static bool Shown(int i) => Enemy(i).Spawned && Enemy(i).EnableObject.activeSelf;

    [Fact]
    public void HostReportsItsEnemiesEveryTwoSeconds()
    {
        Host.Boot();
        Host.Run(2.1f);
        // After 2.1 s a report has gone to others: both enemies' view IDs and a parallel array of
        // shown flags.
        var ev = Host.Sent(EnemySync.Ev).Last();
        Assert.Equal(Photon.Realtime.ReceiverGroup.Others, ev.Receivers);
        var ids = new[] { Enemy(0).GetComponent<PhotonView>().ViewID, Enemy(1).GetComponent<PhotonView>().ViewID };
        Assert.Equal(new object[] { ids, new[] { true, true } }, (object[])ev.Content);
        int n = Host.Sent(EnemySync.Ev).Length;
        // Killing enemy 0 yields exactly one further report 2 s later, with its flag false.
        GameHost.KillEnemy(0);
        Host.Run(2f);
        Assert.Equal(n + 1, Host.Sent(EnemySync.Ev).Length);
        Assert.Equal(new[] { false, true }, Last(EnemySync.Ev)[1]);
    }

    [Fact]
    public void ClientFixesEnemiesAfterTwoDisagreeingReportsFromTheMaster()
    {
        Host.Boot();
        PhotonHost.MasterActor = 2;
        int a = Enemy(0).GetComponent<PhotonView>().ViewID, b = Enemy(1).GetComponent<PhotonView>().ViewID;
        // Locally enemy 1 is despawned while the master's report says enemy 0 off and enemy 1 on.
        Enemy(1).Despawn();
        void Say(int from, object content) { PhotonHost.Inject(from, EnemySync.Ev, content); Host.Run(0.1f); }
        var report = new object[] { new[] { a, b }, new[] { false, true } };
        // One report changes nothing; a report from actor 3, who is not master, one with
        // mismatched array lengths, and one matching the local state do not count, and the last
        // resets the tally, so only the two consecutive disagreeing reports at the end apply the
        // fix.
        Say(2, report);
        Assert.True(Shown(0) && !Shown(1));
        Say(3, report);
        Say(2, new object[] { new[] { a, b }, new[] { false } });
        Say(2, new object[] { new[] { a, b }, new[] { true, false } });
        Say(2, report);
        Assert.True(Shown(0) && !Shown(1));
        Say(2, report);
        Assert.False(Shown(0));
        Assert.True(Shown(1));
        Host.Run(2.1f);
        // The client sends no report after frame 10.
        Assert.DoesNotContain(Host.Sent(EnemySync.Ev), e => e.Frame > 10);
    }

    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = at;
        return g;
    }

    [Fact]
    public void GrabOnAStrayColliderMovesToAGrabColliderOrIsRefused()
    {
        Host.Boot();
        var ring = EngineLoop.AllObjects.First(g => g.name == "Ring(Clone)");
        var pgo = ring.GetComponent<PhysGrabObject>();
        // Kinematic so the ring stays at 1.5 m with the stray box 3 m above it.
        ring.GetComponent<Rigidbody>().isKinematic = true;
        ring.transform.position = new Vector3(1f, 1.5f, 0f);
        var stray = Child(ring, "Deko", new Vector3(0f, 3f, 0f));
        stray.AddComponent<BoxCollider>();
        // Grabbing the stray collider makes the local grabber hold the ring; once the ring's grab
        // collider component is gone, the same grab is refused.
        GameHost.Grab(stray);
        Assert.Contains(GameHost.Local.physGrabber, pgo.playerGrabbing);
        GameHost.Drop();

        Object.DestroyImmediate(ring.GetComponentInChildren<PhysGrabObjectCollider>());
        GameHost.Grab(stray);
        Assert.False(GameHost.Local.physGrabber.grabbed);
        Assert.Empty(pgo.playerGrabbing);
    }

    [Fact]
    public void CollidersListLosesEntriesWithoutGrabColliderOnTheNextTick()
    {
        Host.Boot();
        var pgo = EngineLoop.AllObjects.First(g => g.name == "Ring(Clone)").GetComponent<PhysGrabObject>();
        var bare = Child(pgo.gameObject, "Leer", Vector3.zero).transform;
        pgo.colliders.Add(bare);
        pgo.colliders.Add(null);
        // One frame removes both the bare child and the null entry, leaving only Body.
        EngineLoop.Frame();
        Assert.Equal(new[] { pgo.transform.Find("Body") }, pgo.colliders);
    }

    [Fact]
    public void ShatteredEnemyDealsNoDamageUntilShortlyAfterTheEffect()
    {
        Host.Boot();
        Plugin.SoulSeconds.Value = 1f;
        // Event 174 from actor 2 creates one soul crystal, which is then broken, with a soul time
        // of 1 s.
        PhotonHost.Inject(2, 174, new object[] { 2, 2, "", 1, new Vector3(1f, 0.5f, 0f) });
        Host.Run(0.2f);
        var crystal = Object.FindObjectsOfType<SoulCrystal>().Single();
        PhotonHost.Inject(2, SoulCrystals.EvBreak, new object[] { crystal.GetComponent<PhotonView>().ViewID });
        Host.Run(0.2f);
        var me = GameHost.Local.playerHealth;
        var hurt = Enemy(0).GetComponentInChildren<HurtCollider>();
        hurt.enemyDamage = 10;
        // Each round tries the enemy's hurt collider on the player, a direct hurt of 10 with enemy
        // index 1, and an enemy-on-enemy hurt; expected is the health lost, and zero also requires
        // EnemyHurt to return false.
        void Hits(int expected)
        {
            int before = me.health;
            hurt.PlayerHurt(GameHost.Local);
            me.Hurt(10, false, 1, false);
            Assert.Equal(expected == 0, !hurt.EnemyHurt(Enemy(1).Enemy));
            Assert.Equal(expected, before - me.health);
        }
        Hits(0);
        // At 4.5 s enemy damage is still blocked while a hurt with index -1 lands, 100 to 90; 0.5
        // s later both hits land, 20 in total.
        Host.Run(4.5f);
        Hits(0);
        me.Hurt(10, false, -1, false);
        Assert.Equal(90, me.health);
        Host.Run(0.5f);
        Hits(20);
    }

    [Fact]
    public void FlightControlsHeadViewAndRevive()
    {
        Host.Boot();
        Die();
        // A 600-unit mouse move turns the ghost to yaw 90; crouch lowers it to between 1 and 1.3
        // m, and forward then moves it along x to between 2.6 and 3.
        Mouse(600f, 0f);
        Hold(InputKey.Crouch, 0.4f);
        Hold(InputKey.Forward, 0.5f);
        var c = Last(Poltergeist.EventGhost);
        Assert.Equal(90f, (float)c[4], 1);
        Assert.InRange((float)c[2], 1f, 1.3f);
        Assert.InRange((float)c[1], 2.6f, 3f);

        // Interact switches to head view, sends a reliable off event and hides the HUD.
        GameHost.TapInput(InputKey.Interact);
        Host.Run(0.3f);
        Assert.Equal(SpectateCamera.State.Head, SpectateCamera.instance.currentState);
        var off = Host.Sent(Poltergeist.EventGhost).Last();
        Assert.True(off.Reliable);
        Assert.False((bool)((object[])off.Content)[0]);
        Assert.False(Host.Find("SelteRel_GeistHUD").activeSelf);

        // On the next level a new death starts the ghost from the same values as before.
        GameHost.NextLevel();
        Host.Run(0.5f);
        Die();
        Assert.Equal(new object[] { true, 1f, 2.5f, -4f, 0f, 0f }, Last(Poltergeist.EventGhost));
    }
}
