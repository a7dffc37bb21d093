/*
 * Builds a ritual altar and runs its countdown. Altar.Build creates the GameObject, and Make
 * assembles the plate, rim, sigil quad, 24 rune quads, an ember particle system, a point light and
 * a looping drone. Update then times how long the eligible player stands on the altar, and after
 * 15 seconds the local player calls BossState.Instance.SealPact. When PactedActor turns
 * non-negative, a flash starts that Update and LateUpdate fade out together. AltarLook supplies
 * the procedural meshes, textures and materials, and its textures are painted once and cached in
 * static fields.
 */
using UnityEngine;

namespace SelteRel
{
    /// <summary>
    /// Der Pakt-Altar - ein Ritual mit eigenstaendiger Atmosphaere: Sockelplatte mit
    /// Rand, ein glimmendes Siegel aus Ringen und Stern, ein Band aus 24 Runen,
    /// ruhende Glut im Plattenrand, Licht und Brummton.
    /// </summary>
    internal class Altar : MonoBehaviour
    {
        /// <summary>
        /// Seconds on the altar needed to seal, and also the divisor that turns progress into the
        /// 0..1 value t that drives every effect in Update.
        /// </summary>
        private const float Seconds = 15f;
        /// <summary>
        /// Used only as a horizontal XZ distance; the vertical allowance is a separate 1.5 in
        /// Update.
        /// </summary>
        internal const float Radius = 0.8f;
        internal const int Runes = 24;                  // 15-Grad-Schritte rund um das Siegel
        /// <summary>
        /// Seconds the candidate has stood within reach without a break; any frame outside resets
        /// it to zero rather than letting it decay.
        /// </summary>
        private float progress;
        /// <summary>
        /// Sealing flash strength: set to 1 when the pact appears and lowered by 0.7 per second, so
        /// it lasts about 1.43 s.
        /// </summary>
        private float flash;
        /// <summary>
        /// Limits Sounds.Enter to one play per altar, even if the pact is cleared and sealed again;
        /// the flash and burst have no such limit.
        /// </summary>
        private bool sealedShown;
        /// <summary>
        /// Pact state from the previous frame; Make seeds it from BossState, so an altar built
        /// after sealing does not flash at once.
        /// </summary>
        private bool wasPacted;
        private Material sigilMat, runeDim, runeLit;
        private readonly System.Collections.Generic.List<Renderer> runes = new System.Collections.Generic.List<Renderer>();
        private Light glow;
        private ParticleSystem embers;
        private AudioSource drone;
        /// <summary>
        /// Marks that the one-off glitch and shake of the current flash have fired; LateUpdate
        /// clears it when flash reaches zero.
        /// </summary>
        private bool flashStarted;

        /// <summary>
        /// Parents without keeping world position, then places the altar at the world point at, so
        /// it lands there whatever root's transform is.
        /// </summary>
        internal static Altar Build(Transform root, Vector3 at, Material template, int layer)
        {
            var go = new GameObject("Paktaltar");
            go.transform.SetParent(root, false);
            go.transform.position = at;
            var altar = go.AddComponent<Altar>();
            altar.Make(template, layer);
            return altar;
        }

        private void Make(Material template, int layer)
        {
            // Schwarze Nicht-Metaloberflaeche: glueht, ohne eine Lichtquelle zu sein.
            var ritual = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            ritual.color = new Color(0.12f, 0.07f, 0.065f);
            var rim = new Material(ritual) { color = new Color(0.07f, 0.04f, 0.04f) };

            // Sockelplatte + Randsockel sind die massiven Teile,
            // alles Gravierte liegt flach darauf.
            const float plate = 0.90f;
            Solid("Platte", MeshKit.Ring(0, plate, 0.025f, 48), ritual, layer);
            Solid("Rand", MeshKit.Ring(0.82f, plate, 0.045f, 48), rim, layer);

            // Das Zeichen selbst: alle drei Ringe, der Stern und die Knoten liegen
            // auf EINEM Siegel-Atlas, der als eine Glut-Platte steht.
            sigilMat = AltarLook.GlowMaterial(AltarLook.Sigil());
            // The quad is 1.64 wide and uses the whole texture, so a texture radius r lands at
            // 0.82·r in world units: the binding circle at 0.975 sits at about 0.80, inside the
            // rim, and the inner ring at 0.81 sits at about 0.66.
            Flat("Siegel", AltarLook.FlatQuad(1.64f, Vector2.zero, Vector2.one),
                Vector3.up * 0.027f, sigilMat, layer);

            // Runenband: Symbole aus dem Runen-Atlas im Kreis um das Siegel.
            // Dim/Lit sind zwei GETEILTE Materialien - Zustandswechsel mit maximal
            // zwei Instanzierungen statt eines Materials pro Rune.
            runeDim = AltarLook.GlowMaterial(AltarLook.RuneAtlas());
            // Both materials use the same cached atlas but are separate instances, so Update can
            // tint dim and lit independently and swap runes between them.
            runeLit = AltarLook.GlowMaterial(AltarLook.RuneAtlas());
            for (int i = 0; i < Runes; i++)
            {
                // Angle in radians; i = 6 gives π/2, a quarter turn.
                float ang = i / (float)Runes * Mathf.PI * 2f;
                // Each rune quad is 0.11 wide at radius 0.72, covering 0.665 to 0.775, between the
                // sigil's inner ring and binding circle, and sits 0.001 above the sigil quad;
                // RuneUv picks its atlas cell.
                var r = Flat("Rune " + i, AltarLook.FlatQuad(0.11f, AltarLook.RuneUv(i, out var sz), sz),
                    new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 0.72f + Vector3.up * 0.028f,
                    runeDim, layer);
                // Turns each rune by 90° minus its angle: rune 0 gets 90°, rune 6 gets 0°, so the
                // turn follows the rune around the circle.
                r.transform.localRotation = Quaternion.Euler(0, 90 - ang * Mathf.Rad2Deg, 0);
                // List order sets the order in which Update lights the runes.
                runes.Add(r);
            }

            // Die Glut glimmt IM Rand-Einschnitt.
            embers = AltarLook.Embers(transform, layer);

            var lgo = new GameObject("Altarlicht");
            lgo.transform.SetParent(transform, false);
            lgo.transform.localPosition = new Vector3(0, 0.6f, 0);
            // Light and drone share one child 0.6 above the plate center.
            glow = lgo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1.0f, 0.08f, 0.03f);
            // Base range only; Update overwrites it every frame with 5 plus up to 6 during the
            // flash.
            glow.range = 5f;
            glow.shadows = LightShadows.None;

            drone = lgo.AddComponent<AudioSource>();
            drone.clip = Drone();
            drone.loop = true;
            drone.spatialBlend = 0.6f;
            drone.maxDistance = 15f;
            // Starts silent; Update fades the volume in and starts playback only once it is above
            // zero.
            drone.volume = 0f;

            wasPacted = BossState.Instance.PactedActor >= 0;
        }

        private void Solid(string name, Mesh mesh, Material mat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Like Solid, but placed at a local offset, ignores received shadows, and returns the
        /// renderer so rune materials can be swapped later.
        /// </summary>
        private Renderer Flat(string name, Mesh mesh, Vector3 local, Material mat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(transform, false);
            go.transform.localPosition = local;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        /// <summary>Tiefer Brummton 55Hz - ein an- und ausschwellender Drift.</summary>
        private static AudioClip Drone()
        {
            // Two seconds of mono at 22050 Hz, 44100 samples. Each factor is 2π times a pitch (55,
            // 58, 110.5 and 220 Hz, and 3 Hz for the flicker), and each completes a whole number
            // of cycles in 2 s (110, 116, 221, 440, 6), so the loop joins without a jump.
            const int rate = 22050, n = rate * 2;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // Peak amplitudes add up to 0.83, so the sum stays inside -1..1.
                d[i] = (0.35f * Mathf.Sin(345.5752f * t) +     // 55Hz
                        0.25f * Mathf.Sin(364.42474f * t) +    // 58Hz = 3Hz-Schwebung
                        0.15f * Mathf.Sin(694.292f * t) +      // etwas verstimmte Oktave
                        0.08f * Mathf.Sin(1382.3008f * t) * Mathf.Sin(18.849556f * t));   // Obertonflirren
            }
            // Each Make builds its own clip; the samples are written once through SetData.
            var c = AudioClip.Create("SelteRel_Ritual", n, 1, rate, false);
            c.SetData(d, 0);
            return c;
        }

        // ------------------------------------------------------------------
        // Ritual
        // ------------------------------------------------------------------

        // Der Altar zaehlt fuer den, der den Gast traegt.
        private static PlayerAvatar Candidate()
        {
            var s = BossState.Instance;
            // No one counts once a pact exists or while BossActor is negative. If the guest is
            // pulled the local player carries it; otherwise BossGuest's avatar is looked up, and a
            // negative BossGuest gives no candidate.
            if (s.PactedActor >= 0 || s.BossActor < 0) return null;
            if (OutOfBodyController.GuestPulled) return PlayerAvatar.instance;  // die Last des Gastes
            int g = OutOfBodyController.BossGuest;
            if (g < 0) return null;
            return SoulPlayers.AvatarOf(g);
        }

        private void Update()
        {
            var cand = Candidate();
            bool within = false;
            if (cand != null && !Acc.Get(cand, "isDisabled", false))
            {
                var rel = cand.transform.position - transform.position;
                // A horizontal distance below 0.8 and a height difference below 1.5; a disabled
                // candidate never counts.
                within = new Vector2(rel.x, rel.z).magnitude < Radius && Mathf.Abs(rel.y) < 1.5f;
            }
            // A single frame outside restarts the full 15 s.
            progress = within ? progress + Time.deltaTime : 0f;

            // Besiegeln erst NACH 15s auf dem Altar. Nur der lokale Spieler besiegelt.
            if (within && progress >= Seconds && cand == PlayerAvatar.instance)
                BossState.Instance.SealPact();

            // Besiegelung einmal FUEHLEN: Flash, Glutstoss, Klang.
            bool pactedNow = BossState.Instance.PactedActor >= 0;
            // Fires only on the frame the pact goes from absent to present, whether it was sealed
            // here or by another client.
            if (pactedNow && !wasPacted)
            {
                flash = 1f;
                if (embers != null) AltarLook.Burst(embers, 90);
                if (!sealedShown)
                {
                    sealedShown = true;
                    Sounds.Enter();
                }
            }
            wasPacted = pactedNow;
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 0.7f);

            // After 7.5 s on the altar t is 0.5.
            float t = Mathf.Clamp01(progress / Seconds);
            // Licht GLUEHT (Perlin), wird staerker je laenger sie sitzt,
            // und der Flash der Besiegelung laesst es aufblitzen.
            float pulse = Mathf.PerlinNoise(Time.time * (3f + t * 14f), 0.3f);
            // Idle intensity is 0.4; at t = 1 with pulse 0.5 it is 0.4 + 3·0.9 = 3.1, and a fresh
            // flash adds 8.
            glow.intensity = 0.4f + t * 3f * (0.4f + pulse) + flash * 8f;
            glow.range = 5f + flash * 6f;

            // Das Zeichen GLIMMT MIT: Grundglimmen dauerhaft, der Fortschritt
            // steigert es, der Aufblitz der Besiegelung reisst es hoch.
            float lit = Mathf.Max(t, flash);
            // Idle simmer swings between 0.27 and 0.43.
            float simmer = 0.35f + 0.08f * Mathf.Sin(Time.time * 1.3f);
            // lit blends the idle simmer toward 2.6·(0.75..1.25); the flash can drive it up even
            // at t = 0. Only the tint changes, since the sigil texture is white with its shape in
            // alpha.
            sigilMat.color = new Color(1f, 0.12f, 0.06f, 1f) * Mathf.Lerp(simmer, 2.6f * (0.75f + 0.5f * pulse), lit);

            // Runen zuenden der Reihe nach mit dem Fortschritt
            runeDim.color = new Color(0.7f, 0.06f, 0.04f, 1f) * (0.3f + 0.6f * flash);
            runeLit.color = new Color(1f, 0.3f, 0.12f, 1f) * (2.2f + 1.2f * Mathf.Sin(Time.time * 8f));
            for (int i = 0; i < runes.Count; i++)
            {
                // Rune i lights once i/24 <= t, so rune 0 lights as soon as t > 0 and at t = 0.5
                // runes 0..12 are lit; while flash exceeds 0.05, every rune is lit.
                var m = (t > 0 && i / (float)runes.Count <= t) || flash > 0.05f ? runeLit : runeDim;
                if (runes[i].sharedMaterial != m) runes[i].sharedMaterial = m;  // nur bei Wechsel setzen
            }

            if (embers != null)
            {
                var em = embers.emission;
                // The rate runs from 1.5 per second at rest to 71.5 at t = 1, with up to 40 more
                // during the flash; maxParticles caps the total at 300.
                em.rateOverTime = 1.5f + 70f * t + 40f * flash;
                var main = embers.main;
                main.startSpeedMultiplier = 0.3f + 1.2f * t;
            }

            // The target is 0 at rest and 0.08 to 0.58 during progress, scaled by Plugin.Vol;
            // MoveTowards allows a change of 1 per second, so volume fades. Pitch runs from 0.8 to
            // 1.7.
            float volTarget = t > 0 ? 0.08f + 0.5f * t : 0f;
            drone.volume = Mathf.MoveTowards(drone.volume, volTarget * Plugin.Vol, Time.deltaTime);
            drone.pitch = 0.8f + 0.9f * t;
            // Playback follows the faded volume, so the hum keeps playing until the fade-out
            // reaches 0.
            if (drone.volume > 0 && !drone.isPlaying) drone.Play();
            else if (drone.volume <= 0 && drone.isPlaying) drone.Stop();

            // Requested anew every frame, with strength rising to 1.5 at full progress.
            if (t > 0 && GameDirector.instance != null)
                GameDirector.instance.CameraShake.Shake(1.5f * t, 0.1f);
        }

        /// <summary>
        /// Das Aufblitzen der Besiegelung FUEHLEN: Glitch und Beben beim Start,
        /// danach roter Farbfilter, Bloom und Vignette, die mit dem Flash abklingen.
        /// </summary>
        private void LateUpdate()
        {
            // Clearing flashStarted here lets the next sealing fire the glitch and shake again.
            if (flash <= 0f) { flashStarted = false; return; }
            var cam = Camera.main;
            // With no main camera, or one farther than 20, nothing is shown; flashStarted stays
            // false, so a camera that comes close while flash is still above 0 still gets the
            // opening glitch.
            if (cam == null || Vector3.Distance(cam.transform.position, transform.position) > 20f) return;

            if (!flashStarted)
            {
                flashStarted = true;
                VanillaLook.GlitchLong();
                VanillaLook.Shake(4f, 0.6f);
            }

            // Flash 0.5 gives 0.25, so the effects drop off quickly toward the end.
            float h = flash * flash;   // steht lange, dann faellt es
            VanillaLook.Filter(new Color(1.8f, 0.55f, 0.45f), h);
            VanillaLook.Bloom(gameObject, 3f + 12f * h, 0.5f, 500, 6f, 2f);
            VanillaLook.Vignette(gameObject, new Color(0.5f, 0f, 0f), 0.25f + 0.35f * h, 0.6f, 500, 20f, 2f);
        }
    }

    // ----------------------------------------------------------------------
    // Vollstaendiges Look-Kit - alles lebt auf dem Altar selbst.
    // ----------------------------------------------------------------------

    internal static class AltarLook
    {
        private static Texture2D sigil, runeAtlas, dot;
        private const int AtlasCount = 8;   // Zeichen im Runen-Atlas

        /// <summary>Plane aus vier Vertices mit UV-Ausschnitt.</summary>
        public static Mesh FlatQuad(float size, Vector2 uvMin, Vector2 uvSize)
        {
            // The quad lies in local XZ at height 0, centered on the origin, and its triangle
            // order makes the normals point up. UV corners follow the vertex order, mapping the
            // square onto uvMin..uvMin+uvSize.
            float h = size / 2f;
            var m = new Mesh { name = "SelteRel_Flach" };
            m.vertices = new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) };
            m.uv = new[] { uvMin, uvMin + new Vector2(uvSize.x, 0), uvMin + uvSize, uvMin + new Vector2(0, uvSize.y) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Transparentes Glut-Material: die Form steckt im Alpha-Kanal
        /// der Textur, die Farbe setzt der Aufrufer.</summary>
        public static Material GlowMaterial(Texture2D tex)
        {
            // Sprites/Default, ersatzweise UI/Default.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // Queue 3000 is the transparent queue, so the glow draws after the opaque plate and
            // rim.
            return new Material(shader) { mainTexture = tex, renderQueue = 3000 };
        }

        /// <summary>
        /// Paints a white texture whose alpha comes from alpha(u, v) in 0..1 texture space;
        /// Apply(true) builds and uploads the mipmaps.
        /// </summary>
        private static Texture2D Paint(int w, int h, System.Func<float, float, float> alpha)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float a = 0;
                    for (int sy = 0; sy < 2; sy++)         // 2x2 SSAA: keine Treppenstufen
                        for (int sx = 0; sx < 2; sx++)
                            a += alpha((x + 0.25f + sx * 0.5f) / w, (y + 0.25f + sy * 0.5f) / h);
                    px[y * w + x] = new Color(1, 1, 1, Mathf.Clamp01(a / 4));
                }
            t.SetPixels(px);
            t.Apply(true);
            return t;
        }

        // Abstand zu einem Segment
        private static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            var ba = b - a;
            // Projects p onto the segment, clamps the projection to the ends, and measures to that
            // nearest point.
            return (p - a - ba * Mathf.Clamp01(Vector2.Dot(p - a, ba) / ba.sqrMagnitude)).magnitude;
        }

        /// <summary>
        /// Coverage ramps linearly across soft, centered on width: with width 0.012 and soft 0.004,
        /// a distance of 0.010 gives 1, 0.012 gives 0.5 and 0.014 gives 0. In the 512-wide sigil,
        /// 0.004 is about one pixel (2/512).
        /// </summary>
        private static float Stroke(float dist, float width, float soft = 0.004f)
            => Mathf.Clamp01((width - dist) / soft + 0.5f);

        /// <summary>Das Siegel: drei Ringe, ein Pentagramm mit kleinen Knoten an den
        /// Spitzen und ein Mittelkreis.</summary>
        public static Texture2D Sigil()
        {
            // Painted once; later calls, from any altar, get the same texture.
            if (sigil != null) return sigil;
            // Stern-Eckpunkte
            var star = new Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                // Vertices sit at 90° plus multiples of 72°, at radius 0.66.
                float a = Mathf.PI / 2 + i * Mathf.PI * 2 / 5;   // eine Spitze oben
                star[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.66f;
            }
            sigil = Paint(512, 512, (u, v) =>
            {
                var p = new Vector2(u * 2 - 1, v * 2 - 1);
                float r = p.magnitude;
                float s = Stroke(Mathf.Abs(r - 0.975f), 0.012f);   // der Kreis der Bindung
                s += Stroke(Mathf.Abs(r - 0.810f), 0.008f);         // innerer Ring
                s += Stroke(Mathf.Abs(r - 0.680f), 0.006f);         // innerster Ring
                for (int i = 0; i < 5; i++)                          // Pentagramm-Linien
                {
                    // Joining each vertex to the second one after it traces a pentagram; joining
                    // neighbors would give a pentagon.
                    s += Stroke(Seg(p, star[i], star[(i + 2) % 5]), 0.009f);
                    s += Stroke(Mathf.Abs((p - star[i]).magnitude - 0.06f), 0.005f);  // Knoten an Eckpunkten
                }
                s += Stroke(Mathf.Abs(r - 0.120f), 0.006f);         // Mittelkreis
                return s;
            });
            return sigil;
        }

        /// <summary>Der Runen-STREIFEN: acht Zeichen aus einem festen Zufallsstrom,
        /// je ein senkrechter Stamm und ein bis drei Querstriche.</summary>
        public static Texture2D RuneAtlas()
        {
            if (runeAtlas != null) return runeAtlas;
            // The fixed seed makes the glyphs the same on every run; the order of rng calls
            // decides every glyph, so adding or moving a call changes all glyphs after it.
            var rng = new System.Random(6661);
            var strokes = new System.Collections.Generic.List<Vector4>[AtlasCount];  // x0,y0,x1,y1 in -1..1
            for (int i = 0; i < AtlasCount; i++)
            {
                strokes[i] = new System.Collections.Generic.List<Vector4>();
                // c is -0.5, 0 or 0.5, so the stem stands at x = -0.25, 0 or 0.25 and runs from
                // -0.75 to 0.75.
                float c = rng.Next(3) * 0.5f - 0.5f;                   // Lage des Stamms
                strokes[i].Add(new Vector4(c * 0.5f, -0.75f, c * 0.5f, 0.75f));
                int bars = 1 + rng.Next(3);
                for (int k = 0; k < bars; k++)
                {
                    // Bar ends snap to a grid: x in {-0.45, 0, 0.45}, y in {-0.75, -0.25, 0.25,
                    // 0.75}.
                    Vector2 pt() => new Vector2((rng.Next(3) - 1) * 0.45f, (rng.Next(4) - 1.5f) * 0.5f);
                    var a = pt(); var b = pt();
                    // Ends closer than about 0.22 (0.05 squared) would make a dot, so b is pushed
                    // by (0.45, 0.5).
                    if ((a - b).sqrMagnitude < 0.05f) b = b + new Vector2(0.45f, 0.5f);
                    strokes[i].Add(new Vector4(a.x, a.y, b.x, b.y));
                }
            }
            // 512 by 64 splits into eight square cells of 64×64, one glyph each.
            runeAtlas = Paint(512, 64, (u, v) =>
            {
                // Min keeps the cell index within 0..7 should u reach 1.
                int i = Mathf.Min(AtlasCount - 1, Mathf.FloorToInt(u * AtlasCount));
                var p = new Vector2((u * AtlasCount - i) * 2 - 1, v * 2 - 1);   // -1..1 in der Zelle
                float s = 0;
                foreach (var st in strokes[i])
                    s += Stroke(Seg(p, new Vector2(st.x, st.y), new Vector2(st.z, st.w)), 0.10f, 0.05f);
                return s;
            });
            return runeAtlas;
        }

        /// <summary>UV-Block einer Rune im Streifen.</summary>
        public static Vector2 RuneUv(int index, out Vector2 size)
        {
            // 5 shares no factor with 8, so runes 0..7 use all eight glyphs once (3, 0, 5, 2, 7,
            // 4, 1, 6), and that order repeats three times across the 24 runes.
            int glyph = (index * 5 + 3) % AtlasCount;
            size = new Vector2(1f / AtlasCount, 1f);
            return new Vector2(glyph / (float)AtlasCount, 0f);
        }

        /// <summary>Glutpunkt mit WEICHEM Rand: quadratischer Abfall zur Kante.</summary>
        private static Texture2D Dot()
        {
            if (dot != null) return dot;
            dot = Paint(32, 32, (u, v) =>
            {
                float r = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                // r is 0 at the center and 1 at the edge midpoints; (1 - r)² gives 0.25 halfway
                // out and 0 at the corners.
                return Mathf.Pow(Mathf.Clamp01(1f - r), 2f);
            });
            return dot;
        }

        /// <summary>Stetiger Glut-Flug aus dem Plattenrand.</summary>
        public static ParticleSystem Embers(Transform parent, int layer)
        {
            var go = new GameObject("Glut") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, 0.04f, 0);
            go.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first, because settings such as duration cannot be
            // changed while it plays; Play at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.04f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(2.5f, 0.5f, 0.12f), new Color(2.0f, 0.15f, 0.05f));
            main.gravityModifier = -0.06f;
            // World space leaves emitted embers behind if the altar moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;

            var em = ps.emission;
            em.rateOverTime = 1.5f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;   // Ring am Plattenrand
            // With thickness 0.25, particles spawn between radius 0.57 and 0.76.
            shape.radius = 0.76f;                               // um den gravierten Platten-Einschnitt
            shape.radiusThickness = 0.25f;

            // Aufwaertssog
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(0, 0);
            // Upward drift of 0.35 to 0.9 per second adds to the start speed, and the negative
            // gravity modifier adds a slight lift.
            vol.y = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
            vol.z = new ParticleSystem.MinMaxCurve(0, 0);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 1.2f;
            noise.scrollSpeed = 0.4f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 10% of life and out toward the end, so embers neither
            // pop in nor vanish abruptly.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.4f, 0.2f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                        new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1.0f) });
            col.color = grad;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size shrinks linearly to 20% by the end of life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, 0.2f));

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Additiver Partikel-Shader, mit Ersatz falls nicht vorhanden.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                  ?? Shader.Find("Particles/Standard Unlit")
                  ?? Shader.Find("Sprites/Default");
            // Each call makes a new material, but all of them share the cached Dot texture.
            r.sharedMaterial = new Material(sh) { mainTexture = Dot() };
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();         // laeuft stetig
            return ps;
        }

        public static void Burst(ParticleSystem ps, int count)
        {
            // Only the start size is overridden; applyShapeToPosition places the burst on the
            // emitter ring instead of at its center.
            var ep = new ParticleSystem.EmitParams { startSize = 0.05f, applyShapeToPosition = true };
            ps.Emit(ep, count);
        }
    }
}
