/*
 * Builds and caches procedural textures (a galaxy sky, a curtain, a crescent mask, a lit moon
 * disc), spawns particle and trail effects under a given parent, and creates a water material and
 * two kinds of mesh. Each texture getter fills a Color array pixel by pixel, uploads it once with
 * mipmaps and keeps it in a static field, so later calls return the same object while it exists.
 * Noise3, Fbm and Hash supply the randomness for the galaxy and the moon. The particle methods
 * configure a stopped system and then play it. ShootingStar hands its object to the nested Mover,
 * which moves it and later destroys it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace SelteRel
{
    internal static class OracleArt
    {
        /// <summary>
        /// Texture caches shared by all callers; each stays null until its getter runs for the
        /// first time.
        /// </summary>
        static Texture2D nebula, curtain, crescent, moon;

        /// <summary>
        /// Averages three 2D Perlin samples taken on different axis pairs, so it varies along all
        /// three axes. The fixed offsets keep the three planes from repeating one pattern. The
        /// result stays roughly in 0..1.
        /// </summary>
        static float Noise3(Vector3 p)
        {
            return (Mathf.PerlinNoise(p.x, p.y) + Mathf.PerlinNoise(p.y + 31.7f, p.z)
                + Mathf.PerlinNoise(p.z + 57.3f, p.x + 11.1f)) / 3f;
        }

        /// <summary>
        /// Fractal sum: each octave doubles the frequency (factor 2.03) and halves the weight.
        /// Dividing by the summed weights n keeps the result in Noise3's range whatever the octave
        /// count; for 3 octaves n = 0.5 + 0.25 + 0.125 = 0.875. With 0 octaves this is 0/0.
        /// </summary>
        static float Fbm(Vector3 p, int octaves)
        {
            float v = 0f, a = 0.5f, n = 0f;
            for (int o = 0; o < octaves; o++)
            {
                v += Noise3(p) * a;
                n += a;
                p *= 2.03f;
                a *= 0.5f;
            }
            return v / n;
        }

        // Fester Zufallswert in [0,1] aus ganzzahligen Koordinaten.
        static float Hash(int x, int y)
        {
            // The multiplications are meant to wrap around, so unchecked keeps them from throwing
            // in a checked build; negative coordinates also pass through the uint cast.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                // Dividing by 2^32 maps the 32-bit hash to [0,1), never reaching 1. Equal
                // coordinate pairs always give equal values.
                return (h ^ (h >> 16)) / 4294967296f;
            }
        }

        /// <summary>Galaxie auf einer Sphäre: Nebel-Wolken in mehreren Farben, Sterndichte
        /// nimmt zur Milchstraßen-Fläche hin zu.</summary>
        public static Texture2D Nebula()
        {
            if (nebula != null)
            {
                return nebula;
            }
            // Equirectangular 2:1 map: x spans 360° of longitude and y spans 180° of latitude.
            int w = 768, h = 384;
            var px = new Color[w * h];
            Vector3 milky = new Vector3(0.35f, 1f, 0.2f).normalized;
            for (int y = 0; y < h; y++)
            {
                // Latitude runs from -π/2 on row 0 to +π/2 on the last row. Longitude below
                // divides by w rather than w-1, so column w-1 stops one step short of column 0 and
                // the Repeat wrap joins without a doubled column.
                float lat = (y / (float)(h - 1) - 0.5f) * Mathf.PI;
                for (int x = 0; x < w; x++)
                {
                    float lon = x / (float)w * Mathf.PI * 2f;
                    // Unit direction on the sphere. Sampling the noise in 3D at this point,
                    // instead of at (x, y), avoids a seam at the wrap and stretching at the poles.
                    var dir = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    Vector3 q = dir * 2.2f + new Vector3(5f, 5f, 5f);
                    // Domain warp: three Fbm lookups at different offsets form a vector that bends
                    // the final detail lookup, which turns round blobs into streaky clouds.
                    Vector3 warp = new Vector3(Fbm(q, 3), Fbm(q + new Vector3(4.2f, 1.3f, 2.7f), 3),
                        Fbm(q + new Vector3(1.7f, 9.2f, 3.1f), 3));
                    float detail = Fbm(q + warp * 2.4f, 4);
                    // Gaussian in the distance from the plane perpendicular to milky: 1 on the
                    // band, exp(-1) ≈ 0.37 at a dot of 0.32, and near 0 beyond about 0.7.
                    float band = Mathf.Exp(-Mathf.Pow(Vector3.Dot(dir, milky) / 0.32f, 2f));
                    // Detail below 0.46 gives no cloud, and full cloud is reached at about 0.91.
                    // Away from the band clouds keep only 20% of their strength.
                    float cloud = Mathf.Clamp01((detail - 0.46f) * 2.2f) * (0.2f + 0.8f * band);
                    // Zwei Farben fließen ineinander, dazu in der Milchstraße ein warmer Ton.
                    float hue = Fbm(q * 0.7f + new Vector3(9f, 2f, 4f), 2);
                    Color cloudCol = Color.Lerp(new Color(0.20f, 0.12f, 0.38f), new Color(0.08f, 0.16f, 0.42f),
                        Mathf.SmoothStep(0.35f, 0.65f, hue));
                    // The warm tone appears only where hue exceeds 0.68, reaches full weight at
                    // 0.93, and is scaled by band so it stays inside the Milky Way.
                    cloudCol = Color.Lerp(cloudCol, new Color(0.55f, 0.42f, 0.30f), Mathf.Clamp01((hue - 0.68f) * 4f) * band * 0.6f);
                    Color col = new Color(0.006f, 0.006f, 0.02f) + cloudCol * cloud * 0.7f
                        + new Color(0.2f, 0.2f, 0.35f) * band * 0.08f;
                    // Sterne: mehr in der Milchstraße, ein paar sehr helle mit Schimmer
                    float r = Hash(x, y);
                    // Bright stars take the top 0.35% of hash values everywhere. Dim stars take
                    // the range from cut to thresh: 0.9965 − 0.988 = 0.85% of pixels on the band
                    // (band = 1), but only 0.9965 − 0.996 = 0.05% off it (band = 0).
                    float thresh = 0.9965f;
                    float cut = 0.988f + 0.008f * (1f - band);
                    if (r > thresh)
                    {
                        // bright runs from 0 to 1, so the star colour is scaled by 0.5 to 2.0.
                        // Hash(y, x) swaps the coordinates to draw a second value that picks
                        // between blue-white and warm.
                        float bright = (r - thresh) / (1f - thresh);
                        col += Color.Lerp(new Color(0.7f, 0.8f, 1f), new Color(1f, 0.9f, 0.7f), Hash(y, x))
                            * (0.5f + 1.5f * bright);
                    }
                    else if (r > cut)
                    {
                        col += new Color(0.5f, 0.55f, 0.7f) * 0.25f;
                    }
                    // Adding colours also adds their alpha, so alpha is forced back to 1.
                    col.a = 1f;
                    px[y * w + x] = col;
                }
            }
            // Created with a mip chain; Apply(true) uploads the pixels and rebuilds the mips from
            // level 0.
            nebula = new Texture2D(w, h, TextureFormat.RGBA32, true);
            nebula.wrapMode = TextureWrapMode.Repeat;
            nebula.filterMode = FilterMode.Bilinear;
            nebula.name = "SelteRel_Galaxie";
            nebula.SetPixels(px);
            nebula.Apply(true);
            return nebula;
        }

        /// <summary>Vorhang: nachtblaue Falten mit goldenem Saum, zum Rand hin durchsichtig.</summary>
        public static Texture2D Curtain()
        {
            if (curtain != null)
            {
                return curtain;
            }
            // Rows are filled from the bottom (v = 0) upward, so the trim bands at small v form
            // the lower hem.
            int w = 192, h = 288;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)(w - 1); // quer, wird gespiegelt
                    float v = y / (float)(h - 1); // hoch
                    // About 26 radians across the width give roughly four folds, and the sine term
                    // in v makes the folds waver with height.
                    float sy = u * 26f + Mathf.Sin(v * 3.2f + u * 2f) * 1.2f;
                    float fold = 0.5f + 0.5f * Mathf.Sin(sy);
                    // Raising the clamped sine to the 12th power keeps only narrow peaks, which
                    // become thin sheen lines offset from the fold centres.
                    float hi = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(sy + 0.9f)), 12f);
                    // Nachtblauer Stoff mit zartem Glanz.
                    Color col = Color.Lerp(new Color(0.020f, 0.020f, 0.06f), new Color(0.10f, 0.10f, 0.26f), fold);
                    col += new Color(0.35f, 0.35f, 0.55f) * hi * 0.35f;
                    // Goldene Streifen unten und an den Seiten.
                    float xm = Mathf.Min(u, 1f - u);
                    // Bottom trim: a wide stripe at v = 0.045 and a thin one at 0.070. Side trim:
                    // stripes at 0.035 and 0.055 from each edge. Max merges overlapping stripes
                    // without summing them.
                    float trim = Mathf.Max(Band(v, 0.045f, 0.008f), Band(v, 0.070f, 0.004f));
                    trim = Mathf.Max(trim, Mathf.Max(Band(xm, 0.035f, 0.007f), Band(xm, 0.055f, 0.0035f)));
                    col = Color.Lerp(col, new Color(0.85f, 0.65f, 0.32f) * (0.75f + 0.25f * fold), trim);
                    // Nach außen ausblenden; in die Mitte hin voll da.
                    float keep = Mathf.Clamp01(xm * 40f) * Mathf.Clamp01((1f - v) * 12f);
                    col.a = keep * 0.97f;
                    px[y * w + x] = col;
                }
            }
            curtain = new Texture2D(w, h, TextureFormat.RGBA32, true);
            // Clamp stops bilinear filtering from mixing opposite edges, which would bleed the
            // faded border into the visible cloth.
            curtain.wrapMode = TextureWrapMode.Clamp;
            curtain.name = "SelteRel_Vorhang";
            curtain.SetPixels(px);
            curtain.Apply(true);
            return curtain;
        }

        /// <summary>
        /// Triangular peak: 1 at `at`, falling linearly to 0 at a distance of `half`. For example,
        /// Band(0.05, 0.045, 0.008) = 1 − 0.005/0.008 = 0.375.
        /// </summary>
        static float Band(float x, float at, float half)
        {
            return Mathf.Clamp01(1f - Mathf.Abs(x - at) / half);
        }

        /// <summary>Sichel-Maske (weiß auf transparent): Kreis minus versetztem Kreis.</summary>
        public static Texture2D Crescent()
        {
            if (crescent != null)
            {
                return crescent;
            }
            // Coordinates below are centred, running from −0.5 to 0.5. outer is positive inside a
            // circle of radius 0.42, and inner is positive outside a circle of radius 0.34 centred
            // at (0.16, 0.07). Their minimum is positive only in the crescent between them.
            int r = 128;
            var px = new Color[r * r];
            for (int y = 0; y < r; y++)
            {
                for (int x = 0; x < r; x++)
                {
                    float fx = x / (float)(r - 1) - 0.5f, fy = y / (float)(r - 1) - 0.5f;
                    float outer = 0.42f - Mathf.Sqrt(fx * fx + fy * fy);
                    float ox = fx - 0.16f, oy = fy - 0.07f;
                    float inner = Mathf.Sqrt(ox * ox + oy * oy) - 0.34f;
                    // Scaling the signed distance by r·0.9 ≈ 115 makes alpha climb from 0 to 1
                    // over about 1/115 of the width, roughly one texel, which gives an antialiased
                    // rim.
                    float a = Mathf.Clamp01(Mathf.Min(outer, inner) * r * 0.9f);
                    px[y * r + x] = new Color(1f, 1f, 1f, a);
                }
            }
            crescent = new Texture2D(r, r, TextureFormat.RGBA32, true);
            crescent.wrapMode = TextureWrapMode.Clamp;
            crescent.name = "SelteRel_Sichel";
            crescent.SetPixels(px);
            crescent.Apply(true);
            return crescent;
        }

        /// <summary>Scheibe mit feinen Kratern, von links beleuchtet, mit weichem Schein ringsum.</summary>
        public static Texture2D Moon()
        {
            if (moon != null)
            {
                return moon;
            }
            // The lit disc fills radius 0.30 of the texture, and the glow takes the margin beyond
            // it.
            int res = 512;
            var px = new Color[res * res];
            // Light from the left (−x), a little from above and toward the viewer.
            Vector3 light = new Vector3(-0.92f, 0.28f, 0.28f).normalized;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float fx = x / (float)(res - 1) - 0.5f, fy = y / (float)(res - 1) - 0.5f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    Color col = new Color(0, 0, 0, 0);
                    // Schein um die Scheibe.
                    float glow = Mathf.Exp(-Mathf.Pow(Mathf.Max(0f, r - 0.30f) / 0.07f, 2f)) * 0.35f
                        + Mathf.Exp(-Mathf.Max(0f, r - 0.30f) / 0.12f) * 0.12f;
                    if (r < 0.30f)
                    {
                        // Height of a hemisphere of radius 0.30: 1 at the centre, 0 at the rim.
                        // Together with the scaled x and y it forms the surface normal used for
                        // lighting.
                        float z = Mathf.Sqrt(1f - (r / 0.30f) * (r / 0.30f));
                        var n = new Vector3(fx / 0.30f, fy / 0.30f, z);
                        // SmoothStep over −0.05 to 0.20 gives a soft terminator instead of a hard
                        // cut where the normal turns away from the light.
                        float lit = Mathf.SmoothStep(-0.05f, 0.20f, Vector3.Dot(n, light));
                        float tex = Mathf.PerlinNoise(fx * 7f + 3f, fy * 7f + 1f) * 0.6f
                            + Mathf.PerlinNoise(fx * 19f, fy * 19f) * 0.4f;
                        // The two noise octaves map to a brightness factor between 0.72 and 1,
                        // which makes darker plains.
                        float mare = 0.72f + 0.28f * Mathf.SmoothStep(0.35f, 0.65f, tex);
                        // Einzelne Krater: dunkle Mulden mit hellem Ring.
                        float crater = 0f;
                        // 14 craters with fixed centres within ±0.25 of the middle and radii from
                        // 0.012 to 0.047, taken from Hash, so every build looks the same. Inside a
                        // crater (t < 1) brightness drops by up to 0.12 at its centre. Between t =
                        // 1 and 1.25 a rim adds 0.08 at t = 1, falling to 0.
                        for (int c = 0; c < 14; c++)
                        {
                            float cx = (Hash(c, 7) - 0.5f) * 0.5f, cy = (Hash(7, c) - 0.5f) * 0.5f;
                            float rad = 0.012f + Hash(c, c) * 0.035f;
                            float t = Mathf.Sqrt((fx - cx) * (fx - cx) + (fy - cy) * (fy - cy)) / rad;
                            if (t < 1.25f)
                            {
                                crater += t < 1f ? -0.12f * (1f - t * t) : 0.08f * (1.25f - t) * 4f;
                            }
                        }
                        mare = Mathf.Clamp01(mare + crater);
                        // The factor (0.55 + 0.45·z) darkens the limb to 55% at the rim.
                        Color surf = new Color(0.98f, 0.92f, 0.80f) * mare * (0.55f + 0.45f * z);
                        // The unlit side keeps a dim blue tint that still shows the mare pattern.
                        col = Color.Lerp(new Color(0.10f, 0.12f, 0.22f) * mare, surf, lit);
                        // edge rises from 0 at the rim to 1 about 1/(res·0.8) ≈ 0.0024 inward, a
                        // little over one texel. The Lerp below blends the glow colour into the
                        // surface over that ring, so the disc has no hard edge.
                        float edge = Mathf.Clamp01((0.30f - r) * res * 0.8f);
                        col.a = edge;
                        col = Color.Lerp(new Color(glow, glow * 0.95f, glow * 0.85f, glow), new Color(col.r, col.g, col.b, 1f), edge);
                    }
                    else
                    {
                        // Outside the disc both colour and alpha scale with glow, so the halo
                        // fades to fully transparent.
                        col = new Color(0.90f, 0.85f, 0.75f, 1f) * glow;
                    }
                    px[y * res + x] = col;
                }
            }
            moon = new Texture2D(res, res, TextureFormat.RGBA32, true);
            moon.wrapMode = TextureWrapMode.Clamp;
            moon.name = "SelteRel_Mond";
            moon.SetPixels(px);
            moon.Apply(true);
            return moon;
        }

        /// <summary>Dunst-Ring, der langsam aufsteigt.</summary>
        public static void HemMist(Transform parent, Vector3 localPos)
        {
            // Local position is relative to parent, because SetParent keeps local values when
            // worldPositionStays is false.
            var go = new GameObject("Saumdunst");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears the newly added system before its modules are set; some main-module
            // settings can be changed only while the system is not playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.10f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.2f, 4.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.22f, 0.24f, 0.50f, 0.16f), new Color(0.35f, 0.32f, 0.60f, 0.12f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // At 9 particles per second and up to 7 s of life, about 63 could be alive at once, so
            // this cap of 60 can trim the peak slightly.
            main.maxParticles = 60;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var em = ps.emission;
            em.rateOverTime = 9f;
            var shape = ps.shape;
            // Rotating the circle 90° about x lays it flat in the horizontal plane. A
            // radiusThickness of 0.4 emits from the outer 40% of the radius, which gives a ring.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 2.6f;
            shape.radiusThickness = 0.4f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // x and z also get two-constant curves so all three axes use the same curve mode as y,
            // which the velocity module expects.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.15f, 0.40f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first quarter of life, eases to 0.7 by 60%, and fades out at
            // the end, so particles never pop in or out.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.7 to 1.4 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = ShadowArt.SpriteMat(Vfx.Dot, Color.white);
            r.maxParticleSize = 1.5f;
            ps.Play();
            // 24 steps of 0.25 s pre-run 6 s, close to the 7 s maximum lifetime, so the ring is
            // already full when first seen. Simulate leaves the system paused, hence the second
            // Play.
            for (int i = 0; i < 24; i++)
            {
                ps.Simulate(0.25f, true, false);
            }
            ps.Play();
        }

        // ---- Sternenhimmel ----------------------------------------------------

        /// <summary>Sterne auf einer Kugelschale, einmal ausgestoßen und danach stehend.</summary>
        public static Transform Stars(Transform parent, Vector3 center, float radius, int count, float minSize, float maxSize)
        {
            var go = new GameObject("Sterne");
            go.transform.SetParent(parent, false);
            // Sets the world position, not the local one, so the shell is centred on center
            // whatever the parent's transform.
            go.transform.position = center;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // With looping and emission off, the single burst below is the only source, and a
            // lifetime of 100000 s keeps the stars for about 28 hours.
            main.startLifetime = 100000f;
            main.startSpeed = 0f;
            // Größe wächst mit dem Radius der Kugelschale.
            main.startSize = new ParticleSystem.MinMaxCurve(minSize * radius / 100f, maxSize * radius / 100f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.80f, 1f), new Color(1f, 0.88f, 0.70f));
            // The cap equals count, so the burst below fits exactly.
            main.maxParticles = count;
            // World simulation space keeps the stars in place if the parent moves after they are
            // emitted.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.enabled = false;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // A thickness of 0 places every star on the shell surface, not inside it.
            shape.radiusThickness = 0f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Vfx.Additive(Vfx.Glow);
            // Caps each star at 5% of the screen size so that close stars stay points.
            r.maxParticleSize = 0.05f;
            ps.Emit(count);
            // The transform is returned so the caller can move or destroy the shell.
            return go.transform;
        }

        /// <summary>Dunst-Kranz am Rand des Kreises – diffus, langsam, fast unsichtbar.</summary>
        public static void EdgeMist(Transform parent, Vector3 center, float radius)
        {
            var go = new GameObject("Dunst");
            go.transform.SetParent(parent, false);
            // Placed 1.5 units above center in world space.
            go.transform.position = center + Vector3.up * 1.5f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 14f;
            main.startSpeed = 0.3f;
            main.startSize = new ParticleSystem.MinMaxCurve(10f, 18f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.35f, 0.30f, 0.70f, 0.07f), new Color(0.20f, 0.30f, 0.80f, 0.10f));
            main.maxParticles = 120;
            var em = ps.emission;
            em.rateOverTime = 8f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // The ring sits 6 units outside the given radius and emits from its outer 15%.
            shape.radius = radius + 6f;
            shape.radiusThickness = 0.15f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = ShadowArt.SpriteMat(Vfx.Dot, Color.white);
            r.maxParticleSize = 2f;
            ps.Play();
            // 60 steps of 0.25 s pre-run 15 s, longer than the 14 s lifetime, so the mist starts
            // in its steady state of about 8 × 14 = 112 particles, under the cap of 120.
            for (int i = 0; i < 60; i++)
            {
                ps.Simulate(0.25f, true, false);
            }
            ps.Play();
        }

        /// <summary>Eine schnelle Licht-Bahn – nach kurzer Zeit von selbst weg.</summary>
        public static void ShootingStar(Transform parent, Vector3 start, Vector3 velocity)
        {
            var go = new GameObject("Sternschnuppe");
            go.transform.SetParent(parent, false);
            go.transform.position = start;
            // The trail keeps 0.5 s of path, tapering from a width of 1.2 to 0 and from warm white
            // to transparent violet.
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = 0.5f;
            tr.startWidth = 1.2f;
            tr.endWidth = 0f;
            tr.sharedMaterial = Vfx.Additive(Vfx.Dot);
            tr.startColor = new Color(1f, 0.95f, 0.85f, 1f);
            tr.endColor = new Color(0.6f, 0.5f, 1f, 0f);
            tr.shadowCastingMode = ShadowCastingMode.Off;
            // Mover moves the object by velocity every frame and destroys it 1.4 s later, which
            // also removes the trail.
            go.AddComponent<Mover>().Init(velocity, 1.4f);
        }

        // ---- Wasseroberfläche mit Reflexionen ---------------------------------

        /// <summary>Halb durchsichtiges, spiegelglattes Standard-Material für Wasser; ohne
        /// Standard-Shader ein halb durchsichtiges Sprite-Material.</summary>
        public static Material Water()
        {
            // Without the standard shader, a semi-transparent sprite material is returned instead.
            var shader = ShadowStyle.StandardShader;
            if (shader == null)
            {
                return ShadowArt.SpriteMat(null, new Color(0.03f, 0.05f, 0.14f, 0.50f));
            }
            var m = new Material(shader) { name = "SelteRel_Wasser" };
            // Halb durchsichtig: Wasser vor allem als reflektierender Schein.
            m.color = new Color(0.025f, 0.040f, 0.120f, 0.50f);
            // Mode 3 together with premultiplied blending (One, OneMinusSrcAlpha), no depth
            // writes, the _ALPHAPREMULTIPLY_ON keyword and queue 3000 reproduces the Standard
            // shader's transparent mode. Setting _Mode alone would not change the blend state, so
            // every line is needed.
            m.SetFloat("_Mode", 3f);
            m.SetInt("_SrcBlend", (int)BlendMode.One);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            // Near-maximum smoothness makes the surface mirror-like, so reflections dominate its
            // look.
            m.SetFloat("_Glossiness", 0.97f);
            m.SetFloat("_Metallic", 0.15f);
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>Eine einzelne Scheibe (flach, auf y=0) für die Wasserfläche.</summary>
        public static Mesh Disc(float radius, int segments)
        {
            // Triangle fan: vertex 0 is the centre, and vertices 1..segments lie on the rim. Every
            // vertex has an up normal.
            var vert = new Vector3[segments + 1];
            var uvs = new Vector2[segments + 1];
            var normals = new Vector3[segments + 1];
            var tri = new int[segments * 3];
            vert[0] = Vector3.zero;
            uvs[0] = new Vector2(0.5f, 0.5f);
            normals[0] = Vector3.up;
            for (int s = 0; s < segments; s++)
            {
                float a = s * Mathf.PI * 2f / segments;
                vert[s + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                // Maps the disc into the unit UV square, with the centre at (0.5, 0.5) and the rim
                // touching the square's edges.
                uvs[s + 1] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
                normals[s + 1] = Vector3.up;
                tri[s * 3] = 0;
                // Links each rim vertex to the next; the modulo wraps the last segment back to
                // vertex 1, closing the fan.
                tri[s * 3 + 1] = (s + 1) % segments + 1;
                tri[s * 3 + 2] = s + 1;
            }
            var m = new Mesh { name = "SelteRel_Scheibe" };
            m.vertices = vert;
            m.uv = uvs;
            m.normals = normals;
            m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Rotationskörper aus Profilpunkten (x = Abstand von der Achse, y = Höhe).</summary>
        public static Mesh Lathe(Vector2[] profile, int segments)
        {
            int rings = profile.Length;
            // Each ring gets one extra vertex at angle 2π that repeats the first position, so u
            // can run from 0 to 1 without wrapping at the seam.
            int stride = segments + 1;
            var vert = new Vector3[rings * stride];
            var uvs = new Vector2[rings * stride];
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < stride; s++)
                {
                    float a = s * Mathf.PI * 2f / segments;
                    vert[r * stride + s] = new Vector3(Mathf.Cos(a) * profile[r].x, profile[r].y, Mathf.Sin(a) * profile[r].x);
                    // v runs from 0 on the first profile point to 1 on the last, which needs at
                    // least two points.
                    uvs[r * stride + s] = new Vector2(s / (float)segments, r / (float)(rings - 1));
                }
            }
            var tris = new List<int>();
            for (int r = 0; r < rings - 1; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // a0/a1 are neighbours on ring r, and b0/b1 are the matching vertices on ring
                    // r+1. Each quad is split into two triangles with the same winding.
                    int a0 = r * stride + s, a1 = r * stride + s + 1;
                    int b0 = (r + 1) * stride + s, b1 = (r + 1) * stride + s + 1;
                    tris.Add(a0);
                    tris.Add(b0);
                    tris.Add(a1);
                    tris.Add(a1);
                    tris.Add(b0);
                    tris.Add(b1);
                }
            }
            var m = new Mesh { name = "SelteRel_Drehkoerper" };
            m.vertices = vert;
            m.uv = uvs;
            // Die Flächen müssen nach außen zeigen, sonst wird die Windung der Dreiecke umgedreht.
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            var normals = m.normals;
            // Sums how far the computed normals point away from the axis. A negative total means
            // the profile's order made the faces point inward, so every triangle's last two
            // indices are swapped and the normals are recomputed. Either profile order thus gives
            // outward faces.
            float sign = 0f;
            for (int i = 0; i < vert.Length; i++)
            {
                sign += Vector3.Dot(normals[i], new Vector3(vert[i].x, 0f, vert[i].z));
            }
            if (sign < 0f)
            {
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int t = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = t;
                }
                m.SetTriangles(tris, 0);
                m.RecalculateNormals();
            }
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Moves its object at a constant velocity and destroys it once Time.time passes the end
        /// time set in Init. If Init is never called, until stays 0 and the object is destroyed on
        /// its first Update.
        /// </summary>
        sealed class Mover : MonoBehaviour
        {
            Vector3 vel;
            float until;

            public void Init(Vector3 v, float life)
            {
                vel = v;
                until = Time.time + life;
            }

            void Update()
            {
                transform.position += vel * Time.deltaTime;
                if (Time.time > until)
                {
                    Destroy(gameObject);
                }
            }
        }
    }
}
