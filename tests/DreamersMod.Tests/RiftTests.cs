/*
 * Drives the mod's level rift, soul crystals, world rewind and tarot drops through a simulated
 * host and checks what each one does and sends. Each test boots a fresh game with Host.Boot,
 * changes Plugin config values, advances simulated time with Host.Run, and then reads the scene
 * and the Photon events captured by Host.Sent. The helpers share one pattern: move objects into
 * place with Put, step the clock, then decode the object[] payloads of the sent events. Index 0 of
 * a rift payload is the message kind (0 open, 1 close, 2 effect, 3 revive); index 1 is the rift
 * id.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SelteRel;
using UnityEngine;
using Xunit;

namespace DreamersMod.Tests;

public class RiftTests
{
    // The earliest a rift opens: 30 to 31 s into the level.
    static GameObject OpenRift(float open = 60f, bool boot = true)
    {
        // boot is false only when the caller has already booted and changed config that must
        // survive into the level.
        if (boot) Host.Boot();
        // Setting both the earliest and latest extra delay to 0 leaves only the base opening
        // window, so 31.1 s is just past it and the rift is already open on return.
        Plugin.RiftEarliest.Value = 0f; Plugin.RiftLatest.Value = 0f; Plugin.RiftSeconds.Value = open;
        Host.Run(31.1f);
        return Host.Find("SelteRel_Riss");
    }

    static void BootBoss()
    {
        // A single player with no level loaded, so the next level start decides the boss role for
        // the local player alone.
        Host.Boot(players: 1, level: false);
        // A coin chance of 1 makes the boss roll certain, which the assertion below depends on.
        Plugin.CoinChance.Value = 1f;
        GameHost.NextLevel();
        Assert.True(BossState.Instance.LocalIsBoss);
    }

    /// <summary>
    /// 0.2 m out from the sheet along its facing direction; objects placed here count as having
    /// reached the rift.
    /// </summary>
    static Vector3 Mouth(GameObject rift) => rift.transform.position + rift.transform.forward * 0.2f;

    /// <summary>
    /// Decodes every captured LevelRift event and keeps the payloads whose first element equals
    /// msg, in the order they were sent.
    /// </summary>
    static object[][] Rift(int msg) => Host.Sent(LevelRift.Ev).Select(e => (object[])e.Content).Where(d => (int)d[0] == msg).ToArray();

    static void Put(GameObject g, Vector3 p)
    {
        // The rigidbody can sit on a parent, as with enemies whose mesh is a child of the physics
        // body.
        var rb = g.GetComponentInParent<Rigidbody>();
        g.transform.position = p;
        // rb.position is synced to the new transform and velocity is zeroed, so the next physics
        // step neither snaps the object back nor carries it away from p.
        if (rb != null) { rb.position = rb.transform.position; rb.linearVelocity = Vector3.zero; }
    }

    /// <summary>
    /// Takes the first spawned enemy of that difficulty and throws if the level has none.
    /// </summary>
    static EnemyParent Enemy(EnemyParent.Difficulty d) => EnemyDirector.instance.enemiesSpawned.First(e => e.difficulty == d);

    // A crystal dropped from 0.6 m over the Library floor (1.5 m from the Medium enemy); breaks with BreakSpeed 1.
    static GameObject Crystal(SoulType t, float breakSpeed = 1f, Vector3? at = null)
    {
        Plugin.SoulBreakSpeed.Value = breakSpeed;
        // SpawnForShop is used here only to put a crystal of type t into the world at a set point.
        var go = SoulCrystals.Instance.SpawnForShop(at ?? new Vector3(11f, 0.6f, 11f), t);
        // 0.6 s is long enough for the fall to end and the crystal to break, so Effect() is valid
        // right after this returns.
        Host.Run(0.6f);
        return go;
    }

    /// <summary>
    /// Payload of the most recent crystal effect; index 0 holds the soul type.
    /// </summary>
    static object[] Effect() => (object[])Host.Sent(SoulCrystals.EvEffect).Last().Content;

    // ---- job 1: the level rift ----

    [Fact]
    public void RiftTearsOpenOnceALevelOnASurfaceAndClosesAfterItsTime()
    {
        Host.Boot();
        Plugin.RiftEarliest.Value = 0f; Plugin.RiftLatest.Value = 0f; Plugin.RiftSeconds.Value = 10f;
        // At 29.9 s the earliest opening time has not been reached, so no rift exists yet.
        Host.Run(29.9f);
        Assert.Null(Host.Find("SelteRel_Riss"));
        // 29.9 + 1.2 = 31.1 s, past the opening window.
        Host.Run(1.2f);
        var rift = Host.Find("SelteRel_Riss");
        Assert.NotNull(rift);
        var open = Host.Sent(LevelRift.Ev)[0];
        var d = (object[])open.Content;
        // The opener's event goes to the other clients only, so the host does not handle its own
        // rift twice.
        Assert.Equal(ReceiverGroup.Others, open.Receivers);
        Assert.Equal(rift.transform.position, (Vector3)d[2]);
        // Index 5 is the remaining open time: with RiftSeconds 10 and the rift opened moments ago
        // it reads just under 10.
        Assert.InRange((float)d[5], 9.9f, 10f);
        // The sheet lies on level geometry: behind it, within a few cm, is a solid collider.
        Assert.True(Physics.Raycast(rift.transform.position + rift.transform.forward * 0.3f, -rift.transform.forward, 0.4f, ~4, QueryTriggerInteraction.Ignore));
        // The cracks stand at the rift, not a second rift offset away.
        var verts = rift.GetComponentsInChildren<MeshFilter>().Where(m => m.transform.parent.name == "Risse")
            .SelectMany(m => m.sharedMesh.vertices.Select(v => m.transform.TransformPoint(v))).ToList();
        Assert.NotEmpty(verts);
        // Every crack vertex, in world space, lies within 1.6 m of the rift's own position.
        Assert.All(verts, v => Assert.InRange(Vector3.Distance(v, rift.transform.position), 0f, 1.6f));

        Host.Run(11f);
        // A second open message is sent while the rift is open; its remaining time of about 5 s
        // places it near halfway through the 10 s life.
        Assert.Equal(2, Rift(0).Length);
        Assert.InRange((float)Rift(0)[1][5], 4.5f, 5.1f);
        var close = Rift(1).Single();
        // The close message carries the same rift id as the open one.
        Assert.Equal(d[1], close[1]);
        // false at index 2 marks a close because time ran out; the later tests expect true when
        // the rift is used up.
        Assert.False((bool)close[2]);
        Host.Run(40f);
        Assert.Null(Host.Find("SelteRel_Riss"));
        // After 40 more seconds the rift has not reopened and has not sent a second close.
        Assert.Single(Rift(1));
    }

    [Fact]
    public void RiftStaysShutWhenDisabled()
    {
        Host.Boot();
        Plugin.RiftEnabled.Value = false;
        // Config is changed after booting, so OpenRift must not boot again and reset it.
        Assert.Null(OpenRift(60f, boot: false));
        Assert.Empty(Host.Sent(LevelRift.Ev));
    }

    // ---- job 2: what the rift does with what reaches it ----

    [Fact]
    public void RiftRaisesCardsSwallowsValuablesBanishesChasersAndRevivesFromAHead()
    {
        var rift = OpenRift();
        var id = Rift(0)[0][1];
        // The card spawns 3 m above the mouth and gets 0.1 s to settle before being moved in, so
        // it enters by Put rather than by its fall.
        var card = TarotCards.Instance.SpawnCard(Mouth(rift) + Vector3.up * 3f, 1);
        Host.Run(0.1f);
        Put(card, Mouth(rift));
        Host.Run(2f);
        // Unity's overloaded == reports a destroyed object as null, which is how every "== null"
        // check in these tests detects removal.
        Assert.True(card == null);
        var back = UnityEngine.Object.FindObjectsOfType<TarotCard>().Single();
        // A rank-1 card fed to the rift comes back as a new card one rank higher.
        Assert.Equal(2, back.rank);
        Assert.Equal("Tarot Card II", back.GetComponent<ItemAttributes>().itemName);
        // Index 2 of the tarot event holds the card's rank.
        Assert.Equal(2, (int)((object[])Host.Sent(TarotCards.Ev).Last().Content)[2]);

        // Only valuables below 50 m are taken.
        var val = UnityEngine.Object.FindObjectsOfType<ValuableObject>().First(v => v.transform.position.y < 50f);
        Put(val.gameObject, Mouth(rift));
        Host.Run(0.3f);
        Assert.True(val == null);
        Assert.Contains(Rift(2), f => f[1].Equals(id) && (int)f[2] == LevelRift.FxSwallow);

        // The local player stands 3 m to the side, outside the mouth, so only the enemy reaches
        // the rift.
        GameHost.Goto(GameHost.Local, Mouth(rift) + new Vector3(3f, 0f, 0f));
        var big = Enemy(EnemyParent.Difficulty.Big);
        // Offsets the body so the enemy's center transform, not its root, lands on the mouth.
        Put(big.Enemy.gameObject, Mouth(rift) - (big.Enemy.CenterTransform.position - big.Enemy.transform.position));
        // A targeting enemy counts as a chaser and is banished.
        big.Enemy.CurrentState = EnemyState.Targeting;
        Host.Run(0.3f);
        Assert.False(big.Spawned);
        // The despawn timer is set above 99000 s, far longer than the under-1000 s of a black-hole
        // swallow further down.
        Assert.True(big.DespawnedTimer > 99000f);
        Assert.Contains(Rift(2), f => (int)f[2] == LevelRift.FxBanish);
        // Banishing a big enemy does not close the rift.
        Assert.Empty(Rift(1));

        var p2 = GameHost.Player(2);
        // Player 2 must be dead so a death head exists to feed to the rift.
        GameHost.Kill(p2);
        Host.Run(0.1f);
        Put(p2.playerDeathHead.gameObject, Mouth(rift));
        Host.Run(0.3f);
        Assert.False(p2.isDisabled);
        var revive = Host.Sent(LevelRift.Ev).Single(e => (int)((object[])e.Content)[0] == 3);
        // The revive message is addressed only to actor 2, the dead player.
        Assert.Equal(new[] { 2 }, revive.TargetActors);
        // The revive uses up the rift, which closes with true at index 2.
        Assert.True((bool)Rift(1).Single()[2]);
    }

    [Fact]
    public void RiftLetsQuietEnemiesBeAndAMediumOneExhaustsIt()
    {
        var rift = OpenRift();
        GameHost.Goto(GameHost.Local, Mouth(rift) + new Vector3(3f, 0f, 0f));
        var med = Enemy(EnemyParent.Difficulty.Medium);
        // Frozen and roaming, the medium enemy is quiet and the rift leaves it alone for the 0.5 s
        // that follows.
        med.Enemy.Freeze(99f);
        med.Enemy.CurrentState = EnemyState.Roaming;
        Put(med.Enemy.gameObject, Mouth(rift) - (med.Enemy.CenterTransform.position - med.Enemy.transform.position));
        Host.Run(0.5f);
        Assert.True(med.Spawned);
        med.Enemy.Freeze(0f);
        Host.Run(0.3f);
        // Once the freeze is cleared the same enemy is taken, and that closes the rift with true.
        Assert.False(med.Spawned);
        Assert.True((bool)Rift(1).Single()[2]);
    }

    [Fact]
    public void RiftThrowsBackOrTunnelsAPlayerWhoJumpsIn()
    {
        var rift = OpenRift();
        var me = GameHost.Local;
        // The player stands 0.9 m below the mouth, so the body reaches it from below.
        GameHost.Goto(me, Mouth(rift) - Vector3.up * 0.9f);
        Host.Run(0.3f);
        var jump = Rift(2).Single(f => (int)f[2] == LevelRift.FxJump);
        Assert.Equal(Rift(0)[0][1], jump[1]);
        // Thrown back, tunnelled, or on the way to the oracle or a dream (the fade has begun): the roll decides.
        Assert.True(me.playerHealth.health < 100 && me.tumble.isTumbling || Host.Find("SelteRel_Quantentunnel") != null || OutOfBodyController.Busy);
    }

    [Fact]
    public void RiftSpitsShardsLootOrACrystalEvery20To30Seconds()
    {
        // A 90 s rift stays open through all 50 s checked here.
        var rift = OpenRift(90f);
        Assert.Empty(Rift(2));
        Host.Run(20f);
        var first = Rift(2).Where(f => (int)f[2] == LevelRift.FxShard || (int)f[2] == LevelRift.FxSpit).ToList();
        // Exactly one shard or spit in the first 20 s; 30 more seconds bring exactly one more,
        // consistent with a 20 to 30 s gap.
        Assert.Single(first);
        Host.Run(30f);
        Assert.Equal(2, Rift(2).Count(f => (int)f[2] == LevelRift.FxShard || (int)f[2] == LevelRift.FxSpit));
    }

    // ---- job 3: soul crystals ----

    [Fact]
    public void SoulCrystalsLieInDreamRoomsAndBreakOnAHardImpact()
    {
        BootBoss();
        Host.Run(5f);
        var setups = Host.Sent(SoulCrystals.EvSetup).Select(e => (object[])e.Content).ToList();
        // Three crystals are set up, and the first is always the Unknown type.
        Assert.Equal(3, setups.Count);
        Assert.Equal((int)SoulType.Unknown, (int)setups[0][1]);
        var crystals = UnityEngine.Object.FindObjectsOfType<SoulCrystal>();
        Assert.Equal(3, crystals.Length);
        var unknown = crystals.Single(c => c.type == SoulType.Unknown);
        Assert.Equal("??? Crystal", unknown.GetComponent<ItemAttributes>().itemName);
        // The Unknown crystal is kept out of the item manager's power-crystal list.
        Assert.DoesNotContain(unknown.GetComponent<PhysGrabObject>(), ItemManager.instance.powerCrystals);

        var boot = StatsManager.instance.itemDictionary["Item Orb Battery"].prefab.Prefab.GetComponent<ItemOrb>().soundOrbBoot;
        GameHost.Equip(unknown.GetComponent<ItemEquippable>(), 0);
        Host.Run(0.1f);
        // Equipping it plays the orb battery's boot sound exactly once.
        Assert.Equal(1, boot.Plays);

        GameHost.Unequip(0);
        Host.Run(1f);
        var rb = unknown.GetComponent<Rigidbody>();
        // A 3 m/s downward hit is below the break threshold, so the crystal survives and sends no
        // effect.
        rb.linearVelocity = Vector3.down * 3f;
        Host.Run(0.5f);
        Assert.False(unknown == null);
        Assert.Empty(Host.Sent(SoulCrystals.EvEffect));
        Put(unknown.gameObject, unknown.transform.position + Vector3.up * 0.5f);
        // Raised 0.5 m and thrown down at 6 m/s, the crystal hits hard enough to break.
        rb.linearVelocity = Vector3.down * 6f;
        Host.Run(0.5f);
        Assert.True(unknown == null);
        Assert.Equal((int)SoulType.Unknown, (int)Effect()[0]);
        Assert.NotNull(Host.Find("SelteRel_Soul_Unknown"));
    }

    [Fact]
    public void NoSoulCrystalsWhenPerLevelIsZero()
    {
        Host.Boot();
        Plugin.SoulPerLevel.Value = 0;
        GameHost.NextLevel();
        Host.Run(5f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<SoulCrystal>());
    }

    // ---- job 4: each crystal's effect ----

    [Fact]
    public void ChainAndShatterHoldTheEnemies()
    {
        Host.Boot();
        Plugin.SoulSeconds.Value = 4f;
        // The medium enemy sits 1.5 m from where Crystal drops by default, so it is inside the
        // effect range.
        var med = Enemy(EnemyParent.Difficulty.Medium);
        var home = med.Enemy.transform.position;
        Crystal(SoulType.Chain);
        Assert.Equal((int)SoulType.Chain, (int)Effect()[0]);
        // After the 0.6 s spent in Crystal, the freeze left from SoulSeconds 4 is between 3 and 4
        // s.
        Assert.InRange(med.Enemy.freezeTimer, 3f, 4f);
        // Letting the chain run out first keeps the shatter check from passing because of an old
        // freeze.
        Host.Run(4f);

        Crystal(SoulType.Shatter);
        // Shatter sends between 2 and 16 piece events.
        Assert.InRange(Host.Sent(SoulCrystals.EvPiece).Length, 2, 16);
        Host.Run(7f);
        // After 7 s the enemy is still within 0.5 m of its start, so the pieces hold it in place.
        Assert.True(Vector3.Distance(home, med.Enemy.transform.position) < 0.5f);
    }

    [Fact]
    public void BlackHoleSwallowsNearEnemiesAndUnknownDisarmsThem()
    {
        Host.Boot();
        var med = Enemy(EnemyParent.Difficulty.Medium);
        var far = Enemy(EnemyParent.Difficulty.Big);
        Crystal(SoulType.BlackHole);
        Host.Run(2f);
        // The medium enemy near the drop point is swallowed; the big one further away stays.
        Assert.False(med.Spawned);
        Assert.True(far.Spawned);
        // A timer below 1000 s means the swallowed enemy returns later, unlike a rift banish.
        Assert.True(med.DespawnedTimer < 1000f);

        var me = GameHost.Local;
        GameHost.Goto(me, far.Enemy.transform.position);
        Host.Run(0.2f);
        int hp = me.playerHealth.health;
        // Standing at the big enemy costs the player health, which sets the baseline for the
        // Unknown check.
        Assert.True(hp < 100);
        Crystal(SoulType.Unknown, at: far.Enemy.transform.position + new Vector3(1.5f, 0.6f, 0f));
        Host.Run(3f);
        // After the Unknown crystal breaks 1.5 m away, 3 s next to the enemy cost no more health.
        Assert.Equal(hp, me.playerHealth.health);
    }

    [Fact]
    public void TreasureSilenceEnergyAndSwitchReachLootAndPlayers()
    {
        Host.Boot();
        int before = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length;
        Crystal(SoulType.Treasure);
        // Treasure adds between 3 and 5 valuables.
        Assert.InRange(UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length - before, 3, 5);

        var me = GameHost.Local; var p2 = GameHost.Player(2);
        // Player 2 is moved near the drop point so the Silence effect reaches them.
        GameHost.Goto(p2, new Vector3(10f, 0f, 8f));
        Crystal(SoulType.Silence);
        Assert.True(p2.voiceChat.overrides.On("DisableEnemyInvestigate"));
        var lp = UnityEngine.Object.FindObjectOfType<AudioListener>().GetComponent<AudioLowPassFilter>();
        // Silence also muffles the local listener with a 320 Hz low-pass filter.
        Assert.Equal(320f, lp.cutoffFrequency);

        Crystal(SoulType.Energy, at: me.transform.position + new Vector3(0.5f, 0.6f, 0f));
        Assert.True(me.GetComponent<PlayerController>().overrides.On("Speed"));

        var mine = me.transform.position; var theirs = p2.transform.position;
        Crystal(SoulType.Switch, at: mine + new Vector3(0.5f, 0.6f, 0f));
        var e = Effect();
        // Indexes 8 and 9 name the two actors whose places are swapped: local player 1 and player
        // 2.
        Assert.Equal(new[] { 1, 2 }, new[] { (int)e[8], (int)e[9] });
        Host.Run(2f);
        // Two seconds later the local player stands within 1 m of where player 2 was.
        Assert.True(Vector3.Distance(theirs, me.transform.position) < 1f);
    }

    // ---- job 5: the world rewind ----

    [Fact]
    public void RewindCrystalPutsTheWorldBackTenSeconds()
    {
        Host.Boot();
        // Ten seconds of running gives the rewind a record at least ten seconds old.
        Host.Run(10f);
        var vals = UnityEngine.Object.FindObjectsOfType<ValuableObject>().Where(v => v.transform.position.y < 50f).ToList();
        var moved = vals[0]; var home = moved.transform.position;
        var gone = vals[1]; string goneName = gone.name;
        // Counted by name, since the valuable brought back may be a new object rather than the
        // destroyed one.
        int goneCount = vals.Count(v => v.name == goneName);
        Put(moved.gameObject, home + new Vector3(0.5f, 1f, 0.5f));
        gone.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        SemiFunc.StatSetRunCurrency(777);
        // Moving, destroying and the currency change must all come after the record the rewind
        // goes back to.
        Host.Run(0.5f);
        Crystal(SoulType.Rewind);
        Host.Run(2.5f);
        Assert.True(Vector3.Distance(home, moved.transform.position) < 0.3f);
        Assert.Equal(goneCount, UnityEngine.Object.FindObjectsOfType<ValuableObject>().Count(v => v.name == goneName));
        // Run currency is put back to its earlier value of 0.
        Assert.Equal(0, SemiFunc.StatGetRunCurrency());
        var ev = Host.Sent(WorldRewind.EvWorld).First();
        Assert.Equal(ReceiverGroup.Others, ev.Receivers);
    }

    [Fact]
    public void RewindWithoutATenSecondOldRecordLeavesTheWorld()
    {
        Host.Boot();
        SemiFunc.StatSetRunCurrency(777);
        Crystal(SoulType.Rewind);
        Host.Run(1f);
        // Without a ten-second-old record the rewind changes nothing and sends no world event.
        Assert.Equal(777, SemiFunc.StatGetRunCurrency());
        Assert.Empty(Host.Sent(WorldRewind.EvWorld));
    }

    // ---- job 6: tarot card drops ----

    [Fact]
    public void EnemyDropsACardSurelyAfterTwoLevelsWithoutOne()
    {
        Host.Boot();
        GameHost.NextLevel();
        // Two level changes with no card dropped make the next enemy kill drop one for certain.
        GameHost.NextLevel();
        var med = Enemy(EnemyParent.Difficulty.Medium);
        var at = med.Enemy.CenterTransform.position;
        GameHost.KillEnemy(EnemyDirector.instance.enemiesSpawned.IndexOf(med));
        Host.Run(0.05f);
        var card = UnityEngine.Object.FindObjectsOfType<TarotCard>().Single();
        Assert.Equal(2, card.rank);
        // The card appears 0.3 m above the enemy's center, within 0.3 m.
        Assert.True(Vector3.Distance(at + Vector3.up * 0.3f, card.transform.position) < 0.3f);
        var ev = Host.Sent(TarotCards.Ev).Single();
        Assert.Equal(ReceiverGroup.Others, ev.Receivers);
        var d = (object[])ev.Content;
        // Index 1 of the drop event holds the card's Photon view id, which other clients use to
        // refer to it.
        Assert.Equal(card.GetComponent<PhotonView>().ViewID, (int)d[1]);
        // destroyDisable keeps impacts from destroying the card.
        Assert.True(card.GetComponentInChildren<PhysGrabObjectImpactDetector>().destroyDisable);

        // Actor 2 sends a use message for the card as if a client had played it.
        PhotonHost.Inject(2, TarotCards.Ev, new object[] { TarotCards.MsgUse, (int)d[1] });
        Host.Run(0.1f);
        Assert.True(card == null);
        Assert.False(OutOfBodyController.Active);   // a client's card starts no visit here
    }

    [Fact]
    public void AtMostTwoCardsALevelAndNoneWhenDisabled()
    {
        Host.Boot();
        Plugin.TarotChance.Value = 1f;
        // Kills alternate between enemies 0 and 1, respawning each as needed, for 12 kills with a
        // drop chance of 1.
        for (int i = 0; i < 12; i++)
        {
            var ep = EnemyDirector.instance.enemiesSpawned[i % 2];
            if (!ep.Spawned) ep.Spawn();
            GameHost.KillEnemy(i % 2);
            Host.Run(0.05f);
        }
        // Even with a certain drop, no more than two cards appear in one level.
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<TarotCard>().Length);

        Plugin.TarotEnabled.Value = false;
        GameHost.NextLevel();
        // Three level changes would otherwise force a drop, so the empty result shows that
        // disabling wins.
        GameHost.NextLevel();
        GameHost.NextLevel();
        GameHost.KillEnemy(0);
        Host.Run(0.05f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<TarotCard>());
    }
}
