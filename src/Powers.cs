/*
 * Two Harmony prefixes, which act only on the master client or in singleplayer, scale values by
 * the boss shop's pact level: the value a valuable loses when it breaks, and the radius of small
 * investigate noises near the pacted player. PactPowers lets the local boss use Fetch, Swap or
 * Curse on the pacted player. Swap and Curse send one reliable Photon event to that actor alone;
 * the receiver checks the event came from the boss and that it is the pacted player, then either
 * teleports itself or starts a curse timer. Update runs that timer each frame: it drives
 * post-processing, camera shake and a heartbeat, then kills the player. Cooldown and
 * once-per-level state live in fields keyed to unscaled time and the LevelGenerator instance ID.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// Gentle Hands: a valuable broken while the pacted player holds it loses less value; one the
/// pact last held loses more.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
internal static class GentleHandsPatch
{
    /// <summary>
    /// Because valueLost is passed by ref, Break uses the scaled value. Worked example at level 2:
    /// an object the pact last held loses 1.4 times the value, and one the pacted player holds
    /// loses 0.6 times. From level 4 on, the reduction is floored at 0.2.
    /// </summary>
    private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
    {
        var shop = BossShop.Instance;
        if (shop == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        int lvl = shop.PactLevel(Upgrade.Gentle);
        if (lvl <= 0) return;
        var pgo = __instance.GetComponent<PhysGrabObject>();
        if (pgo == null || __instance.GetComponent<ValuableObject>() == null) return;

        int pacted = BossState.Instance.PactedActor;
        // This check comes before the grabber loop. So once the object counts as last held by the
        // pact, the extra loss applies and the loop never runs.
        if (BossMoney.Instance != null && BossMoney.Instance.HostLastHeldByPact(pgo))
        {
            valueLost *= 1f + 0.2f * lvl;
            return;
        }
        if (pgo.playerGrabbing == null) return;
        // Only the first grab by the pacted actor decides the outcome. If the object is the boss's
        // own, the method returns with valueLost left as it was.
        foreach (var grab in pgo.playerGrabbing)
        {
            if (grab == null) continue;
            if (SoulPlayers.ActorOf(grab.playerAvatar) != pacted) continue;
            // the boss's own object is not softened
            if (BossMoney.Instance != null && BossMoney.Instance.HostIsBossObject(pgo))
            {
                return;
            }
            valueLost *= Mathf.Max(0.2f, 1f - 0.2f * lvl);
            return;
        }
    }
}

/// <summary>Quiet: small noises close to the pacted player draw enemies from a smaller radius.</summary>
[HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
internal static class QuietPactPatch
{
    private static void Prefix(Vector3 position, ref float radius)
    {
        var shop = BossShop.Instance;
        // Noises with a radius above 12 are left alone, so only small noises shrink.
        if (shop == null || radius > 12f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        int lvl = shop.PactLevel(Upgrade.Quiet);
        if (lvl <= 0) return;
        var pacted = SoulPlayers.AvatarOf(BossState.Instance.PactedActor);
        if (pacted == null) return;
        // within 1.6m of the pacted player, measured from chest height
        const float NEAR = 1.6f;
        var head = pacted.transform.position + Vector3.up * 0.8f;
        // The squared distance is compared with 2.56, which is 1.6 squared. The radius becomes 0.7
        // at level 1 and 0.49 at level 2.
        if ((position - head).sqrMagnitude < NEAR * NEAR)
        {
            radius *= Mathf.Pow(0.7f, lvl);
        }
    }
}

/// <summary>The pact's two powers as one mod event carrying the target actor.</summary>
internal class PactPowers : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Both powers share this event code. The first payload element says which message it is.
    /// </summary>
    public const byte EventPower = 179;
    private const byte MsgSwap = 0; // { msg, x, y, z, crouched }
    private const byte MsgCurse = 1; // { msg }
    private const float SwapCooldown = 120f;
    private const float CurseSeconds = 10f;

    /// <summary>
    /// This holds the unscaled time at which the next swap is allowed. At 0 the first swap is ready
    /// at once.
    /// </summary>
    private float swapReady;
    private int cursedLevel;
    /// <summary>
    /// This is set on the receiving side to the level where the curse began. TickCurse cancels the
    /// curse if the level changes.
    /// </summary>
    private int curseLevel;
    /// <summary>
    /// A negative value means no curse is running. Otherwise it counts the seconds since the curse
    /// started.
    /// </summary>
    private float curse = -1f;
    private float nextBeat;
    private AudioSource heart;

    internal static PactPowers Instance;

    private void Awake()
    {
        Instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    /// <summary>
    /// The remaining time is rounded up, so 30.2 seconds left shows as 31. It reads 0 once the
    /// cooldown has passed.
    /// </summary>
    internal int SwapWait => Mathf.Max(0, Mathf.CeilToInt(swapReady - Time.unscaledTime));

    /// <summary>
    /// Each new LevelGenerator instance has a new ID, so the curse becomes available again on the
    /// next level.
    /// </summary>
    internal bool CurseUsed => LevelGenerator.Instance != null
        && cursedLevel == LevelGenerator.Instance.GetInstanceID();

    private static bool Dead(PlayerAvatar p)
    {
        return p == null || Acc.Get<bool>(p, "isDisabled", false);
    }

    private void Update()
    {
        TickCurse();
    }

    internal void Use(Ability ability)
    {
        var state = BossState.Instance;
        if (!state.LocalIsBoss || !SemiFunc.RunIsLevel() || !BossShop.Instance.Has(ability)) return;
        var me = PlayerAvatar.instance;
        if (Dead(me)) return;
        var target = state.PactedActor >= 0 ? SoulPlayers.AvatarOf(state.PactedActor) : null;
        if (target == null) return;
        if (Dead(target) || Poltergeist.IsGhost(target) || Poltergeist.DebugActive) return;
        if (ability == Ability.Fetch)
        {
            OutOfBodyController.Instance.FetchPact(target);
        }
        else if (ability == Ability.Swap)
        {
            Swap(me, target);
        }
        else if (ability == Ability.Curse)
        {
            Curse();
        }
    }

    private void Swap(PlayerAvatar me, PlayerAvatar pact)
    {
        var state = BossState.Instance;
        if (Time.unscaledTime < swapReady) return;
        // A refused swap returns before swapReady is set, so it does not start the cooldown.
        if (OutOfBodyController.Active || OutOfBodyController.Busy || VoiceRooms.SpaceOf(pact).Length > 0)
        {
            return;
        }
        swapReady = Time.unscaledTime + SwapCooldown;
        var a = me.transform.position;
        var b = pact.transform.position;
        // Both crouch states are read before anyone moves. Each player then arrives in the other's
        // posture.
        bool aCrouched = Crouched(me);
        bool bCrouched = Crouched(pact);
        // The pacted player is sent the boss's old position, while the boss moves locally to the
        // pacted player's spot.
        Send(MsgSwap, state.PactedActor, new object[] { MsgSwap, a.x, a.y, a.z, aCrouched });
        Arrive(me, b, bCrouched);
        Plugin.Log.LogInfo("[SelteRel][MACHT] Plätze getauscht");
    }

    private static bool Crouched(PlayerAvatar p)
    {
        return Acc.Get<bool>(p, "isCrouching", false) || Acc.Get<bool>(p, "isCrawling", false);
    }

    /// <summary>The player lands crawling if the body whose place they take was low.</summary>
    private static void Arrive(PlayerAvatar me, Vector3 at, bool crouched)
    {
        // Crawl is set before the teleport, so the player arrives already low.
        if (crouched && PlayerController.instance != null)
        {
            PlayerController.instance.SetCrawl();
        }
        OutOfBodyController.Teleport(me, at);
        Sounds.Enter();
    }

    /// <summary>Once per level: the pacted player dies after the curse runs out.</summary>
    private void Curse()
    {
        var state = BossState.Instance;
        var level = LevelGenerator.Instance;
        if (level == null) return;
        // This guard keeps the curse to one use per level, checked on the boss's side.
        if (cursedLevel == level.GetInstanceID()) return;
        cursedLevel = level.GetInstanceID();
        Send(MsgCurse, state.PactedActor, new object[] { MsgCurse });
        Plugin.Log.LogInfo("[SelteRel][MACHT] Todesfluch");
    }

    // -- sending -----------------------------------------------------------

    private static void Send(byte msg, int actor, object[] data)
    {
        if (!PhotonNetwork.InRoom) return;
        var options = new RaiseEventOptions();
        // Only the pacted actor receives the event.
        options.TargetActors = new[] { actor };
        PhotonNetwork.RaiseEvent(EventPower, data, options, SendOptions.SendReliable);
    }

    public void OnEvent(EventData e)
    {
        if (e.Code != EventPower) return;
        var data = e.CustomData as object[];
        if (data == null) return;
        var state = BossState.Instance;
        // Events are ignored unless they come from the current boss actor and the local player is
        // the pacted one.
        if (e.Sender != state.BossActor || !state.LocalIsPacted) return;
        var me = PlayerAvatar.instance;
        if (Dead(me) || !SemiFunc.RunIsLevel()) return;
        byte msg = (byte)data[0];
        if (msg == MsgSwap && Poltergeist.DebugActive) return;
        if (msg == MsgSwap)
        {
            if (OutOfBodyController.Active || OutOfBodyController.Busy) return;
            // The casts follow the payload layout { msg, x, y, z, crouched } built in Swap.
            Arrive(me, new Vector3((float)data[1], (float)data[2], (float)data[3]), (bool)data[4]);
            return;
        }
        // Any message other than a swap starts the curse. A nextBeat of 0 makes the first
        // heartbeat play on the next tick.
        curse = 0f;
        nextBeat = 0f;
        curseLevel = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
    }

    // curse timeline: dread rises to max by CurseSeconds with a quickening heartbeat, then the
    // pacted player is killed
    private void TickCurse()
    {
        if (curse < 0f) return;
        var me = PlayerAvatar.instance;
        var level = LevelGenerator.Instance;
        // Past 14 seconds the curse is cleared. Between 10 and 14 seconds the lethal hurt below
        // repeats each frame until the player is dead.
        if (Dead(me) || !BossState.Instance.LocalIsPacted || level == null ||
            level.GetInstanceID() != curseLevel || curse > CurseSeconds + 4f)
        {
            curse = -1f;
            return;
        }

        curse += Time.deltaTime;
        float intensity = Mathf.Clamp01(curse / CurseSeconds);
        nextBeat -= Time.deltaTime;
        // The beat interval goes from 1.1 seconds at the start to 0.35 seconds at 10 seconds.
        // Halfway through, at intensity 0.5, it is 0.725 seconds.
        float interval = Mathf.Lerp(1.1f, 0.35f, intensity);
        // This uses the time since the last beat. Right after a beat the pulse is about 1, and it
        // falls to 0 about a third of a second later.
        float pulse = Mathf.Clamp01(1f - (interval - nextBeat) * 3f);
        if (nextBeat <= 0f)
        {
            nextBeat = interval;
            // Beat volume rises from 0.35 to 1.0 as intensity grows.
            Beat(0.35f + 0.65f * intensity);
        }

        var pp = PostProcessing.Instance;
        if (pp != null)
        {
            // The vignette strength climbs from 0.35 to 0.65, plus up to 0.1 on each pulse.
            pp.VignetteOverride(new Color(0.15f, 0f, 0f), 0.35f + 0.3f * intensity + 0.1f * pulse,
                1f, 3f, 3f, 0.1f, gameObject, 999);
            pp.SaturationOverride(-80f * intensity, 3f, 3f, 0.1f, gameObject, 999);
            // The lens distortion swings with an amplitude of up to 35, and it swings faster as
            // intensity rises.
            pp.LensDistortionOverride(Mathf.Sin(curse * (3f + 6f * intensity)) * 35f * intensity,
                3f, 3f, 0.1f, gameObject);
        }
        if (GameDirector.instance != null)
        {
            GameDirector.instance.CameraShake.Shake(2.5f * intensity, 0.1f);
        }

        if (curse >= CurseSeconds)
        {
            var health = Acc.Get<PlayerHealth>(me, "playerHealth", null);
            if (health != null) health.Hurt(100000, false, -1, false);
        }
    }

    private void Beat(float volume)
    {
        // The heartbeat clip and its AudioSource are built once, on the first beat, and reused
        // after that.
        if (heart == null)
        {
            // a synthesized lub-dub, 0.4s at 22050 Hz
            var samples = new float[8820];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f;
                samples[i] = Thump(t) + 0.7f * Thump(t - 0.17f);
            }
            var clip = AudioClip.Create("SelteRel_Herz", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            heart = gameObject.AddComponent<AudioSource>();
            heart.spatialBlend = 0f;
            heart.clip = clip;
        }
        heart.volume = volume * 0.6f * Plugin.Vol;
        heart.Play();
    }

    private static float Thump(float t)
    {
        // This returns 0 for negative times, so the delayed second thump stays silent before its
        // start.
        if (t < 0f) return 0f;
        // The sine decays by exp(-28t). After 0.1 seconds it is down to about 6 percent.
        return Mathf.Sin(326.72565f * t) * Mathf.Exp(-t * 28f);
    }
}
