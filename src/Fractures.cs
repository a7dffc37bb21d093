/*
 * QuantumTunnel plays a 1.6 second camera effect of light streaks, lens distortion and colour
 * grading, and moves the local avatar to a target point partway through. RoomFractures turns break
 * counts into room changes. Build creates a FractureRoom and replays existing breaks silently,
 * while OnBreaks adds newly reached breaks live and fires either the boss shock or the time stop.
 * FractureRoom holds six crack surfaces, galaxy windows, floating shards and a glow pulse, laid
 * out by System.Random instances seeded with fixed numbers and the boss actor. The static
 * FractureRoom.Current links the static helpers to the live room.
 */
using System;
using System.Collections.Generic;
using PhotonNetwork = Photon.Pun.PhotonNetwork;
using UnityEngine;

namespace SelteRel;

// Quanten-Tunnel: Lichtstreifen vor der Kamera, kurz darauf springt der
// eigene Avatar zum Zielpunkt.
internal class QuantumTunnel : MonoBehaviour
{
    /// <summary>
    /// The phase U runs from 0 to 1 over Seconds, and bell = sin(U·π) peaks at t = 0.8 s, so the
    /// jump at 0.75 s comes just before the strongest distortion.
    /// </summary>
    private const float Seconds = 1.6f;
    private const float JumpAt = 0.75f;
    private Vector3 spot;
    private float t;
    private bool jumped;
    private ParticleSystem streaks;

    public void Init(Vector3 to)
    {
        spot = to;
        var cam = Camera.main;
        if (cam != null)
        {
            var go = new GameObject("Lichtstreifen");
            go.transform.SetParent(cam.transform, false);
            // Particles spawn on a ring 14 units ahead and move at -34 along the camera's local z.
            // With a 0.45 s lifetime they cover about 15.3 units, so each streak rushes past the
            // viewer.
            go.transform.localPosition = new Vector3(0f, 0f, 14f);
            go.transform.localRotation = Quaternion.identity;
            streaks = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem starts playing, and Unity only accepts a duration
            // change while it is stopped.
            streaks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = streaks.main;
            main.duration = Seconds;
            main.loop = false;
            main.startLifetime = 0.45f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.6f, 0.4f, 1f), new Color(0.8f, 0.95f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1500;
            var em = streaks.emission;
            em.rateOverTime = 700f;
            var sh = streaks.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 2.2f;
            sh.radiusThickness = 0.6f;
            var vel = streaks.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(-34f);
            var rend = streaks.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.06f;
            rend.lengthScale = 2f;
            rend.sharedMaterial = Vfx.DotMat;
            rend.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            streaks.Play();
        }
        Synth.Play(Synth.TimeStop(), Vector3.zero, 0.5f, false, 1.8f, 10f);
        Synth.Play(Synth.RiftHum(), Vector3.zero, 0.5f, false, 2.5f, 10f);
    }

    private void Update()
    {
        t += Time.deltaTime;
        // Example: at t = 0.4, U = 0.25 and bell ≈ 0.71, which gives a lens distortion of about
        // -49.5 and a saturation of about -28.
        float U = Mathf.Clamp01(t / Seconds);
        float bell = Mathf.Sin(U * Mathf.PI);
        GameObject owner = gameObject;
        var post = PostProcessing.Instance;
        if (post != null)
            post.LensDistortionOverride(-70f * bell, 10f, 4f, 0.1f, owner);
        VanillaLook.Saturation(owner, -40f * bell, 500, 20f, 4f);
        VanillaLook.Bloom(owner, 10f * bell, 0.6f, 500, 6f, 2f);
        VanillaLook.Vignette(owner, new Color(0.15f, 0.05f, 0.35f),
            0.6f * bell, 0.7f, 500, 15f, 4f);
        VanillaLook.Filter(new Color(0.85f, 0.75f, 1.35f), 0.6f * bell);
        var pc = PlayerController.instance;
        if (pc != null) pc.OverrideSpeed(0.05f, 0.1f, -1f);
        // jumped makes the teleport happen once. While OutOfBodyController.Active is true the
        // teleport is skipped, but the sparks and flash still appear at the target.
        if (!jumped && t >= JumpAt)
        {
            jumped = true;
            var hero = PlayerAvatar.instance;
            if (hero != null && !OutOfBodyController.Active)
                OutOfBodyController.Teleport(hero, spot);
            Vfx.Sparks(spot + Vector3.up, FractureArt.GlowColor, 40, 4f);
            Vfx.LightFlash(spot + Vector3.up, FractureArt.GlowColor,
                8f, 5f, 0.8f);
        }
        if (U >= 1f)
        {
            // The streaks hang under the camera rather than under this object, so they need their
            // own Destroy. The 0.5 s delay outlasts the 0.45 s particle lifetime.
            if (streaks != null) Destroy(streaks.gameObject, 0.5f);
            Destroy(gameObject);
        }
    }
}

// Wände, Decke und Boden der Kammer werden galaktische Fenster, im Inneren
// schweben Splitter. Die Brüche sind deterministisch; das Licht pulsiert
// für alle gleich (kein Spiel-RNG).
internal static class RoomFractures
{
    /// <summary>
    /// Set to unscaled time plus 3.4 s when the third break arrives while a room exists, and left
    /// unchanged otherwise.
    /// </summary>
    public static float HoldUntil;

    public static float LightFactor(int i)
    {
        return FractureRoom.Current != null ? FractureRoom.Current.Light(i) : 1f;
    }

    public static void Build(Transform parent, Vector3 origin, float half,
        float height, float doorWidth, float doorHeight, int breaks,
        int bossActor)
    {
        var host = new GameObject("RaumRisse");
        host.transform.SetParent(parent, false);
        var room = host.AddComponent<FractureRoom>();
        room.Init(origin, half, height, doorWidth, doorHeight, bossActor);
        // Replays existing breaks without sound, capped at three. For example, breaks = 5 adds
        // breaks 0 to 2 and calls SetStage(3, false), which freezes the room at once.
        for (int i = 0; i < breaks && i < 3; i++)
            room.AddBreak(i, false);
        room.SetStage(Mathf.Min(3, breaks), false);
    }

    // Neue Brüche + Stufe übernehmen
    public static void OnBreaks(int before, int n, bool wasBoss)
    {
        if (n <= before) return;
        var room = FractureRoom.Current;
        if (room != null)
        {
            // Only breaks from before up to n are added. For example, before = 1 and n = 3 adds
            // breaks 1 and 2 live.
            for (int i = before; i < n && i < 3; i++)
                room.AddBreak(i, true);
            room.SetStage(Mathf.Min(3, n), true);
        }
        // The time stop fires only when the count crosses 3, and it fires even when no room
        // exists. The boss shock is used only when that crossing does not happen.
        if (n >= 3 && before < 3)
        {
            if (room != null)
                HoldUntil = Time.unscaledTime + 3.4f;
            TimeStop();
        }
        else if (wasBoss)
        {
            BossShock();
        }
    }

    // Boss-Fort: kurzer Schock, kein Stillstand
    private static void BossShock()
    {
        VanillaLook.Shake(3f, 0.35f);
        var tint = new Color(0.55f, 0.25f, 0.9f);
        Vfx.ScreenPulse(1.8f, (o, k) =>
        {
            // With k as the pulse fraction from 0 to 1, d = (1 − k)² fades fast: at k = 0.5 only a
            // quarter of the tint and desaturation remain.
            float d = 1f - k;
            d *= d;
            VanillaLook.Vignette(o, tint, 0.55f * d, 0.6f, 500, 12f, 6f);
            VanillaLook.Saturation(o, -55f * d, 500, 12f, 4f);
            VanillaLook.Filter(tint, 0.3f * d);
        });
    }

    // Dritter Bruch: Bildstillstand (~3 s)
    private static void TimeStop()
    {
        Plugin.Log.LogInfo("[SelteRel][RISS] Dritter Bruch: Zeitstillstand, " +
            "die Krone fällt");
        Synth.Play(Synth.TimeStop(), Vector3.zero, 0.75f, false, 1f, 16f);
        // The callback captures hit, so it persists across frames and the shake fires only once,
        // on the first frame past 0.9 s.
        bool hit = false;
        var cold = new Color(0.7f, 0.75f, 1.05f);
        Vfx.ScreenPulse(3.2f, (o, k) =>
        {
            // U turns the fraction back into seconds of the 3.2 s pulse. Until 0.9 s the screen
            // pinches inward with a distortion of -50·a², so a = 0.5 gives -12.5.
            float U = k * 3.2f;
            var post = PostProcessing.Instance;
            if (U < 0.9f)
            {
                float a = U / 0.9f;
                if (post != null)
                    post.LensDistortionOverride(-50f * a * a,
                        8f, 3f, 0.1f, o);
                VanillaLook.Saturation(o, -60f * a, 500, 20f, 3f);
                return;
            }
            if (!hit)
            {
                hit = true;
                VanillaLook.Shake(5f, 0.5f);
            }
            // bl holds at 1 until 2.2 s, then falls linearly to 0 at 3.2 s, so it is 0.5 at 2.7 s.
            float bl = U < 2.2f ? 1f : 1f - (U - 2.2f);
            // For 0.15 s after the ramp the distortion snaps to +30, rebounding from the inward
            // pinch.
            if (post != null && U < 0.9f + 0.15f)
                post.LensDistortionOverride(30f,
                    30f, 3f, 0.1f, o);
            VanillaLook.Saturation(o, -100f * bl, 500, 30f, 2f);
            VanillaLook.Contrast(o, 35f * bl, 500, 30f, 2f);
            VanillaLook.Vignette(o, Color.black, 0.45f * bl,
                0.5f, 500, 30f, 2f);
            VanillaLook.Filter(cold, 0.6f * bl);
        });
    }
}

/// <summary>
/// Only one room is live at a time: Init sets Current and OnDestroy clears it. Init must run before
/// AddBreak and SetStage, which use the surfaces, materials and bossActor it sets.
/// </summary>
internal class FractureRoom : MonoBehaviour
{
    public static FractureRoom Current;
    private static readonly Vector2 UvScale = new Vector2(0.12f, 0.24f);

    /// <summary>
    /// Indices 0 to 3 are the walls at -z, -x, +x and +z, index 4 is the ceiling and index 5 is the
    /// floor. Each normal n points into the room.
    /// </summary>
    private CrackSurface[] surfaces;
    private Material[] galaxy;
    private Material glowMat;
    private Material shardMat;
    private readonly List<Vector3> impacts = new List<Vector3>();
    private GalaxyWindow window;
    private Vector3 origin;
    private int bossActor;
    private int stage;
    private readonly List<(Transform tf, Vector3 basePos, Vector3 rate,
        float phase)> shards =
        new List<(Transform, Vector3, Vector3, float)>();
    private readonly List<Mesh> shardMeshes = new List<Mesh>();
    private float frozenAt = -1f;
    private float tick;
    private float flash;

    private bool Frozen =>
        frozenAt >= 0f && Time.unscaledTime >= frozenAt;

    public void Init(Vector3 o, float half, float height, float doorWidth,
        float doorHeight, int boss)
    {
        Current = this;
        origin = o;
        bossActor = boss;
        // Walls span -half to half sideways and 0 to height upward in their own r/u plane. The
        // ceiling and floor span -half to half on both axes.
        surfaces = new[]
        {
            Surface(o + new Vector3(0f, 0f, -half), Vector3.right, Vector3.up,
                Vector3.forward, new Vector2(-half, 0f), new Vector2(half, height)),
            Surface(o + new Vector3(-half, 0f, 0f), Vector3.forward, Vector3.up,
                Vector3.right, new Vector2(-half, 0f), new Vector2(half, height)),
            Surface(o + new Vector3(half, 0f, 0f), Vector3.back, Vector3.up,
                Vector3.left, new Vector2(-half, 0f), new Vector2(half, height)),
            Surface(o + new Vector3(0f, 0f, half), Vector3.left, Vector3.up,
                Vector3.back, new Vector2(-half, 0f), new Vector2(half, height)),
            Surface(o + new Vector3(0f, height, 0f), Vector3.right, Vector3.forward,
                Vector3.down, new Vector2(-half, -half), new Vector2(half, half)),
            Surface(o, Vector3.right, Vector3.back, Vector3.up,
                new Vector2(-half, -half), new Vector2(half, half))
        };
        // Türöffnung in Wand 3, Loch in Wand 0
        surfaces[3].hasHole = true;
        // The door hole is 0.35 wider on each side and reaches 1 below the floor. For example,
        // doorWidth 2 and doorHeight 3 give x from -1.35 to 1.35 and y from -1 to 3.35.
        surfaces[3].hole = new Rect(-doorWidth / 2f - 0.35f, -1f,
            doorWidth + 0.7f, doorHeight + 1.35f);
        surfaces[0].hasHole = true;
        surfaces[0].hole = new Rect(-1.6f, -1f, 3.2f, 3.2f);
        window = gameObject.AddComponent<GalaxyWindow>();
        galaxy = new Material[surfaces.Length];
        // Seeding with the boss actor gives each surface the same random UV offset wherever the
        // same boss value is used.
        var rng = new System.Random(4242 + boss);
        for (int i = 0; i < surfaces.Length; i++)
        {
            galaxy[i] = FractureArt.Galaxy();
            window.Add(galaxy[i], surfaces[i], UvScale,
                new Vector2((float)rng.NextDouble(), (float)rng.NextDouble()));
        }
        glowMat = FractureArt.Glow();
        shardMat = FractureArt.Galaxy();
    }

    private static CrackSurface Surface(Vector3 o, Vector3 r, Vector3 u,
        Vector3 n, Vector2 min, Vector2 max)
    {
        return new CrackSurface { o = o, r = r, u = u, n = n, min = min, max = max };
    }

    // Bruch i: deterministische Zahl. Alle sehen denselben neuen Ast.
    // live = Bruch entsteht gerade (mit Klang und Aufblitzen).
    public void AddBreak(int i, bool live)
    {
        // The seed depends only on the break index and the boss actor; for example, i = 0 and
        // bossActor = 0 give 1000003 + 7919·7 = 1055436. Every later draw follows from it, so the
        // order of rng calls below must stay fixed.
        var rng = new System.Random(1000003 * (i + 1) + 7919 * (bossActor + 7));
        // Break 0 has 3 stars and no rays, and break 1 has 4 stars and 2 rays. Break 2 and above
        // have 9 stars and 5 rays. Size and line width grow with each step.
        int stars = i == 0 ? 3 : (i == 1 ? 4 : 9);
        int rays = i == 0 ? 0 : (i == 1 ? 2 : 5);
        float size = i == 0 ? 1.1f : (i == 1 ? 1.7f : 2.4f);
        float width = i == 0 ? 0.08f : (i == 1 ? 0.1f : 0.13f);
        float stagger = i == 2 ? 0.55f : 0.8f;
        var paths = new List<CrackPath>[surfaces.Length];
        for (int k = 0; k < surfaces.Length; k++) paths[k] = new List<CrackPath>();
        var spots = new List<Vector3>();
        for (int s = 0; s < stars + rays; s++)
        {
            int si = PickSurface(rng, i);
            CrackSurface cs = surfaces[si];
            var p = cs.Random(rng);
            // The point is redrawn up to eight times when it falls outside, for example inside a
            // hole. If every try fails the item is skipped, but the draws are still consumed in
            // the same order.
            for (int tries = 0; tries < 8 && !cs.Inside(p); tries++)
                p = cs.Random(rng);
            if (!cs.Inside(p)) continue;
            // Live items appear one after another, 0.18 s apart, or 0.07 s apart on break 2. The
            // sixth item (s = 5) starts after 0.9 s or 0.35 s.
            float delay = live ? s * (i == 2 ? 0.07f : 0.18f) : 0f;
            if (s < stars)
            {
                // Each star gets 3 to 5 arms, or 3 to 6 on break 2.
                FractureArt.Star(rng, cs, p, 3 + rng.Next(i == 2 ? 4 : 3),
                    size, width, delay, stagger, paths[si]);
                spots.Add(cs.At(p, 0.05f));
            }
            else
            {
                var dir = (float)rng.NextDouble() * Mathf.PI * 2f;
                FractureArt.Ray(rng, cs, p, dir, size * 2.2f, width * 0.8f,
                    0, delay, stagger * 1.6f, paths[si]);
            }
        }
        for (int s = 0; s < surfaces.Length; s++)
        {
            if (paths[s].Count == 0) continue;
            FractureArt.Build(transform, surfaces[s], paths[s], galaxy[s],
                glowMat, UvScale, 0.012f + 0.002f * i, 0.07f + 0.015f * i, live);
        }
        // Impact spots accumulate over all breaks and feed the random tick sounds in Update.
        impacts.AddRange(spots);
        // Replayed breaks stop here, with geometry only and no sound, sparks, flash or shake.
        if (!live) return;
        // Pitch drops with each break and rises with each spot. For example, break 2 at spot 3
        // plays at 0.81 + 0.12 = 0.93. Only the first four spots get a sound.
        float pitch = 1.05f - 0.12f * i;
        for (int p = 0; p < spots.Count; p++)
        {
            var sp = spots[p];
            if (p < 4) Synth.Play(Synth.Fracture(p), sp, 0.9f, true,
                pitch + p * 0.04f, 25f);
            Vfx.Sparks(sp, new Color(0.9f, 0.7f, 1f), 25, 3f);
        }
        Vfx.LightFlash(origin + Vector3.up * 2f, FractureArt.GlowColor,
            14f, 6f, 1.2f);
        VanillaLook.Shake(3f + i, 0.4f);
        // Light then returns 2.5 and decays by 1.5 per second, reaching normal after about 0.67 s.
        flash = 1f;
    }

    private static int PickSurface(System.Random rng, int i)
    {
        // On break 2 the floor and the ceiling each get 12 %, and on break 1 the ceiling gets 24
        // %. Otherwise one of walls 0 to 3 is chosen uniformly with an extra draw.
        double r = rng.NextDouble();
        if (i >= 2 && r < 0.12) return 5;
        if (i >= 1 && r < 0.24) return 4;
        return rng.Next(4);
    }

    public void SetStage(int s, bool live)
    {
        stage = s;
        // Shards are made once, at the first stage of 2 or more. The freeze is scheduled once, 1 s
        // after a live third break or immediately on a replay.
        if (stage >= 2 && shards.Count == 0) MakeShards();
        if (stage >= 3 && frozenAt < 0f)
            frozenAt = Time.unscaledTime + (live ? 1f : 0f);  // 1 s Nachglimmen
    }

    private void MakeShards()
    {
        var rng = new System.Random(77 + 31 * bossActor);
        for (int i = 0; i < 16; i++)
        {
            CrackSurface cs = surfaces[rng.Next(4)];
            var p = cs.Random(rng);
            // The shard's height is redrawn between 0.6 and 3.4, and At receives a second value
            // between 0.3 and 1.1.
            var basePos = cs.At(new Vector2(p.x,
                    Mathf.Lerp(0.6f, 3.4f, (float)rng.NextDouble())),
                Mathf.Lerp(0.3f, 1.1f, (float)rng.NextDouble()));
            var go = new GameObject("Splitter");
            go.transform.SetParent(transform, false);
            go.transform.position = basePos;
            go.transform.rotation = Quaternion.Euler(
                (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, 0f);
            var mesh = FractureArt.Shard(rng,
                Mathf.Lerp(0.08f, 0.22f, (float)rng.NextDouble()));
            shardMeshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = shardMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Spin per axis lies in [-20, 20) degrees per second.
            var rate = new Vector3((float)rng.NextDouble() - 0.5f,
                (float)rng.NextDouble() - 0.5f,
                (float)rng.NextDouble() - 0.5f) * 40f;
            shards.Add((go.transform, basePos, rate,
                (float)rng.NextDouble() * 10f));
        }
    }

    // Licht-Faktor (1 = normal): Aufblitzen nach dem Bruch, danach Flackern;
    // für alle Clients gleich durch Zeit + fester Offset.
    public float Light(int i)
    {
        if (flash > 0f) return 1f + flash * 1.5f;
        if (stage < 2 || Frozen) return 1f;
        // Each light index samples its own Perlin row, and values below 0.22 dim it to 0.3. The
        // result depends only on unscaled time and the index, with no random generator.
        return Mathf.PerlinNoise(Time.unscaledTime * 5f, i * 3.7f + 11f)
            < 0.22f
            ? 0.3f : 1f;
    }

    // Alles unabhängig von Zeitskala: die Kammer lebt auch im Stillstand.
    private void Update()
    {
        float now = Time.unscaledTime;
        flash = Mathf.Max(0f, flash - Time.unscaledDeltaTime * 1.5f);
        bool frozen = Frozen;
        // The pulse swings from 0.85 to 1.15 plus the flash. From stage 2, Perlin noise sometimes
        // cuts it to 35 %, and a frozen room holds a steady 1.4.
        float pulse = 1f + 0.15f * Mathf.Sin(now * 1.7f) + flash;
        if (stage >= 2 && !frozen
            && Mathf.PerlinNoise(now * 7f, 2.3f) < 0.2f)
            pulse *= 0.35f;
        if (frozen) pulse = 1.4f;
        Vfx.Tint(glowMat, Color.white * pulse);
        if (!frozen)
        {
            foreach (var s in shards)
            {
                if (s.tf == null) continue;
                // Sway is ±0.08 vertically and ±0.04 sideways around basePos, using unscaled time
                // so that it ignores the time scale.
                s.tf.position = s.basePos
                    + Vector3.up * (0.08f * Mathf.Sin(now * 0.7f + s.phase))
                    + Vector3.right * (0.04f
                        * Mathf.Sin(now * 0.43f + s.phase * 2f));
                s.tf.Rotate(s.rate * Time.unscaledDeltaTime, Space.Self);
            }
        }
        // Einschlag-Klänge: lokale Zufalls-Variation
        if (stage >= 2 && !frozen && impacts.Count > 0)
        {
            tick -= Time.unscaledDeltaTime;
            if (tick <= 0f)
            {
                // 15 % of gaps are long (1.4 to 2.6 s) and the rest last 0.45 to 1.05 s.
                // UnityEngine.Random makes these choices local to each client.
                tick = UnityEngine.Random.value < 0.15f
                    ? UnityEngine.Random.Range(1.4f, 2.6f)
                    : UnityEngine.Random.Range(0.45f, 1.05f);
                var ip = impacts[UnityEngine.Random.Range(0, impacts.Count)];
                // The integer Range excludes its upper bound, so Tick gets variant 0 or 1.
                Synth.Play(Synth.Tick(UnityEngine.Random.Range(0, 2)), ip,
                    0.35f, true, UnityEngine.Random.Range(0.92f, 1.08f), 14f);
            }
        }
    }

    private void OnDestroy()
    {
        // Current is cleared only if it still points here, so a newer room is not unset.
        if (Current == this) Current = null;
        if (glowMat != null) Destroy(glowMat);
        if (shardMat != null) Destroy(shardMat);
        foreach (var m in shardMeshes)
            if (m != null) Destroy(m);
    }
}
