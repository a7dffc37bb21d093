/*
 * Synthesizes mono sound effects at 22050 Hz into AudioClips and plays them through 3D
 * AudioSources. Each public generator passes Make a name, a length, a sample-filling lambda and a
 * seed. Make caches the clip under name and seed and scales it to peak 1. Most lambdas shape
 * seeded noise, oscillators and envelopes, often through the stateful Band resonator. RandomNoise
 * mixes generated knocks, creaks and steps with matching AudioClips found among loaded resources,
 * rebuilding that pool when the level instance changes. Play and Loop wrap any clip in a new
 * GameObject with an AudioSource and apply the plugin's volume settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel;

/// MAHR-Klänge, zur Laufzeit synthetisiert: Flüstern, Atmen, Knacken, Herzschlag,
/// Schrei, Orakelstimme und Geräusche wie Klopfen, Knarzen und Schritte.
internal static class Synth
{
    /// <summary>
    /// Sample rate for every clip and for Band's frequency maths; 1 s is 22050 samples.
    /// </summary>
    const int Rate = 22050;
    /// <summary>
    /// Clips are never removed, so each distinct name and seed pair stays in memory.
    /// </summary>
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Each row holds three center frequencies that OracleVoice feeds to three Band filters after
    /// scaling by 0.82.
    /// </summary>
    static readonly float[][] Vowels =
    {
        new[] { 730f, 1090f, 2440f },
        new[] { 530f, 1840f, 2480f },
        new[] { 300f, 2200f, 2900f },
        new[] { 570f, 840f, 2410f },
        new[] { 320f, 870f, 2240f }
    };

    static AudioClip Make(string name, float seconds, Func<int, float[], System.Random, float[]> fill, int seed)
    {
        // The cache key is name, '#' and seed. The same variant therefore always returns the same
        // clip, because the seed also drives the Random.
        string key = name + "#" + seed;
        // Unity's null check also catches a clip that has been destroyed since caching, so that
        // clip is rebuilt.
        if (clips.TryGetValue(key, out AudioClip cached) && cached != null) return cached;
        // At least one sample, so very short lengths still give a valid clip; 0.3 s gives 6615
        // samples.
        int n = Mathf.Max(1, (int)(seconds * Rate));
        // The lambda gets a zero-filled buffer and must return at least n samples.
        var data = fill(n, new float[n], new System.Random(seed));
        // Floor so a silent buffer divides by 0.0001 rather than zero.
        float peak = 0.0001f;
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        // Normalizes loudness: a buffer peaking at 0.25 is multiplied by 4, so every clip tops out
        // at 1 and loudness is set only at playback.
        for (int i = 0; i < n; i++) data[i] /= peak;
        var clip = AudioClip.Create("SelteRel_" + key, n, 1, Rate, false);
        clip.SetData(data, 0);
        return clips[key] = clip;
    }

    /// <summary>
    /// Uniform white noise in [-1, 1) from the seeded generator, so the noise is the same on every
    /// rebuild.
    /// </summary>
    static float Noise(System.Random r) => (float)(r.NextDouble() * 2.0 - 1.0);

    // Whisper: gefilterte Rauschsilben.
    public static AudioClip Whisper(int variant) => Make("Fluestern", 1.6f, (n, d, r) =>
    {
        // Variant shifts the two hiss bands upward; for variant 2 they sit at 2260 and 3500 Hz.
        var bands = new[] { new Band(1800 + variant * 230, 3f), new Band(3200 + variant * 150, 4f), new Band(700, 2f) };
        // 5 to 8 syllables; all timing draws happen before any noise draws, so timing depends only
        // on the seed.
        int syllables = 5 + r.Next(4);
        var start = new float[syllables]; var len = new float[syllables]; var kind = new float[syllables];
        float at = 0.05f;
        for (int s = 0; s < syllables; s++)
        {
            start[s] = at; len[s] = 0.06f + (float)r.NextDouble() * 0.16f; kind[s] = (float)r.NextDouble();
            // Each syllable is 0.06–0.22 s, followed by a gap of 0.02–0.14 s, so syllables never
            // overlap; those starting after 1.6 s are cut off.
            at += len[s] + 0.02f + (float)r.NextDouble() * 0.12f;
        }
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate; float env = 0f; float vowel = 0.5f;
            for (int s = 0; s < syllables; s++)
            {
                float k = (t - start[s]) / len[s];
                if (k < 0f || k > 1f) continue;
                // Half-sine envelope over the syllable; its random kind picks the mix between the
                // two hiss bands.
                env = Mathf.Max(env, Mathf.Sin(k * Mathf.PI)); vowel = kind[s];
            }
            float x = Noise(r);
            // All three filters get every sample, even at zero envelope, so their state runs
            // continuously.
            d[i] = env * (bands[0].Step(x) * (1 - vowel) + bands[1].Step(x) * vowel * 0.8f + bands[2].Step(x) * 0.25f);
        }
        return d;
    }, variant);

    // Atem: tiefes langsames Rauschen, an- und abschwellend.
    public static AudioClip Breath() => Make("Atmen", 2.6f, (n, d, r) =>
    {
        var low = new Band(420, 1.2f); var hi = new Band(1400, 2f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Inhale from 0 to 1.1 s, a pause until 1.3 s, exhale until 2.5 s, and silence for the
            // last 0.1 s.
            float inB = t < 1.1f ? Mathf.Sin(t / 1.1f * Mathf.PI) : 0f;
            float outB = t > 1.3f && t < 2.5f ? Mathf.Sin((t - 1.3f) / 1.2f * Mathf.PI) : 0f;
            // A 23 Hz wobble between 0.2 and 1.0 roughens the exhale only.
            float gain = 0.6f + 0.4f * Mathf.Sin(t * 2f * Mathf.PI * 23f);
            float x = Noise(r);
            // Inhale through the brighter band, exhale through the lower one.
            d[i] = inB * hi.Step(x) * 0.6f + outB * low.Step(x) * gain;
        }
        return d;
    }, 0);

    // Knacken: kurzes Holzknacken, eine Reihe schneller Schläge.
    public static AudioClip Crack(int variant) => Make("Knacken", 0.3f, (n, d, r) =>
    {
        int hits = 3 + r.Next(4); var at = new int[hits];
        // 3 to 6 hit onsets, each within the first 0.22 s of the 0.3 s clip.
        for (int h = 0; h < hits; h++) at[h] = (int)(r.NextDouble() * 0.22f * Rate);
        var band = new Band(180, 1.5f);
        for (int i = 0; i < n; i++)
        {
            float e = 0f;
            for (int h = 0; h < hits; h++)
            {
                int t = i - at[h];
                // Each hit is fresh noise decaying with a 4 ms time constant (about 88 samples).
                if (t >= 0) e += Noise(r) * Mathf.Exp(-t / (Rate * 0.004f));
            }
            // The raw clicks plus a 180 Hz resonance of them give the wooden body.
            d[i] = e + band.Step(e) * 2f;
        }
        return d;
    }, variant);

    // Herzschlag: dumpfes doppeltes Pochen.
    public static AudioClip Heart() => Make("Herz", 0.45f, (n, d, r) =>
    {
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Second beat 0.17 s later at 70 % strength.
            d[i] = Thump(t) + 0.7f * Thump(t - 0.17f);
        }
        return d;
    }, 0);

    /// <summary>
    /// 52 Hz sine decaying at 26 per second; zero before its start, which delays the second beat.
    /// </summary>
    static float Thump(float t) => t < 0 ? 0f : Mathf.Sin(2 * Mathf.PI * 52f * t) * Mathf.Exp(-t * 26f);

    public static AudioClip Scream() => Make("Schrei", 1.2f, (n, d, r) =>
    {
        float p1 = 0, p2 = 0, p3 = 0; var high = new Band(2600, 1.5f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Pitch glides from 760 to 360 Hz on a 0.7 power curve, so it drops fast early, with a
            // 9 Hz vibrato of ±4 %.
            float f = Mathf.Lerp(760f, 360f, Mathf.Pow(t / 1.2f, 0.7f)) * (1f + 0.04f * Mathf.Sin(t * 2f * Mathf.PI * 9f));
            // Three sawtooth phases wrap at 1: one at f, one detuned by 1.3 %, one just below half
            // of f.
            p1 = (p1 + f / Rate) % 1f; p2 = (p2 + f * 1.013f / Rate) % 1f; p3 = (p3 + f * 0.497f / Rate) % 1f;
            float tooth = p1 * 2f - 1f + (p2 * 2f - 1f) + 0.6f * (p3 * 2f - 1f);
            // 20 ms attack, held until 0.25 s, then decaying at 2.6 per second.
            float env = Mathf.Clamp01(t / 0.02f) * Mathf.Exp(-Mathf.Max(0f, t - 0.25f) * 2.6f);
            float s = (tooth * 0.5f + high.Step(Noise(r)) * 1.4f);
            // Tanh soft clipping at triple gain adds distortion while keeping samples within ±1
            // before the envelope.
            d[i] = (float)Math.Tanh(s * 3f) * env;
        }
        return d;
    }, 0);

    // Stich: Bassrauschen + steigender Ton + heller Splitter.
    public static AudioClip Sting() => Make("Stich", 0.9f, (n, d, r) =>
    {
        var bass = new Band(55, 1.0f); var mid = new Band(500, 2f); var high = new Band(2800, 2f);
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Lerp clamps its parameter, and t only reaches 0.9, so the tone rises from 90 to
            // about 135 Hz.
            phase = (phase + Mathf.Lerp(90f, 140f, t) / Rate) % 1f;
            float env = Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t * 2.2f);
            // The splinter fades from the 500 Hz band to the 2800 Hz band across the clip and
            // grows louder with t.
            float x = Noise(r); float spike = Mathf.Lerp(mid.Step(x), high.Step(x), t / 0.9f) * 1.5f * (0.3f + t);
            d[i] = env * (bass.Step(Noise(r)) * 6f + Mathf.Sin(phase * Mathf.PI * 2) * 0.5f + spike);
        }
        return d;
    }, 0);

    // Glockenton: Grundton mit zwei abklingenden Obertönen.
    public static AudioClip Tone() => Make("Glocke", 1.2f, (n, d, r) =>
    {
        float f = 392f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Partials at 2.76 and 5.4 times 392 Hz decay faster than the fundamental, and a 4 ms
            // ramp removes the onset click.
            d[i] = (Mathf.Sin(2 * Mathf.PI * f * t) + 0.45f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t * 6f)
                + 0.25f * Mathf.Sin(2 * Mathf.PI * f * 5.4f * t) * Mathf.Exp(-t * 10f)) * Mathf.Exp(-t * 3.2f) * Mathf.Clamp01(t / 0.004f);
        }
        return d;
    }, 0);

    // Klack: kurzer heller Klick.
    public static AudioClip Click() => Make("Klack", 0.12f, (n, d, r) =>
    {
        var band = new Band(900, 4f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Band excited by noise fading within a few milliseconds, plus an even faster raw
            // noise tick.
            d[i] = band.Step(Noise(r) * Mathf.Exp(-t * 300f)) + Noise(r) * Mathf.Exp(-t * 900f) * 0.3f;
        }
        return d;
    }, 0);

    // Klopfen: trockene Schläge an Holz.
    public static AudioClip Knock(int variant) => Make("Klopfen", 1.1f, (n, d, r) =>
    {
        // Variants 0 to 3 give 2, 3, 4 and 2 beats.
        int beats = 2 + (variant % 3);
        var low = new Band(160f + variant * 25f, 3f); var hi = new Band(620f, 2.5f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float env = 0f;
            for (int b = 0; b < beats; b++)
            {
                // Beat spacing grows with variant: 0.19 s for variant 0, 0.28 s for variant 3.
                float k = t - 0.05f - b * (0.19f + 0.03f * variant);
                // Each later beat is 15 % quieter than the one before.
                if (k >= 0f) env += Mathf.Exp(-k * 55f) * (1f - 0.15f * b);
            }
            float x = Noise(r) * env;
            d[i] = low.Step(x) * 3f + hi.Step(x) * 1.2f;
        }
        return d;
    }, variant);

    // Knarzen: tiefer langsamer Ton mit Störgeräausch (Dielenboden, Zimmertür).
    public static AudioClip Creak(int variant) => Make("Knarzen", 1.3f, (n, d, r) =>
    {
        float p = 0f; var band = new Band(900f + variant * 140f, 6f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Frequency climbs on a quarter sine from 38+6v to 70+9v Hz by the end of the clip,
            // with Perlin jitter of up to 15 %.
            float f = Mathf.Lerp(38f + variant * 6, 70f + variant * 9, Mathf.Sin(t / 1.3f * Mathf.PI * 0.5f)) * (1f + 0.15f * Mathf.PerlinNoise(t * 9f, variant));
            p = (p + f / Rate) % 1f;
            // Raising the falling phase to the 12th power makes a short spike at each cycle start,
            // which the narrow band turns into rasping pulses.
            float tooth = Mathf.Pow(1f - p, 12f);
            // 0.1 s fade-in and a 0.25 s fade-out that reaches zero at 1.3 s.
            float env = Mathf.Clamp01(t / 0.1f) * Mathf.Clamp01((1.3f - t) / 0.25f);
            d[i] = band.Step(tooth * (0.6f + 0.4f * Noise(r))) * env;
        }
        return d;
    }, variant);

    // Schritte: zwei bis vier leise Bodenaufschläge.
    public static AudioClip Steps(int variant) => Make("Schritte", 1.6f, (n, d, r) =>
    {
        int beats = 2 + (variant % 3);
        // Step spacing grows with variant: 0.42 s for variant 0, 0.57 s for variant 3.
        float gap = 0.42f + 0.05f * variant;
        var low = new Band(110f, 1.4f); var hi = new Band(1800f, 1.5f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float env = 0f; float env2 = 0f;
            for (int b = 0; b < beats; b++)
            {
                float k = t - 0.05f - b * gap;
                // Two envelopes per step: a slower low thud and a quicker, quieter high scuff.
                if (k >= 0f) { env += Mathf.Exp(-k * 30f); env2 += Mathf.Exp(-k * 60f) * 0.3f; }
            }
            float x = Noise(r);
            d[i] = low.Step(x * env) * 4f + hi.Step(x * env2);
        }
        return d;
    }, variant);

    // Orakelstimme: tiefe Vokalformanten mit gelegentlichem Zischen.
    public static AudioClip OracleVoice(int seed, float seconds)
        => Make("Orakel" + Mathf.RoundToInt(seconds * 10f), seconds + 1.2f, (n, d, r) =>
        {
            // Voice samples stop at the requested length; the rest of the buffer stays zero until
            // the comb stages fill it.
            int speechN = Mathf.Min(n, (int)(seconds * Rate));
            // About 4.2 segments per second, at least 2; for 2 s that is 8 segments of 0.25 s.
            int segments = Mathf.Max(2, Mathf.RoundToInt(seconds * 4.2f));
            float segLen = seconds / segments;
            float phase = 0f, hum = 0f;
            Band b1 = null, b2 = null, b3 = null; int lastSegment = -1; float hiss = 0f;
            var hs = new Band(4200f, 3f);
            for (int i = 0; i < speechN; i++)
            {
                float t = i / (float)Rate;
                // Clamped so rounding at the end cannot index past the last segment.
                int w = Mathf.Min(segments - 1, (int)(t / segLen));
                // lastSegment starts at -1, so b1 to b3 are always assigned on the first sample
                // before Step uses them.
                if (w != lastSegment)
                {
                    lastSegment = w;
                    // Each segment draws a new vowel row and a 30 % chance of a hiss onset.
                    var formants = Vowels[r.Next(Vowels.Length)];
                    float scale = 0.82f;
                    b1 = new Band(formants[0] * scale, 6f); b2 = new Band(formants[1] * scale, 8f); b3 = new Band(formants[2] * scale, 10f);
                    hiss = r.NextDouble() < 0.3 ? 1f : 0f;
                }
                float k = (t - w * segLen) / segLen;
                // The 0.6 power widens the segment's half-sine bump; the last segment also sags to
                // 70 % by its end.
                float env = Mathf.Sin(Mathf.Clamp01(k) * Mathf.PI); env = Mathf.Pow(env, 0.6f) * (w == segments - 1 ? 1f - 0.3f * k : 1f);
                // The 70 Hz base pitch falls from 1.08 to 0.9 of itself across the speech, with
                // slow vibrato and slight random jitter.
                float f0 = 70f * (1.08f - 0.18f * t / seconds) * (1f + 0.04f * Mathf.Sin(t * 5.3f)) * (1f + 0.01f * (float)(r.NextDouble() - 0.5));
                // A second phase at half the pitch adds a sine hum an octave below.
                phase = (phase + f0 / Rate) % 1f; hum = (hum + f0 * 0.5f / Rate) % 1f;
                // Falling sawtooth excitation that the three formant bands shape into a vowel.
                float ramp = 1f - 2f * phase;
                float saw = b1.Step(ramp) * 1.0f + b2.Step(ramp) * 0.6f + b3.Step(ramp) * 0.3f;
                float v = saw * env + Mathf.Sin(hum * Mathf.PI * 2) * 0.25f * env;
                // Hiss fades out over the first 22 % of the segment.
                if (hiss > 0f && k < 0.22f) v += hs.Step(Noise(r)) * (1f - k / 0.22f) * 0.6f;
                d[i] = v;
            }
            // Raum gleich mit: zwei feste Kammstufen, die klare Stimme nach hinten ziehen.
            const int r1 = 4189, r2 = 6835;
            for (int i = 0; i < n; i++)
            {
                // d[i - r1] already contains its own echoes, so each stage feeds back: repeats
                // about every 0.19 s at 0.38 and every 0.31 s at 0.27.
                if (i >= r1) d[i] += d[i - r1] * 0.38f;
                if (i >= r2) d[i] += d[i - r2] * 0.27f;
            }
            return d;
        }, seed);

    // Schnippen: scharfer Rauschklick mit einem Echo.
    public static AudioClip Snap() => Make("Schnippen", 1.4f, (n, d, r) =>
    {
        var high = new Band(2600f, 2f); var mid = new Band(1100f, 5f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float x = Noise(r) * Mathf.Exp(-t * 180f);
            d[i] = high.Step(x) * 2f + mid.Step(x) * 1.5f;
        }
        const int echo = 2425;
        // Feedback echo about 0.11 s apart, each repeat 0.45 of the one before.
        for (int i = echo; i < n; i++) d[i] += d[i - echo] * 0.45f;
        return d;
    }, 0);

    // Plätschern: kurzes wellendes Rauschen.
    public static AudioClip Splash(int variant) => Make("Plaetschern", 0.45f, (n, d, r) =>
    {
        var low = new Band(420f + variant * 80f, 2f); var hi = new Band(1500f, 2.5f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // 10 ms attack, decay at 9 per second and a ripple at 70 rad/s; variant shifts the
            // ripple's phase and the low band.
            float env = Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t * 9f) * (0.7f + 0.3f * Mathf.Sin(t * 70f + variant));
            float x = Noise(r) * env;
            d[i] = low.Step(x) * 2f + hi.Step(x) * 0.8f;
        }
        return d;
    }, variant);

    /// Pool aus Spielclips, deren Namen nach Schritt-, Tür- oder Schabegeräusch klingen;
    /// Musik, UI und Stimmen bleiben außen vor. Mit einem 75/25-Würfel kommt ein
    /// Spielclip statt eines eigenen Geräuschs.
    static readonly List<AudioClip> gamePool = new List<AudioClip>();
    /// <summary>
    /// Instance ID of the level the pool was built for; -1 forces the first scan.
    /// </summary>
    static int poolLevel = -1;
    static readonly string[] Wanted = { "footstep", "step", "door", "creak", "knock", "impact", "thud", "bump", "wood", "metal", "rattle", "scrape", "hinge", "drop", "clank", "squeak" };
    static readonly string[] Unwanted = { "music", "ambien", "amb_", "voice", "vo_", "loop", "song", "jingle", "ui", "menu", "talk", "laugh", "scream", "explo", "truck", "tutorial", "button", "beep", "coin", "money", "boss", "selterel" };

    static void FillPool()
    {
        var level = LevelGenerator.Instance;
        int lvl = level ? level.GetInstanceID() : 0;
        // With an empty pool the scan repeats on every call, even within the same level.
        if (lvl == poolLevel && gamePool.Count > 0) return;
        poolLevel = lvl; gamePool.Clear();
        var all = Resources.FindObjectsOfTypeAll<AudioClip>();
        foreach (var c in all)
        {
            // Only clips between 0.15 and 3 s are considered.
            if (c == null || c.length < 0.15f || c.length > 3f) continue;
            string n = c.name.ToLowerInvariant();
            bool want = false, bad = false;
            // Substring matches on the lowercased name: "door_creak_01" is taken, but "ui_door" is
            // rejected because of "ui".
            foreach (var w in Wanted) if (n.Contains(w)) { want = true; break; }
            foreach (var w in Unwanted) if (n.Contains(w)) { bad = true; break; }
            if (want && !bad) gamePool.Add(c);
        }
        Plugin.Log.LogInfo($"[SelteRel][MAHR] Geräusch-Pool: {gamePool.Count} Spielclips"
            + (gamePool.Count > 0 ? " (z. B. " + string.Join(", ", gamePool.Take(6).Select(c => c.name)) + ")" : ""));
    }

    public static AudioClip RandomNoise()
    {
        FillPool();
        // With a non-empty pool, three out of four calls pick a game clip at random.
        if (gamePool.Count > 0 && UnityEngine.Random.value < 0.75f)
            return gamePool[UnityEngine.Random.Range(0, gamePool.Count)];
        switch (UnityEngine.Random.Range(0, 3))
        {
            // Variants 0 to 3 only, so generated fallbacks come from at most 12 cached clips.
            case 0: return Knock(UnityEngine.Random.Range(0, 4));
            case 1: return Creak(UnityEngine.Random.Range(0, 4));
            default: return Steps(UnityEngine.Random.Range(0, 4));
        }
    }

    /// Risssummen: tiefe Töne mit langsamem Phasengang und ein Geflatter darüber.
    /// Anfang und Ende sind überblendet, damit die Schleife nahtlos ist.
    public static AudioClip RiftHum() => Make("Risssummen", 4f, (n, d, r) =>
    {
        var flap = new Band(900, 2.5f);
        // Length of the seamless crossfade in samples.
        int fade = Rate / 10;
        // This runs 0.1 s (2205 samples) past the end and blends that continuation into the first
        // 0.1 s, so the sample after the wrap continues smoothly. All tones and modulators complete
        // whole cycles in 4 s (220, 330 and 881 cycles, modulator periods of 2, 4/3 and 4 s), so
        // only the noise is changed.
        for (int i = 0; i < n + fade; i++)
        {
            float t = i / (float)Rate;
            // 55 Hz base, 82.5 Hz with a slow phase wobble and a quiet 220.25 Hz tone with
            // tremolo.
            float tone = Mathf.Sin(2 * Mathf.PI * 55f * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * 82.5f * t + Mathf.Sin(Mathf.PI * t) * 2f) * 0.35f
                + Mathf.Sin(2 * Mathf.PI * 220.25f * t) * 0.12f * (0.5f + 0.5f * Mathf.Sin(Mathf.PI * 1.5f * t));
            float v = tone * (0.8f + 0.2f * Mathf.Sin(Mathf.PI * 0.5f * t)) + flap.Step(Noise(r)) * 0.5f;
            // Past the end, v is blended into the start: at i = n, k is 0 and d[0] takes the
            // continuation; by the end of the fade the original samples return.
            if (i < n) d[i] = v; else { float k = (i - n) / (float)fade; d[i - n] = d[i - n] * k + v * (1f - k); }
        }
        return d;
    }, 0);

    /// Raumbruch: tiefer Knall + platzende Risskette + schleifendes Reiben.
    public static AudioClip Fracture(int variant) => Make("Raumbruch", 2.2f, (n, d, r) =>
    {
        // Both crack bands are narrow, so they ring when the click envelope excites them.
        var crack = new Band(3400f + variant * 300, 6f); var crackHi = new Band(5200f, 8f);
        var low = new Band(70f + variant * 9, 1.2f);
        // 18 to 27 clicks; squaring the random value bunches onsets toward 0.02 s, with the latest
        // near 0.72 s.
        int clicks = 18 + r.Next(10); var at = new int[clicks];
        for (int c = 0; c < clicks; c++) at[c] = (int)((0.02f + Mathf.Pow((float)r.NextDouble(), 2f) * 0.7f) * Rate);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate; float x = Noise(r);
            // Low boom with a 3 ms attack and decay at 5 per second.
            float boom = low.Step(x) * 6f * Mathf.Exp(-t * 5f) * Mathf.Clamp01(t / 0.003f);
            float env = 0f;
            // Each click adds a 6 ms decay and is cut after 50 ms (1102 samples).
            for (int c = 0; c < clicks; c++) { int k = i - at[c]; if (k >= 0 && k < Rate / 20) env += Mathf.Exp(-k / (Rate * 0.006f)); }
            float rift = (crack.Step(x) + crackHi.Step(x) * 0.6f) * env * 1.5f;
            // Two high sines, 1318 and 1975 Hz, fade in over 125 ms and decay slowly.
            float slide = (Mathf.Sin(2 * Mathf.PI * 1318 * t) + Mathf.Sin(2 * Mathf.PI * 1975 * t + 0.5f) * 0.6f) * 0.12f * Mathf.Exp(-t * 1.6f) * Mathf.Clamp01(t * 8f);
            d[i] = boom + rift + slide;
        }
        return d;
    }, variant);

    /// Ticken: heller Rauschklick mit kurzem Sinuston.
    public static AudioClip Tick(int variant) => Make("Ticken", 0.25f, (n, d, r) =>
    {
        // Variant 0 ticks brighter at 2600 Hz; every other variant uses 2100 Hz.
        var high = new Band(variant == 0 ? 2600 : 2100, 7f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            d[i] = high.Step(Noise(r)) * Mathf.Exp(-t * 90f) + Mathf.Sin(2 * Mathf.PI * 1400 * t) * Mathf.Exp(-t * 70f) * 0.3f;
        }
        return d;
    }, variant);

    /// Zeitstillstand: ein fallender Ton schwillt an, dann ein tiefer Schlag und ein
    /// nachklingender hoher Zweiklang.
    public static AudioClip TimeStop() => Make("Zeitstillstand", 3.2f, (n, d, r) =>
    {
        var low = new Band(48f, 1.5f);
        float phase = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate; float x = Noise(r);
            // Cubic swell up to 0.9 s, then the swept tone stops at once as the blow begins.
            float swell = t < 0.9f ? Mathf.Pow(t / 0.9f, 3f) : 0f;
            // Sweep from 900 to 120 Hz over 0.9 s; phase accumulates in radians.
            float f = Mathf.Lerp(900f, 120f, Mathf.Clamp01(t / 0.9f));
            phase += 2 * Mathf.PI * f / Rate;
            float drone = (Mathf.Sin(phase) * 0.4f + x * 0.3f) * swell;
            if (t >= 0.9f)
            {
                float k = t - 0.9f;
                // At 0.9 s a 48 Hz noise thump plus a decaying 41 Hz sine.
                drone += low.Step(x) * 8f * Mathf.Exp(-k * 3f) + Mathf.Sin(2 * Mathf.PI * 41 * k) * Mathf.Exp(-k * 1.2f) * 0.8f;
            }
            if (t >= 0.95f)
            {
                float k = t - 0.95f;
                // From 0.95 s an 880 Hz tone with a slightly detuned fifth above rings out slowly.
                drone += (Mathf.Sin(2 * Mathf.PI * 880 * k) + Mathf.Sin(2 * Mathf.PI * 1320.5f * k) * 0.5f) * 0.15f * Mathf.Exp(-k * 1.1f);
            }
            d[i] = drone;
        }
        return d;
    }, 0);

    /// <summary>
    /// Looping 3D source under parent; it never stops or destroys itself, so the caller owns the
    /// returned source.
    /// </summary>
    public static AudioSource Loop(AudioClip clip, Transform parent, Vector3 pos, float volume, float maxDistance)
    {
        var go = new GameObject("SelteRel_Schleife_" + clip.name);
        // Parent is set first, then the world position, so the loop follows the parent from that
        // spot.
        go.transform.SetParent(parent, false); go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        // Scaled by Plugin.Vol only, without Plugin.MahrVolume and without clamping.
        src.clip = clip; src.loop = true; src.volume = volume * Plugin.Vol;
        src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1f; src.maxDistance = maxDistance;
        src.dopplerLevel = 0f;
        src.Play(); return src;
    }

    /// <summary>
    /// One-shot source at a world position, not parented; mahr adds the MahrVolume factor.
    /// </summary>
    public static AudioSource Play(AudioClip clip, Vector3 pos, float volume, bool spatial = true, float pitch = 1f, float maxDistance = 16f, bool mahr = true)
    {
        if (clip == null) return null;
        var go = new GameObject("SelteRel_Ton_" + clip.name);
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        // Clamped to 0..1 after both volume factors.
        src.volume = Mathf.Clamp01(volume * (mahr ? Plugin.MahrVolume.Value : 1f) * Plugin.Vol);
        src.pitch = pitch; src.spatialBlend = spatial ? 1f : 0f;
        src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1f; src.maxDistance = maxDistance;
        src.dopplerLevel = 0f;
        src.Play();
        // Lifetime is clip length over pitch plus 0.2 s: a 1.2 s clip at pitch 2 lives 0.8 s;
        // pitches below 0.1 count as 0.1.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        return src;
    }

    // Resonanter Bandpass zweiter Ordnung.
    class Band
    {
        /// <summary>
        /// Output history; each instance must be fed one continuous stream, and a new one starts
        /// silent.
        /// </summary>
        float y1, y2;
        readonly float a1, a2, g;

        public Band(float freq, float q)
        {
            // Center frequency in radians per sample; 1800 Hz gives about 0.513.
            float w = 2f * Mathf.PI * freq / Rate;
            // Pole radius: a higher q keeps it closer to 1 and the ring longer; 1800 Hz with q 3
            // gives about 0.918.
            float decay = Mathf.Exp(-w / (2f * q));
            // Two-pole resonator with poles at radius decay and angle w; g = 1 - decay scales the
            // input down as the resonance sharpens.
            a1 = 2f * decay * Mathf.Cos(w); a2 = -decay * decay; g = 1f - decay;
        }

        public float Step(float x)
        {
            // Recursive step: output is the scaled input plus the two previous outputs weighted by
            // the pole coefficients.
            float y = g * x + a1 * y1 + a2 * y2;
            y2 = y1; y1 = y;
            return y;
        }
    }
}
