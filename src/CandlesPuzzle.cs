/*
 * Builds a row of candles whose flame, light and tone flare when picked, and lets the player click
 * candles in turn, sending each as a pick. Make builds the geometry once. Tick animates every
 * flame each frame and then either plays a timed hint of the sequence derived from aux and depth,
 * or checks for clicks. Apply cancels a running hint when integrity drops. showTime, idle and
 * waitUntil are shared between these modes, and showTime of -1 means no hint is playing.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;
using static SelteRel.ShadowArt;

namespace SelteRel;

internal class CandlesPuzzle : ShadowPuzzle
{
    /// <summary>
    /// Hues and Pitch are indexed by candle number, so each needs at least ShadowRules.Candles
    /// entries.
    /// </summary>
    private static readonly Color[] Hues =
    {
        new Color(1f, 0.45f, 0.15f), new Color(0.95f, 0.2f, 0.6f), new Color(0.45f, 0.3f, 1f),
        new Color(0.2f, 0.85f, 0.75f), new Color(0.95f, 0.85f, 0.3f),
    };
    private static readonly float[] Pitch = { 1f, 1.19f, 1.33f, 1.59f, 1.78f };

    private readonly Transform[] flames = new Transform[ShadowRules.Candles];
    private readonly Material[] flameMats = new Material[ShadowRules.Candles];
    private readonly Light[] lights = new Light[ShadowRules.Candles];
    private readonly Vector3[] tops = new Vector3[ShadowRules.Candles];
    private readonly float[] flare = new float[ShadowRules.Candles];
    private float showTime = -1f;
    private float idle;
    private float waitUntil;

    protected override void Make()
    {
        var slab = PuzzleKit.Slab(v, root.transform, out _, out var right);
        var stand = ShadowStyle.Lit(new Color(0.78f, 0.72f, 0.62f), 0.15f);
        for (int i = 0; i < ShadowRules.Candles; i++)
        {
            // Candles are spaced 0.17 apart along right and centred on index 2, and they get
            // taller away from it: i = 0 gives h = 0.16, i = 2 gives h = 0.1.
            var p = slab + right * ((i - 2) * 0.17f);
            float h = 0.1f + 0.03f * Mathf.Abs(i - 2);        // die Mitte ist die niedrigste
            PuzzleKit.Primitive(root.transform, PrimitiveType.Cylinder, stand, p + Vector3.up * h * 0.5f,
                new Vector3(0.05f, h * 0.5f, 0.05f));
            tops[i] = p + Vector3.up * (h + 0.04f);
            flameMats[i] = Vfx.Additive(Vfx.Glow);
            flames[i] = Quad("Flamme" + i, flameMats[i], tops[i], Quaternion.identity, 0.08f).transform;
            lights[i] = PuzzleKit.Lamp(root.transform, tops[i], Hues[i], 1.2f, 0.4f);
        }
    }

    // Falsch geraten: ein laufender Hinweis bricht ab.
    public override void Apply(ShadowData old, ShadowData now)
    {
        // Setting idle to 0.5 means the next automatic hint can start after 2 more seconds instead
        // of 2.5.
        if (now.integrity < old.integrity) { showTime = -1f; idle = 0.5f; }
    }

    private void Flare(int i)
    {
        flare[i] = 1f;
        Synth.Play(Synth.Tone(), tops[i], 0.5f, true, Pitch[i], 10f);
    }

    public override void Tick(bool active)
    {
        if (root == null) return;
        for (int i = 0; i < flames.Length; i++)
        {
            // A flare decays at 2.2 per second, so a full flare fades in about 0.45 s, and it
            // raises flame size, tint and light together.
            flare[i] = Mathf.MoveTowards(flare[i], 0f, Time.deltaTime * 2.2f);
            float k = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 6f, i) + flare[i] * 1.8f;
            flames[i].localScale = new Vector3(0.06f, 0.1f, 1f) * k;
            PuzzleKit.Billboard(flames[i]);
            Vfx.Tint(flameMats[i], Hues[i] * (0.8f + flare[i] * 1.5f));
            lights[i].intensity = 0.35f + flare[i] * 2.5f;
        }

        var player = PlayerAvatar.instance;
        bool near = player != null && (player.transform.position - tops[2]).magnitude < 4.5f;
        var seq = ShadowRules.CandleSequence(v.Data.aux, v.Data.depth);

        // Hinweis-Modus: die Kerzen leuchten der Reihe nach auf.
        if (showTime >= 0f)
        {
            float prev = showTime;
            showTime += Time.deltaTime;
            // Candle seq[k] flares in the frame where showTime crosses 0.4 + 0.65·k, so it fires
            // once; with three entries the last fires at 1.7 s and the hint ends after 2.35 s.
            for (int k = 0; k < seq.Length; k++)
                if (prev < 0.4f + k * 0.65f && showTime >= 0.4f + k * 0.65f) Flare(seq[k]);
            if (showTime > 0.4f + seq.Length * 0.65f)
            {
                showTime = -1f;
                idle = 0f;
            }
            return;
        }
        if (!active || !near) { idle = 0f; return; }
        // While progress is 0, standing near the candles for 2.5 s starts the hint.
        if (v.Data.progress == 0)
        {
            idle += Time.deltaTime;
            if (idle > 2.5f) { showTime = 0f; return; }
        }
        if (Time.time < waitUntil || !PuzzleKit.Clicked) return;

        for (int i = 0; i < tops.Length; i++)
            if (LookingAt(tops[i] - Vector3.up * 0.05f, 0.09f, 3.5f, out _))
            {
                Flare(i);
                waitUntil = Time.time + 0.3f;
                // A negative idle delays the next automatic hint to about 8.5 s after this pick.
                idle = -6f;
                Send(ShadowObjects.ActPick, i);
                break;
            }
    }
}
