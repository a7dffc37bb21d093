/*
 * Drives the oracle feature end to end through the simulated host, stepping the engine loop frame
 * by frame and checking scene objects, subtitles, player position, custom properties and sent
 * events. Boot fixes the plugin settings so no other random event gets in the way. Until is the
 * waiting primitive every test relies on. Deliver skips the visit and hands one offer side
 * straight to OracleGifts, so prices and gifts can be checked on their own. FrameStep is a static
 * shared by all tests, so each test that changes it relies on Dispose to put it back once the test
 * ends.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SelteRel;
using TMPro;
using UnityEngine;
using Xunit;

namespace DreamersMod.Tests;

/// <summary>
/// xUnit creates a new instance for every test and calls Dispose after it, so each test starts at
/// the default frame step.
/// </summary>
public class OracleTests : IDisposable
{
    // The scene's many objects make 60 frames a second slow; 10 a second play it the same way.
    public void Dispose() => EngineLoop.FrameStep = 1f / 60f;

    // A level with no boss, no random sleep, no rift and (unless asked) no random visit.
    static void Boot(bool visits = false, int players = 2)
    {
        // The settings are written between Boot and NextLevel, so the level that NextLevel builds
        // already sees them.
        Host.Boot(players, level: false);
        Plugin.CoinChance.Value = 0f;
        Plugin.DreamRandomChance.Value = 0f;
        Plugin.RiftEnabled.Value = false;
        Plugin.OracleEnabled.Value = visits;
        GameHost.NextLevel();
        // The coarser step is set before the settle run, so the half second costs five frames
        // instead of thirty.
        EngineLoop.FrameStep = 0.1f;
        Host.Run(0.5f);
    }

    /// <summary>
    /// Checks the condition before each frame and counts time in frame steps, so with a step of 0.1
    /// a limit of 2 s allows at most 20 frames. The final call to done lets a condition that became
    /// true on the last frame still pass, and the method returns false, without throwing, when time
    /// runs out.
    /// </summary>
    static bool Until(Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds && !done(); t += EngineLoop.FrameStep) EngineLoop.Frame();
        return done();
    }

    /// <summary>
    /// The offset is in world axes rather than the player's facing: 1 m up and 1.5 m along world z
    /// from the local player.
    /// </summary>
    static GameObject Card(int rank) => TarotCards.Instance.SpawnCard(GameHost.Local.transform.position + new Vector3(0f, 1f, 1.5f), rank);

    static void Visit(int rank)
    {
        // Both steps must pass: StartOracle has to accept the rank, and OracleActive has to turn
        // true within 2 s of frames.
        Assert.True(OutOfBodyController.Instance.StartOracle(rank));
        Assert.True(Until(() => OutOfBodyController.OracleActive, 2f));
    }

    /// <summary>
    /// Scene is null whenever no object with this name exists, and Obj and Subtitle then give null
    /// and an empty string, so polling before the scene exists or after it is gone never throws.
    /// </summary>
    static Transform Scene => Host.Find("SelteRel_Orakel")?.transform;
    static GameObject Obj(string name) => Scene == null ? null : Scene.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;
    /// <summary>
    /// Only a TextMeshPro placed directly under the scene root counts, so the labels nested inside
    /// the cards are never taken for the subtitle.
    /// </summary>
    static string Subtitle => Scene?.GetComponentsInChildren<TextMeshPro>().FirstOrDefault(t => t.transform.parent == Scene)?.text ?? "";
    /// <summary>
    /// Needs the card to exist, because Obj returns null for a missing card and the call on it
    /// would then fail.
    /// </summary>
    static string Label(string card) => Obj(card).GetComponentInChildren<TextMeshPro>().text;
    static bool Home() => !OutOfBodyController.Active && !OutOfBodyController.Busy;

    // Waits for the choice, looks at the card and presses Interact.
    static void Pick(string card)
    {
        // The single frame after Look lets the subtitle switch to the looked-at card's text, which
        // the next assert uses to check that the aim landed on the intended card.
        Assert.True(Until(() => Subtitle.Contains("Look at a card"), 40f));
        GameHost.Look(Obj(card).transform.position);
        EngineLoop.Frame();
        Assert.Contains(card == "Angebot_Preis" ? "Price" : "free", Subtitle);
        GameHost.TapInput(InputKey.Interact);
        EngineLoop.Frame();
    }

    // Delivers the side of an offer as the runner does after a return.
    static void Deliver(OfferSide side, bool paid = true)
    {
        // With paid set, the given side becomes the paid side and the free side is empty. Without
        // it, the side becomes the free one and paid is null. The second argument of Accept
        // chooses which side is taken. The rank is fixed at 2.
        OracleGifts.Accept(new OracleOffer { rank = 2, free = paid ? new OfferSide() : side, paid = paid ? side : null }, paid);
        OracleGifts.Deliver();
    }

    static OfferSide Side(PriceKind price, int amount = 0, Curse curse = Curse.Heavy, params Gift[] gifts)
    {
        // The curse value only matters when the price is Curse; for any other price the Heavy
        // default has no effect in these tests.
        var s = new OfferSide { price = price, amount = amount, curse = curse };
        s.gifts.AddRange(gifts);
        return s;
    }

    /// <summary>
    /// The spot lies 0.9 m along the player's facing and 0.8 m up, where the first delivered gift
    /// is expected to appear.
    /// </summary>
    static Vector3 GiftSpot => GameHost.Local.transform.position + GameHost.Local.transform.forward * 0.9f + Vector3.up * 0.8f;
    /// <summary>
    /// Only objects with a PhysGrabObject count, and the first one within 0.3 m wins, so stacked
    /// gifts have to be probed at separate points.
    /// </summary>
    static GameObject Near(Vector3 p) => EngineLoop.AllObjects.FirstOrDefault(g => g.GetComponent<PhysGrabObject>() != null && Vector3.Distance(g.transform.position, p) < 0.3f);

    [Fact]
    public void RandomVisitTakesThePlayerToTheOracleAndBack()
    {
        Boot(visits: true);
        Plugin.OracleMinutes.Value = 1f;
        var spot = GameHost.Local.transform.position;
        float start = Time.time;
        // The coarse half-second step lets up to 400 simulated seconds pass in at most 800 frames.
        // It is set back to 0.1 as soon as the visit begins, so that the short waits that follow
        // stay precise.
        EngineLoop.FrameStep = 0.5f;
        Assert.True(Until(() => Host.Sent(189).Length > 0, 400f));
        EngineLoop.FrameStep = 0.1f;
        // With OracleMinutes at 1, the visit must not come at once: at least 30 s of game time has
        // to pass before the first event with code 189.
        Assert.True(Time.time - start >= 30f);
        Assert.NotNull(Scene);
        Assert.True(Until(() => GameHost.Local.transform.position.y > 250f, 1f));
        // A second event with code 189 marks the return, and its content must be an empty array.
        Assert.True(Until(() => Host.Sent(189).Length == 2, 90f));
        Assert.Empty((object[])Host.Sent(189)[1].Content);
        Assert.True(Until(() => Scene == null && Vector3.Distance(GameHost.Local.transform.position, spot) < 0.1f, 2f));
    }

    [Fact]
    public void SceneOpensCurtainsSpeaksHintsOffersCardsSnapsAndReturns()
    {
        Boot();
        Plugin.OracleVolume.Value = 0.5f;
        var spot = GameHost.Local.transform.position;
        Visit(1);
        // The visit puts the player exactly at this fixed point, checked within 0.1 m.
        Assert.True(Vector3.Distance(GameHost.Local.transform.position, new Vector3(-3000f, 300.1f, -3000f)) < 0.1f);
        foreach (var part in new[] { "Galaxie", "Mond", "Wasser", "Boden", "Spiegelbild", "Bauwerk" }) Assert.NotNull(Obj(part));
        // Curtains are recognised only by their local scale of 13 by 18 by 1. Two exist when the
        // scene opens and none once they have opened.
        Func<int> curtains = () => Scene.GetComponentsInChildren<Transform>().Count(t => t.localScale == new Vector3(13f, 18f, 1f));
        Assert.Equal(2, curtains());
        Assert.True(Until(() => Obj("Sternschnuppe") != null, 6f));
        Assert.True(Obj("Sternschnuppe").transform.position.y > 300f);   // shooting stars start in the sky
        Assert.True(Until(() => curtains() == 0, 5f));

        Assert.True(Until(() => Subtitle.Contains("creatures lurk within these walls"), 20f));
        var voice = EngineLoop.AllObjects.Where(g => g.name.StartsWith("SelteRel_Ton_SelteRel_Orakel")).Select(g => g.GetComponent<AudioSource>()).Last();
        Assert.True(voice.isPlaying);
        // With OracleVolume at 0.5, the voice plays at half of MahrVolume times Vol, compared to
        // three decimal places.
        Assert.Equal(0.5f * Plugin.MahrVolume.Value * Plugin.Vol, voice.volume, 3);
        Assert.True(Until(() => Obj("Angebot_Gratis") != null && Obj("Angebot_Preis") != null, 15f));
        foreach (var card in new[] { "Angebot_Gratis", "Angebot_Preis" })
            Assert.Contains(EngineLoop.AllObjects, g => g.name == "SelteRel_Ausstoss" && Vector3.Distance(g.transform.position, Obj(card).transform.position) < 0.5f);
        Assert.True(Until(() => Subtitle.Contains("I hold out two cards"), 1f));

        // No pick: after 15 s the free card is taken, the other fades.
        Assert.True(Until(() => Subtitle.Contains("Look at a card"), 15f));
        // Until must time out here: the paid card must still be present for 14 s after the prompt
        // appears, and only after that may the free card be taken.
        Assert.False(Until(() => Obj("Angebot_Preis") == null, 14f));
        Assert.True(Until(() => Subtitle.StartsWith("Modest."), 3f));
        // Waiting for this sound object by name stands in for waiting for the snap that sends the
        // player back.
        Assert.True(Until(() => Host.Find("SelteRel_Ton_SelteRel_Schnippen#0") != null, 20f));
        Assert.True(Until(Home, 3f));
        // The return event again carries empty content, since nothing was bought.
        Assert.Empty((object[])Host.Sent(189)[1].Content);
        Assert.True(Vector3.Distance(GameHost.Local.transform.position, spot) < 0.1f);
        Assert.Null(Host.Find("SelteRel_Orakel"));
    }

    [Fact]
    public void ChosenGiftIsDeliveredInFrontOfThePlayerAfterTheReturnBeforeACardStartsTheNextVisit()
    {
        Boot();
        // The card is spawned and allowed to settle before the visit, so it is already lying there
        // when the player comes back.
        var card = Card(1);
        Host.Run(1f);
        Visit(2);
        Pick("Angebot_Gratis");
        Assert.True(Until(Home, 60f));
        GameHost.Grab(card);
        EngineLoop.Frame();
        // The first Interact after the return must produce the pending gift at GiftSpot within 1.3
        // s. The card must survive it and the player must stay home, so only the second Interact,
        // a second later, starts a new visit.
        GameHost.TapInput(InputKey.Interact);
        // The spot is read right after the tap, so the asserts look where the player stood at that
        // moment.
        var spot = GiftSpot;
        Assert.Null(Near(spot));
        Assert.True(Until(() => Near(spot) != null, 1.3f));
        Assert.True(card != null && Home());
        Host.Run(1f);
        GameHost.TapInput(InputKey.Interact);
        Assert.True(Until(() => OutOfBodyController.OracleActive, 2f));
    }

    [Fact]
    public void PaidCardsPriceIsPaidAfterTheReturn()
    {
        Boot();
        int goal = RoundDirector.instance.haulGoal;
        Visit(1);
        Assert.True(Until(() => Obj("Angebot_Preis") != null, 30f));
        // The label is read before the pick, because the branch below uses its words to decide
        // which price effect to look for.
        string price = Label("Angebot_Preis");
        Pick("Angebot_Preis");
        // The card that is not chosen vanishes within a second, while the chosen one stays.
        Assert.True(Until(() => Obj("Angebot_Gratis") == null, 1f));   // the looked-at card is chosen
        Assert.NotNull(Obj("Angebot_Preis"));
        Assert.True(Until(() => Subtitle.Length > 8, 2f));
        Assert.DoesNotContain("Modest", Subtitle);
        Assert.True(Until(() => Host.Sent(189).Length == 2, 60f));
        // The price takes effect only a short time after the return event, so the 1.3 s run comes
        // before the checks.
        Host.Run(1.3f);
        // Each branch matches one price: lost health below 100, a higher haul goal, a mute
        // property on the local player, or one of the three curses.
        if (price.Contains("health")) Assert.True(GameHost.Local.playerHealth.health < 100);
        else if (price.Contains("goal")) Assert.True(RoundDirector.instance.haulGoal > goal);
        else if (price.Contains("voice")) Assert.True(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("BP_Mute"));
        else Assert.True(OracleGifts.Cursed(Curse.Heavy) || OracleGifts.Cursed(Curse.Tired) || OracleGifts.Cursed(Curse.Hunted));
    }

    [Fact]
    public void UsingATarotCardStartsTheVisitWithItsRankAndTheMasterDestroysIt()
    {
        Boot();
        var card = Card(3);
        // The second of settling before the grab, and the 0.2 s after it, let the card rest and
        // the grab take hold before Interact is tapped.
        Host.Run(1f);
        GameHost.Grab(card);
        Host.Run(0.2f);
        GameHost.TapInput(InputKey.Interact);
        Assert.True(Until(() => OutOfBodyController.OracleActive, 2f));
        // Unity's overloaded == is true for a destroyed object, so this asserts that the card is
        // gone.
        Assert.True(card == null);
        Assert.Equal(3, OracleGifts.VisitRank);
        // The first event with code 189 must carry exactly this three-value array.
        Assert.Equal(new object[] { 1f, 0f, -2f }, (object[])Host.Sent(189)[0].Content);
    }

    [Fact]
    public void NoRandomVisitWhileSwitchedOffOrHoldingSomething()
    {
        Boot();
        // The three ClearSight gifts are delivered through the free side, so no price is paid for
        // them.
        for (int i = 0; i < 3; i++) Deliver(Side(PriceKind.None, gifts: new Gift { kind = GiftKind.OracleUp, up = OracleUp.ClearSight }), paid: false);
        Plugin.OracleMinutes.Value = 1f;
        EngineLoop.FrameStep = 0.5f;
        // In the first phase OracleEnabled is still false from Boot, and 120 s of half-second
        // frames must pass without a visit.
        Host.Run(120f);
        Plugin.OracleEnabled.Value = true;
        EngineLoop.FrameStep = 0.1f;
        var card = Card(1);
        Host.Run(1f);
        GameHost.Grab(card);
        // In the second phase visits are on and the player holds the card for 120 s. Neither phase
        // may send any event with code 189.
        Host.Run(120f);
        Assert.True(PhysGrabber.instance.grabbed);
        Assert.Empty(Host.Sent(189));
    }

    [Fact]
    public void OfferSidesFollowTheVisitRank()
    {
        Boot();
        // Roll is random, so the rules are checked over 20 rolls for every rank.
        for (int i = 0; i < 20; i++)
        {
            OracleGifts.VisitRank = 0;
            var o = OracleGifts.Roll();
            // Rank 0 may give no offer at all. If it does give one, it has only a free side with a
            // single Item or Crystal gift.
            Assert.True(o == null || (o.paid == null && o.free.gifts.Count == 1 && o.free.gifts[0].kind is GiftKind.Item or GiftKind.Crystal));
            foreach (int rank in new[] { 1, 2, 3 })
            {
                OracleGifts.VisitRank = rank;
                o = OracleGifts.Roll();
                Assert.Equal(rank, o.rank);
                Assert.Single(o.free.gifts);
                // Ranks 1 to 3 always add a priced paid side, with two gifts at rank 3 and one
                // below it, next to a single free gift.
                Assert.Equal(rank == 3 ? 2 : 1, o.paid.gifts.Count);
                Assert.NotEqual(PriceKind.None, o.paid.price);
            }
        }
    }

    [Fact]
    public void EachGiftKindIsDeliveredAndAClientsGiftIsSpawnedByTheMaster()
    {
        Boot();
        var spot = GiftSpot;
        Deliver(Side(PriceKind.None, gifts: new[] {
            new Gift { kind = GiftKind.Item, item = "Item Gun Handgun" },
            new Gift { kind = GiftKind.Upgrade, item = "Item Upgrade Player Health" },
            new Gift { kind = GiftKind.Crystal, crystal = SoulType.Chain },
            new Gift { kind = GiftKind.OracleUp, up = OracleUp.DreamGuard } }), paid: false);
        // Gifts are stacked: each further gift appears 0.1 m further forward and 0.35 m higher
        // than the one before.
        Assert.Equal("Item Gun Handgun(Clone)", Near(spot).name);
        var fwd = GameHost.Local.transform.forward * 0.1f + Vector3.up * 0.35f;
        Assert.Equal("Item Upgrade Player Health(Clone)", Near(spot + fwd).name);
        Assert.NotNull(Near(spot + 2 * fwd).GetComponent<SoulCrystal>());
        // The DreamGuard gift changes no spawned object. It only raises the fourth entry of the
        // local BP_OU array to 1.
        Assert.Equal(new[] { 0, 0, 0, 1, 0 }, (int[])PhotonNetwork.LocalPlayer.CustomProperties["BP_OU"]);
        // The upgrade is recorded in itemsPurchased only after a delay, so it is absent at first
        // and counted once after 1.1 s.
        Assert.False(StatsManager.instance.itemsPurchased.ContainsKey("Item Upgrade Player Health"));
        Host.Run(1.1f);
        Assert.Equal(1, StatsManager.instance.itemsPurchased["Item Upgrade Player Health"]);
        for (int i = 0; i < 2; i++) Deliver(Side(PriceKind.None, gifts: new Gift { kind = GiftKind.OracleUp, up = OracleUp.DreamGuard }), paid: false);
        // Two more DreamGuard deliveries reach level 2, not 3. Level counts the delivered gift
        // levels rather than echoing the array set in the earlier check.
        Assert.Equal(2, OracleGifts.Level(OracleUp.DreamGuard));

        var at = new Vector3(2f, 1f, 3f);
        // A client's gift request is injected as if sent by actor 2, and the master spawns the
        // named item at the given position on the next frame.
        PhotonHost.Inject(2, 174, new object[] { 2, (int)GiftKind.Item, "Item Drone Feather", 0, at });
        EngineLoop.Frame();
        Assert.Equal("Item Drone Feather(Clone)", Near(at).name);
    }

    [Fact]
    public void HealthAndGoalPricesAreTakenAndAClientsGoalPriceReachesTheMaster()
    {
        Boot();
        var hp = GameHost.Local.playerHealth;
        Deliver(Side(PriceKind.Health, 35));
        // The player starts at 100, so a 35 health price leaves 65.
        Assert.Equal(65, hp.health);
        Deliver(Side(PriceKind.Health, 80));
        // A price larger than the remaining health never kills: 65 − 80 would be −15, but health
        // stops at 1.
        Assert.Equal(1, hp.health);

        var rd = RoundDirector.instance;
        int goal = rd.haulGoal;
        Deliver(Side(PriceKind.Goal, 10));
        // A goal price raises the goal by its percentage, rounded. For example, 1000 with 10
        // becomes 1000 + 100 = 1100.
        Assert.Equal(goal + Mathf.RoundToInt(goal * 0.1f), rd.haulGoal);
        var ep = rd.extractionPointList[0].GetComponent<ExtractionPoint>();
        GameHost.Goto(GameHost.Local, ep.transform.position);
        // Standing on the first extraction point activates it, so the client's price below must
        // also reach the running goal of that point.
        Assert.True(Until(() => rd.extractionPointActive, 1f));
        int running = ep.haulGoal;
        goal = rd.haulGoal;
        PhotonHost.Inject(2, 174, new object[] { 3, 20 });
        EngineLoop.Frame();
        // A client's price of 20 arrives as an injected event, and both the round goal and the
        // active point's goal grow by 20%, each rounded by itself.
        Assert.Equal(goal + Mathf.RoundToInt(goal * 0.2f), rd.haulGoal);
        Assert.Equal(running + Mathf.RoundToInt(running * 0.2f), ep.haulGoal);
    }

    [Fact]
    public void VoicePriceMutesThePlayerForTheOthers()
    {
        Boot();
        Deliver(Side(PriceKind.Voice, 120));
        // The mute property holds the end time, PhotonNetwork.Time plus the price in seconds.
        Assert.Equal(PhotonNetwork.Time + 120, (double)PhotonNetwork.LocalPlayer.CustomProperties["BP_Mute"], 3);
        var voice = GameHost.Player(2).voiceChat;
        Host.Run(0.5f);
        // The local player's own mute does not silence player 2's voice as heard here.
        Assert.False(voice.overrides.On("VolumeMute"));
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "BP_Mute", PhotonNetwork.Time + 2 } });
        Host.Run(0.5f);
        // When player 2 publishes a mute ending 2 s from now, that player's voice is muted locally
        // within half a second, and unmuted again once the time has passed.
        Assert.True(voice.overrides.On("VolumeMute"));
        Host.Run(2f);
        Assert.False(voice.overrides.On("VolumeMute"));
    }

    [Fact]
    public void CursesWorkUntilTheLevelEnds()
    {
        Boot();
        var pc = PlayerController.instance;
        Deliver(Side(PriceKind.Curse, curse: Curse.Heavy));
        Deliver(Side(PriceKind.Curse, curse: Curse.Tired));
        Deliver(Side(PriceKind.Curse, curse: Curse.Hunted));
        Host.Run(0.3f);
        // Each curse is checked by its effect: Heavy sets speed to 0.8, Tired holds energy at 0.55
        // of the start value, and Hunted sets MahrCurse to 1.
        Assert.Equal(0.8f, pc.overrides.Arg("Speed", 1f));
        Assert.Equal(pc.EnergyStart * 0.55f, pc.EnergyCurrent, 3);
        Assert.Equal(1, OracleGifts.MahrCurse);
        GameHost.NextLevel();
        pc = PlayerController.instance;
        // Energy is refilled by hand after the new level, so the check below shows that Tired no
        // longer pulls it down.
        pc.EnergyCurrent = pc.EnergyStart;
        Host.Run(0.5f);
        Assert.False(pc.overrides.On("Speed"));
        Assert.Equal(pc.EnergyStart, pc.EnergyCurrent);
        Assert.Equal(0, OracleGifts.MahrCurse);
    }

    [Fact]
    public void DreamGuardShieldsTheSleeperAfterTheReturn()
    {
        Boot();
        Deliver(Side(PriceKind.None, gifts: new Gift { kind = GiftKind.OracleUp, up = OracleUp.DreamGuard }), paid: false);
        Assert.Equal(1, OracleGifts.Level(OracleUp.DreamGuard));
        // A rank-0 visit is used only to get a return, which starts the DreamGuard shield.
        Visit(0);
        Assert.True(Until(Home, 60f));
        Host.Run(1.3f);
        GameHost.Hurt(GameHost.Local, 30);
        // Within the shield time 30 damage is ignored and enemies no longer investigate; 5 s later
        // the same hit lands and leaves 70.
        Assert.Equal(100, GameHost.Local.playerHealth.health);
        Assert.True(GameHost.Local.overrides.On("DisableEnemyInvestigate"));
        Host.Run(5f);
        GameHost.Hurt(GameHost.Local, 30);
        Assert.Equal(70, GameHost.Local.playerHealth.health);
    }

    [Fact]
    public void RiftSenseKeepsTheRiftOpenLongerAndShowsTheWay()
    {
        Boot();
        Plugin.RiftEnabled.Value = true;
        Plugin.RiftSeconds.Value = 60f;
        // With the earliest and latest times at zero, the rift can open at once instead of after a
        // random delay.
        Plugin.RiftEarliest.Value = Plugin.RiftLatest.Value = 0f;
        Deliver(Side(PriceKind.None, gifts: new Gift { kind = GiftKind.OracleUp, up = OracleUp.RiftSense }), paid: false);
        // A level published by puppet 2 adds to the local one, so the team holds two RiftSense
        // levels.
        PhotonNetwork.CurrentRoom.Players[2].SetCustomProperties(new Hashtable { { "BP_OU", new[] { 0, 1, 0, 0, 0 } } });
        Assert.True(Until(() => Host.Sent(175).Length > 0, 60f));
        // With those two levels, the sixth value of the rift event becomes 80 instead of the
        // configured 60.
        Assert.Equal(80f, (float)((object[])Host.Sent(175)[0].Content)[5], 1);
        Assert.NotNull(Host.Find("SelteRel_Irrlicht"));
        Assert.Equal(32f, Host.Find("SelteRel_Riss").GetComponentInChildren<AudioSource>().maxDistance);
    }

    [Fact]
    public void CardReaderRaisesTheTarotDropChance()
    {
        Boot(players: 4);
        Plugin.TarotChance.Value = 0.2f;
        // The master's roll comes next from the host's seeded random: one between 0.25 and 0.4.
        int seed = Enumerable.Range(0, 1000).First(i => new System.Random(i).NextDouble() is > 0.25 and < 0.4);
        // The same seed is set again before the second kill, so both kills face the same roll.
        // That roll beats the base chance of 0.2 but falls under the raised 0.4.
        UnityEngine.Random.InitState(seed);
        GameHost.KillEnemy(0);
        // No event with code 174 is sent while the drop chance is still the base one.
        Assert.Empty(Host.Sent(174));
        // Team-wide: the own level and each puppet's published one add up to 4, so 0.4.
        Deliver(Side(PriceKind.None, gifts: new Gift { kind = GiftKind.OracleUp, up = OracleUp.CardReader }), paid: false);
        // Puppets 2 to 4 each publish one CardReader level, which the local level joins.
        for (int a = 2; a <= 4; a++) PhotonNetwork.CurrentRoom.Players[a].SetCustomProperties(new Hashtable { { "BP_OU", new[] { 0, 0, 1, 0, 0 } } });
        UnityEngine.Random.InitState(seed);
        GameHost.KillEnemy(1);
        Assert.Single(Host.Sent(174));
    }

    [Fact]
    public void TarotCardIsOnlyUsedWhenHeldAndInputIsFree()
    {
        Boot();
        var card = Card(1);
        Host.Run(1f);
        // Interact while not holding the card must do nothing.
        GameHost.TapInput(InputKey.Interact);
        Host.Run(0.3f);
        GameHost.Grab(card);
        // Holding the card while input is disabled for a second must not start a visit either, and
        // the card must be kept.
        PlayerController.instance.InputDisableTimer = 1f;
        GameHost.TapInput(InputKey.Interact);
        Host.Run(0.3f);
        Assert.False(OutOfBodyController.Active || OutOfBodyController.Busy);
        Assert.True(card != null);
    }

    [Fact]
    public void OracleVoiceLinesOfOtherLengthsGetTheirOwnClips()
    {
        // Names "Orakel12" + seed 45 and "Orakel124" + seed 5 once made the same cache key.
        Assert.Equal(2.4f, Synth.OracleVoice(45, 1.2f).length, 2);
        // Each clip is 1.2 s longer than the seconds asked for: 1.2 gives 2.4 and 12.4 gives 13.6,
        // so lines of different lengths come out with different clip lengths.
        Assert.Equal(13.6f, Synth.OracleVoice(5, 12.4f).length, 2);
    }
}
