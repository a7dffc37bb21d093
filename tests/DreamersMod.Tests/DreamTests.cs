/*
 * Exercises the dream feature end to end: the raised copy of every module, falling asleep with
 * eyes closed and still, following the sleeper between copied rooms, waking, random sleep,
 * hallucination figures, the nightmare, and the damage rules while dreaming. Each test boots a
 * level through Boot, drives time with Host.Run, and reads results from the local avatar's height,
 * the bp_space custom property and the events returned by Host.Sent. Dreaming is judged only by
 * height, so every assertion about sleep is an assertion about position.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SelteRel;
using UnityEngine;
using Xunit;

namespace DreamersMod.Tests;

public class DreamTests
{
    /// <summary>
    /// Expression slot passed to GameHost.Face; the tests treat 100 as eyes closed and 0 as eyes
    /// open.
    /// </summary>
    const int Eyes = 5;
    static PlayerAvatar Me => GameHost.Local;
    /// <summary>
    /// The copied floors sit at 500 m, so any height above 400 means the avatar has been moved into
    /// the copies; the disturbance test checks that a sleeper who never left stays below 100.
    /// </summary>
    static bool Dreaming => Me.transform.position.y > 400f;
    /// <summary>
    /// While dreaming the tests expect a value starting with "D:", and an empty string after
    /// waking; moving one 80 m cell along x changes it from D:0:0 to D:0:10.
    /// </summary>
    static string Space => PhotonNetwork.LocalPlayer.CustomProperties["bp_space"] as string;
    static int Health(PlayerAvatar p) => p.playerHealth.health;
    static GameObject Figure => Host.Find("SelteRel_Halluzination");

    // Boots into a level whose dream world is built, falling-asleep count 1 s, nightmare off unless asked.
    static void Boot(bool mahr = false)
    {
        Host.Boot();
        // With a 1 s count, the 2 s run in Sleep is enough: the falling-asleep test is still awake
        // at 0.6 s and asleep by 2 s.
        Plugin.DreamFallSeconds.Value = 1f;
        Plugin.MahrEnabled.Value = mahr;
        Host.Run(2.5f);
    }

    static void Sleep()
    {
        // Asserting at the end makes every caller stop early if sleep never began.
        GameHost.Face(Eyes, 100f);
        Host.Run(2f);
        Assert.True(Dreaming);
    }

    static bool RunUntil(Func<bool> done, float seconds)
    {
        // Checks after every 0.1 s step and returns true at the first success; false comes only
        // after the whole span, so 60 s means up to 600 checks.
        for (float t = 0f; t < seconds; t += 0.1f) { Host.Run(0.1f); if (done()) return true; }
        return false;
    }

    /// <summary>
    /// Takes the last nightmare event whose first element is 0, skipping one-element events;
    /// elements 1, 2 and 4 are read as space, position and state. Returns null before any such
    /// event.
    /// </summary>
    static object[] LastPose() => Host.Sent(Nightmare.Ev).Select(e => (object[])e.Content).LastOrDefault(d => (int)d[0] == 0);

    [Fact]
    public void DreamWorldCopiesEveryModule500mUpWithCollision()
    {
        Boot();
        var world = Host.Find("SelteRel_Traumwelt");
        var modules = UnityEngine.Object.FindObjectsOfType<Module>();
        var rooms = world.GetComponentsInChildren<Transform>().Where(t => t.parent == world.transform).ToList();
        // The boot level holds four modules, so the copy must have exactly one direct child per
        // module.
        Assert.Equal(4, modules.Length);
        Assert.Equal(modules.Length, rooms.Count);
        for (int i = 0; i < rooms.Count; i++)
        {
            // Six cells a row, 80 m apart, the floor 500 m up; its copy is solid and hidden until dreamt.
            var cell = new Vector3((i % 6) * 80f, 501f, (i / 6) * 80f);
            // Casts 3 m down from 1 m above the copied floor with triggers ignored, so only a
            // solid collider counts; the hit must belong to this room's copy and lie within 0.1 m
            // of 500.
            Assert.True(Physics.Raycast(cell, Vector3.down, out RaycastHit hit, 3f, -1, QueryTriggerInteraction.Ignore));
            Assert.True(hit.collider.transform.IsChildOf(rooms[i]));
            Assert.InRange(hit.point.y, 499.9f, 500.1f);
            var copies = rooms[i].GetComponentsInChildren<Renderer>(true);
            Assert.NotEmpty(copies);
            Assert.All(copies, r => Assert.False(r.enabled));
        }
        // A new level must destroy the old copy and build a fresh one.
        GameHost.NextLevel();
        Host.Run(2.5f);
        // Uses == rather than Assert.Null because Unity's overloaded equality reports a destroyed
        // object as null while the C# reference itself still exists.
        Assert.True(world == null);
        Assert.NotNull(Host.Find("SelteRel_Traumwelt"));
    }

    [Fact]
    public void TheDreamFollowsThePlayerFromRoomToRoomAndEndsOutsideOrOnANewLevel()
    {
        Boot();
        Sleep();
        var rooms = Host.Find("SelteRel_Traumwelt").transform;
        Assert.Equal("D:0:0", Space);
        // x = 80 is the second cell; the value changes, and only that room's renderers turn on
        // while the first room's turn off.
        GameHost.Goto(Me, new Vector3(80f, 500.05f, 0f));
        Host.Run(0.1f);
        Assert.Equal("D:0:10", Space);
        Assert.All(rooms.GetChild(1).GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.All(rooms.GetChild(0).GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        // x = 40 lies between the first two cells, outside any copy; the sleeper is still up after
        // 0.9 s and woken within another second, leaving bp_space empty.
        GameHost.Goto(Me, new Vector3(40f, 500.05f, 0f));
        Host.Run(0.9f);
        Assert.True(Dreaming);
        Host.Run(1f);
        Assert.False(Dreaming);
        Assert.Equal("", Space);

        // Opening the eyes lets Sleep start a new count; a level change then ends the dream within
        // 0.1 s.
        GameHost.Face(Eyes, 0f);
        Host.Run(0.1f);
        Sleep();
        GameHost.NextLevel();
        Host.Run(0.1f);
        Assert.Equal("", Space);
        Assert.False(Dreaming);
    }

    [Fact]
    public void EyesClosedAndStillFallsAsleepAndTheSameWakes()
    {
        Boot();
        Vector3 bed = Me.transform.position;
        GameHost.Face(Eyes, 100f);
        Host.Run(0.6f);
        Assert.False(Dreaming);
        // Halfway through the count the avatar is still down, but the dreamer look object already
        // exists.
        Assert.NotNull(Host.Find("SelteRel_Look_Dreamer"));
        Host.Run(1.4f);
        Assert.True(Dreaming);
        Assert.StartsWith("D:", Space);
        // The last event with code 189 carries the bed position as three floats on falling asleep
        // and is empty on waking.
        Assert.Equal(new object[] { bed.x, bed.y, bed.z }, (object[])Host.Sent(189).Last().Content);

        // Waking uses the same gesture: open, close and stay still for 2 s; the avatar returns
        // exactly to the bed.
        GameHost.Face(Eyes, 0f);
        Host.Run(0.1f);
        GameHost.Face(Eyes, 100f);
        Host.Run(2f);
        Assert.False(Dreaming);
        Assert.Equal(bed, Me.transform.position);
        Assert.Equal("", Space);
        Assert.Empty((object[])Host.Sent(189).Last().Content);
    }

    [Theory]
    [InlineData("voice")]
    [InlineData("walk")]
    [InlineData("face")]
    [InlineData("turn")]
    [InlineData("grab")]
    public void AnyDisturbanceStopsFallingAsleep(string what)
    {
        Boot();
        GameHost.Face(Eyes, 100f);
        Host.Run(0.5f);
        if (what == "voice") GameHost.Voice(0.05f);
        if (what == "walk") GameHost.SetInput(InputKey.Forward, true);
        if (what == "face") GameHost.Face(1, 100f);
        if (what == "grab") GameHost.Grab(UnityEngine.Object.FindObjectsOfType<ValuableObject>().First().gameObject);
        // The turn case spins the view 12° per frame for 30 frames, a full 360°; every case
        // strikes 0.5 s into the count.
        for (int i = 0; i < 30 && what == "turn"; i++) { GameHost.Look(Me.transform.position + Quaternion.Euler(0f, i * 12f, 0f) * Vector3.forward * 5f); EngineLoop.Frame(); }
        Host.Run(2f);
        Assert.True(Me.transform.position.y < 100f);
    }

    [Fact]
    public void AfterADisturbanceTheEyesMustOpenBeforeCountingAgain()
    {
        Boot();
        GameHost.Face(Eyes, 100f);
        // Speaking spoils the count, and staying quiet afterwards with closed eyes is not enough:
        // the eyes must open and close again.
        GameHost.Voice(0.05f);
        Host.Run(0.5f);
        GameHost.Voice(0f);
        Host.Run(2f);
        Assert.False(Dreaming);
        GameHost.Face(Eyes, 0f);
        Host.Run(0.1f);
        GameHost.Face(Eyes, 100f);
        Host.Run(2f);
        Assert.True(Dreaming);
    }

    [Fact]
    public void RandomSleepRollsEveryFiveSecondsOnlyWithEmptyHands()
    {
        Boot();
        Plugin.DreamRandomChance.Value = 0f;
        // With chance 0, 11 s covers two 5 s rolls without effect.
        Host.Run(11f);
        Assert.False(Dreaming);
        // Chance × tiredness² (tiredness starts at 0.1 or more): certain on a roll with empty hands.
        Plugin.DreamRandomChance.Value = 1000f;
        // Holding an item blocks the roll due at 5 s; after dropping, a roll within the next 6 s
        // must succeed.
        GameHost.Grab(UnityEngine.Object.FindObjectsOfType<ValuableObject>().First().gameObject);
        Host.Run(5.5f);
        Assert.False(Dreaming);
        GameHost.Drop();
        Assert.True(RunUntil(() => Dreaming, 6f));
    }

    [Fact]
    public void HallucinationShowsAtTheEdgeOfViewAndVanishesWhenLookedAt()
    {
        Boot();
        Sleep();
        Vector3 corner = Me.transform.position + new Vector3(-4.5f, 0f, -2.5f);
        GameHost.Goto(Me, corner);
        GameHost.Look(corner + new Vector3(8f, 1.5f, 8f));
        // Standing in a corner and looking across the room leaves open floor for the figure to
        // appear on, within 60 s.
        Assert.True(RunUntil(() => Figure != null && Figure.activeSelf, 60f));
        var cam = Camera.main.transform;
        Vector3 at = Figure.transform.position;
        Assert.InRange(at.y, 499.9f, 500.2f);
        // The point 1 m above the figure must be at least 35% of the field of view and at most 90°
        // away from where the camera faces.
        Assert.InRange(Vector3.Angle(cam.forward, at + Vector3.up - cam.position), Camera.main.fieldOfView * 0.35f, 90f);
        Assert.NotEmpty(Figure.GetComponentsInChildren<MeshRenderer>());
        // Looking straight at it removes it within 0.1 s.
        GameHost.Look(at + Vector3.up);
        Host.Run(0.1f);
        Assert.Null(Figure);
    }

    [Fact]
    public void NoHallucinationsWhenSwitchedOff()
    {
        Boot();
        Plugin.DreamHallucinations.Value = false;
        Sleep();
        // No figure may appear during 45 s of dreaming.
        Assert.False(RunUntil(() => Figure != null, 45f));
    }

    [Fact]
    public void NightmareWarnsAppearsCreepsWhileUnseenCatchesAndHurtsAfterWaking()
    {
        Boot(mahr: true);
        // With warning at 10 s and appearance at 20 s, nothing exists and nothing is sent at 9 s;
        // the first pose follows within 12 s more.
        Plugin.MahrWarnSeconds.Value = 10f;
        Plugin.MahrAppearSeconds.Value = 20f;
        // Health 5 makes the catch's damage visible: it must end at 1.
        Me.playerHealth.health = 5;
        Sleep();
        Host.Run(9f);
        Assert.Null(Host.Find("SelteRel_Nachtmahr"));
        Assert.Empty(Host.Sent(Nightmare.Ev));
        Assert.True(RunUntil(() => LastPose() != null, 12f));
        Assert.Equal(Space, LastPose()[1]);
        Assert.NotNull(Host.Find("SelteRel_Nachtmahr"));

        // Looked at, it freezes; unseen it comes on.
        Vector3 p = (Vector3)LastPose()[2];
        GameHost.Look(p + Vector3.up);
        Host.Run(0.3f);
        // State 1 while watched; the position at element 2 stays fixed for a full second.
        Assert.Equal(1, LastPose()[4]);
        p = (Vector3)LastPose()[2];
        Host.Run(1f);
        Assert.Equal(p, (Vector3)LastPose()[2]);
        // Looks at the point mirrored through the avatar, directly away from the figure, so it can
        // come on until state 3, which must be sent reliably.
        GameHost.Look(Me.transform.position * 2f - p + Vector3.up);
        Assert.True(RunUntil(() => (int)LastPose()[4] == 3, 20f));
        Assert.True(Host.Sent(Nightmare.Ev).Last(e => ((object[])e.Content).Length > 4 && (int)((object[])e.Content)[4] == 3).Reliable);
        Host.Run(3f);
        Assert.False(Dreaming);
        Assert.Equal(1, Health(Me));   // the damage never takes the last point
        Assert.False(Me.isDisabled);
        // Gone with the catch: no second one while waking.
        Assert.Single(Host.Sent(Nightmare.Ev), e => ((object[])e.Content).Length == 1);
        Assert.Single((object[])Host.Sent(Nightmare.Ev).Last().Content);
    }

    [Fact]
    public void AnotherSleepersNightmareInTheSameRoomIsShownInsteadOfOwn()
    {
        Boot(mahr: true);
        Plugin.MahrWarnSeconds.Value = 10f;
        Plugin.MahrAppearSeconds.Value = 20f;
        Sleep();
        // Hastens the own nightmare so it is due; while actor 2 keeps sending poses for the same
        // space, nothing of its own is sent and the figure sits at the injected position.
        Nightmare.Hasten(30f);
        Vector3 at = Me.transform.position + new Vector3(3f, 0f, 3f);
        for (int i = 0; i < 20; i++)
        {
            PhotonHost.Inject(2, Nightmare.Ev, new object[] { 0, Space, at, 0f, 2, "", 7 });
            Host.Run(0.1f);
        }
        Assert.Empty(Host.Sent(Nightmare.Ev));
        Assert.Equal(at, Host.Find("SelteRel_Nachtmahr").transform.position);
        // The other sleeper's one-element event ends that, and the own nightmare starts sending
        // poses.
        PhotonHost.Inject(2, Nightmare.Ev, new object[] { 1 });
        Host.Run(0.1f);
        Assert.NotNull(LastPose());
    }

    [Fact]
    public void NoDamageOrDeathWhileDreamingButOthersAreHurt()
    {
        Boot();
        Sleep();
        var other = GameHost.Player(2);
        // Hurt, Kill and a direct PlayerDeath all leave the dreamer untouched, while another
        // player takes the full 30.
        GameHost.Hurt(Me, 30);
        GameHost.Kill(Me);
        Me.PlayerDeath(-1);
        Assert.Equal(100, Health(Me));
        Assert.False(Me.isDisabled);
        GameHost.Hurt(other, 30);
        Assert.Equal(70, Health(other));
    }

    [Fact]
    public void OracleProtectionDropsOnlyOwnDamageInBodyAndNotHealing()
    {
        Boot();
        OracleGifts.ProtectedUntil = Time.unscaledTime + 1f;
        // For one second a hurt through GameHost is dropped, yet the direct Hurt call below still
        // takes 10, and another player still loses 30.
        GameHost.Hurt(Me, 30);
        Assert.Equal(100, Health(Me));
        Me.playerHealth.Hurt(10, false, -1, true);
        Assert.Equal(90, Health(Me));
        GameHost.Hurt(GameHost.Player(2), 30);
        Assert.Equal(70, Health(GameHost.Player(2)));
        // After 1.1 s the protection has run out, so 30 damage takes 90 to 60.
        Host.Run(1.1f);
        GameHost.Hurt(Me, 30);
        Assert.Equal(60, Health(Me));
    }

    [Fact]
    public void APlayerInAVoiceSpaceCannotDie()
    {
        Boot();
        var other = GameHost.Player(2);
        // With bp_space set to R the kill is refused; with an empty value it goes through.
        other.photonView.Owner.SetCustomProperties(new Hashtable { { "bp_space", "R" } });
        GameHost.Kill(other);
        Assert.False(other.isDisabled);
        other.photonView.Owner.SetCustomProperties(new Hashtable { { "bp_space", "" } });
        GameHost.Kill(other);
        Assert.True(other.isDisabled);
    }
}
