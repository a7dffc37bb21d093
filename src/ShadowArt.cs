/*
 * Builds the shadow visuals from Unity primitives: an opaque dark body material, a textured ground
 * puddle, and particle systems for rising bubbles, low fog, glowing embers and a one-shot black
 * burst. The looping effects all go through Loop, which creates a child object, configures a
 * world-space particle system and starts it. The public helpers only choose counts, rates, sizes
 * and colors. SpriteMat returns a new material per call; only the silhouette, the puddle texture
 * and the burst material are built once and kept in static fields.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

// Schatten-Optik: schwarzer Körper, Pfütze, Blasen, Nebel, Glut und der schwarze Ausstoß.
internal static class ShadowArt
{
    /// <summary>
    /// Created lazily on first use and then shared: silhouette backs the Silhouette property, and
    /// burstMat is reused by every BlackBurst.
    /// </summary>
    private static Material silhouette, burstMat;
    /// <summary>
    /// Painted by the first Puddle call and shared by all puddles, though each puddle still gets
    /// its own material.
    /// </summary>
    private static Texture2D puddleTex;

    // unbeleuchtet und alpha-gemischt; jeder Aufruf ein eigenes Material, die Aufrufer ändern es danach
    public static Material SpriteMat(Texture2D tex, Color color)
    {
        var m = SoulEffects.Unlit(color);
        // Passes on a null from SoulEffects.Unlit, so callers get null instead of a material.
        if (m == null) return null;
        m.mainTexture = tex;
        m.name = "SelteRel_Sprite";
        return m;
    }

    // deckend mit Tiefe, damit der Umriss nur am Rand bleibt (wie der Körper des Nachtmahrs)
    public static Material Silhouette => silhouette != null ? silhouette
        : silhouette = Outline.Solid(new Color(0.006f, 0.004f, 0.01f), (int)CullMode.Back, true, 2000);

    /// <summary>
    /// Creates a flat dark quad with side 2 × radius under parent, lifted 0.006 so it sits just
    /// above localPos, with shadows off both ways. The cached texture's alpha is (0.92 − d) × 6
    /// clamped, where d is the distance from the (u, w) origin. That gives full alpha up to about
    /// 0.75 and none past 0.92. The sine of five times the angle shifts this edge by ±0.05, which
    /// makes five soft bulges.
    /// </summary>
    public static GameObject Puddle(Transform parent, Vector3 localPos, float radius)
    {
        // weicher, leicht gewellter Rand
        if (puddleTex == null)
            puddleTex = PuzzleKit.PaintRect(64, 64, (u, w) => new Color(1, 1, 1,
                Mathf.Clamp01((0.92f - new Vector2(u, w).magnitude + 0.05f * Mathf.Sin(5f * Mathf.Atan2(w, u))) * 6f)));
        var go = new GameObject("Pfuetze");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos + Vector3.up * 0.006f;
        go.AddComponent<MeshFilter>().sharedMesh = AltarLook.FlatQuad(radius * 2f, Vector2.zero, Vector2.one);
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = SpriteMat(puddleTex, new Color(0.015f, 0.004f, 0.03f, 0.92f));
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    // Der Name "Blasen" ist Pflicht: ShadowDissolve sucht sie daran.
    public static ParticleSystem Bubbles(Transform parent, Vector3 localPos, Vector2 footprint, float height)
    {
        // Lifetime scales with height so bubbles climb roughly that far. Height 0.7 gives 2 s and
        // lifetimes of 1.4–2 s, so at 0.25–0.45 rise speed a bubble climbs about 0.35–0.9. The
        // clamp keeps lifetimes between 0.8 and 3.5 s.
        float life = Mathf.Clamp(height / 0.35f, 0.8f, 3.5f);
        // Emits 10 per second from a flat circle of 0.4 × the larger footprint side, at most 160
        // at once, and each bubble grows to 1.6 × its start size.
        var ps = Loop("Blasen", parent, localPos, SpriteMat(Vfx.RingTex, Color.white), 160, 10f, Mathf.Max(footprint.x, footprint.y) * 0.4f, true,
            new Vector2(life * 0.7f, life), new Vector2(0f, 0.05f), new Vector2(0.015f, 0.05f), new Vector2(0.25f, 0.45f),
            new Color(0.04f, 0f, 0.07f, 0.9f), new Color(0.18f, 0.06f, 0.3f, 0.8f), 1.6f);
        // Light noise makes the bubbles wobble instead of rising in straight lines.
        var noise = ps.noise; noise.enabled = true; noise.strength = 0.05f;
        return ps;
    }

    // tief kriechender Nebel (Name ohne "Blasen")
    public static ParticleSystem Smoke(Transform parent, Vector3 localPos, Vector2 footprint)
    {
        // Puff size follows the footprint within 0.3–1.2: a 1 × 0.5 footprint gives s = 0.9 and
        // start sizes of 0.63–1.17.
        float s = Mathf.Clamp(Mathf.Max(footprint.x, footprint.y) * 0.9f, 0.3f, 1.2f);
        var ps = Loop("Nebel", parent, localPos, SpriteMat(Vfx.Glow, Color.white), 40, 4f, Mathf.Max(footprint.x, footprint.y) * 0.55f, true,
            new Vector2(3f, 5f), new Vector2(0.02f, 0.08f), new Vector2(s * 0.7f, s * 1.3f), new Vector2(0.02f, 0.1f),
            new Color(0.02f, 0f, 0.04f, 0.22f), new Color(0.02f, 0f, 0.04f, 0.35f), 1.4f);
        var main = ps.main; main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Caps a particle's on-screen size at the size of the view, so puffs near the camera can't
        // grow past it.
        ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 1f;
        return ps;
    }

    // Glut aus dem Körper; die Rate setzt der Aufrufer nach dem Schaden
    public static ParticleSystem Embers(Transform parent, Vector3 localCenter, Vector3 extents)
    {
        // Components are scaled above 1 (up to 2.5), so the embers come out brighter than plain
        // red. Emission rate 0 means nothing appears until a rate is set.
        var crack = new Color(1f, 0.12f, 0.32f);
        // Spawns from a sphere sized by the largest extent, and each ember shrinks to 30 % of its
        // start size.
        return Loop("Glut", parent, localCenter, Vfx.DotMat, 60, 0f, Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z)), false,
            new Vector2(0.6f, 1.4f), new Vector2(0.05f, 0.25f), new Vector2(0.01f, 0.03f), new Vector2(0.05f, 0.2f),
            crack * 1.5f, crack * 2.5f, 0.3f);
    }

    public static void BlackBurst(Vector3 worldPos, float radius)
    {
        // Count grows with radius and is capped at 120. Radius 1 gives 20 + 40 = 60, and any
        // radius of 2.5 or more hits the cap. Speed, size and spawn radius scale with radius too.
        var ps = Vfx.Burst(worldPos, Color.black, new Vfx.BurstSettings
        {
            count = Mathf.Min(120, Mathf.RoundToInt(20 + 40 * radius)),
            speedMin = 0.6f, speedMax = 1.5f + 2.5f * radius,
            sizeMin = 0.05f * (0.7f + radius), sizeMax = 0.16f * (0.7f + radius),
            lifeMin = 0.5f, lifeMax = 1.2f, gravity = 0.1f, radius = 0.6f * radius, drag = 1.2f,
        });
        // Burst mischt zum Weiß hin und leuchtet additiv - Schwarz braucht Alpha
        var main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0f, 0f, 0f, 0.95f), new Color(0.12f, 0.02f, 0.2f, 0.85f));
        // One alpha-blended material is shared by all bursts instead of a new one per burst.
        if (burstMat == null) burstMat = SpriteMat(Vfx.Dot, Color.white);
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = burstMat;
    }

    // Dauerndes Teilchenfeld in Weltkoordinaten: steigt auf, blendet ein und aus, wächst auf grow
    private static ParticleSystem Loop(string name, Transform parent, Vector3 localPos, Material mat, int max, float rate, float radius, bool flat,
        Vector2 life, Vector2 speed, Vector2 size, Vector2 rise, Color c1, Color c2, float grow)
    {
        // Parameters come as min/max pairs: life, speed, size and rise give each particle's random
        // range, and c1 and c2 bound its start color.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared right after creation, so nothing is emitted with default settings;
        // Play at the end starts it with the final values.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        // World space leaves emitted particles where they spawned when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
        var em = ps.emission; em.rateOverTime = rate;
        var shape = ps.shape;
        shape.shapeType = flat ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
        // Floored at 0.05, so a zero footprint still emits from a small area.
        shape.radius = Mathf.Max(0.05f, radius);
        if (flat) shape.rotation = new Vector3(90f, 0f, 0f);   // Kreis flach auf den Boden
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        // X and Z use the same two-constant mode as Y, because Unity needs all velocity axes in
        // one curve mode. Their zero range leaves upward drift as the only motion.
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(rise.x, rise.y);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var col = ps.colorOverLifetime; col.enabled = true;
        var g = new Gradient();
        // Alpha fades in over the first 15 % of each life, holds until 75 %, then fades out. The
        // color keys stay white, so only the start color tints.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(1, 0.75f), new GradientAlphaKey(0, 1) });
        col.color = g;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        // The size multiplier runs linearly from 1 at birth to grow at death, e.g. 1.6 for bubbles
        // and 0.3 for embers.
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, grow));
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
        return ps;
    }
}
