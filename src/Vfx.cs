/*
 * Builds procedural visuals. It makes soft-dot, ring and glow textures from radial alpha formulas,
 * additive and metal materials, one-shot and looping particle systems, expanding ring waves,
 * fading lights, camera-facing quads, a recoloured harmless copy of the game's explosion, and
 * chains and streaks. Textures, the dot material, the metal material, the streak material and the
 * quad mesh are created on first use and cached in static fields, so later callers share them.
 * Short-lived effects are new GameObjects that remove themselves through a timed Destroy or
 * through the nested Shock, FadeLight and Pulse components. Chain, Anchor and Streak draw with
 * Graphics.DrawMesh, which shows a mesh for one frame only, so callers must repeat them every
 * frame.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel
{
    /// <summary>
    /// Besondere Bilder und Effekte. Alle Texturen stammen aus Formeln, die Farben der
    /// Partikel aus Verläufen.
    /// </summary>
    internal static class Vfx
    {
        // ==================================================================
        // TEXTUREN
        // ==================================================================

        static Texture2D dot, ring, glow;
        /// <summary>
        /// Lazily filled caches: the shader is looked up once, dotMat and metal are shared by all
        /// callers, and metalSearched keeps the material scan in Metal from running more than once.
        /// </summary>
        static Shader additive;
        static Material dotMat, metal;
        static bool metalSearched;
        static GameObject explosionPrefab;
        /// <summary>
        /// Shared by every Streak call; block carries the per-draw colours so streakMat itself is
        /// not recoloured.
        /// </summary>
        static Material streakMat;
        static MaterialPropertyBlock block;

        /// <summary>
        /// LinkPitch is the spacing between link centres along the chain curve before scaling; the
        /// other three are only passed to MeshKit.Link.
        /// </summary>
        const float LinkBend = 0.042f, LinkStraight = 0.030f, LinkWire = 0.014f, LinkPitch = 0.116f;

        /// <summary>
        /// Draws a white square texture whose alpha depends only on the distance from its centre.
        /// Coordinates run from -1 to 1 across the texture, so corners have r above 1 and the
        /// formula decides whether they stay visible.
        /// </summary>
        static Texture2D Paint(int size, Func<float, float> alphaOfRadius)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres (+0.5) keep the image symmetric; for size 32, pixel 0 maps to
                    // -0.969 and pixel 31 to 0.969.
                    Vector2 p = new Vector2((x + 0.5f) / size * 2 - 1, (y + 0.5f) / size * 2 - 1);
                    float r = p.magnitude;
                    // The formula may overshoot, as with the ring, so alpha is clamped to 0..1.
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alphaOfRadius(r)));
                }
            tex.SetPixels(px);
            // Apply(true) also builds the mip chain that the trilinear filter needs.
            tex.Apply(true);
            return tex;
        }

        /// <summary>Weicher Punkt für Funken und Partikel.</summary>
        public static Texture2D Dot => dot != null ? dot : dot = Paint(32, r => Mathf.Pow(Mathf.Clamp01(1 - r), 2f));

        /// <summary>Hohlring für Ringwellen — heller Rand außen, feiner Innenkreis.</summary>
        public static Texture2D RingTex => ring != null ? ring : ring = Paint(128, r => Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.07f, 2f)) + 0.25f * Mathf.Exp(-Mathf.Pow((r - 0.7f) / 0.15f, 2f)));

        /// <summary>Weicher Fleck ohne Rand für Schweife und Lichthöfe.</summary>
        public static Texture2D Glow => glow != null ? glow : glow = Paint(128, r => Mathf.Pow(Mathf.Clamp01(1 - r), 3f));

        /// <summary>Additives Material mit der gegebenen Textur.</summary>
        public static Material Additive(Texture tex)
        {
            // The shader is resolved once and falls back to the next name when the previous one is
            // not found.
            if (additive == null)
                additive = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default");
            // Each call returns a new material that belongs to the caller; Halo hands it back and
            // Shock destroys its own.
            return new Material(additive) { mainTexture = tex };
        }

        /// <summary>Additives Material mit dem weichen Punkt.</summary>
        public static Material DotMat => dotMat != null ? dotMat : dotMat = Additive(Dot);

        /// <summary>Farbe auf einem geteilten Material setzen, ohne die Vorlage umzumalen.</summary>
        public static void Tint(Material m, Color c)
        {
            if (m == null) return;
            // Half strength because the legacy additive particle shader doubles _TintColor.
            // Setting both properties lets the call work on whichever shader was found.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.5f);
            if (m.HasProperty("_Color")) m.color = c;
        }

        // ==================================================================
        // METALL
        // ==================================================================

        /// <summary>
        /// Metall für Ketten und Ringe: unter den geladenen Materialien wird eines mit „chain“,
        /// „iron“ oder „metal“ im Namen gesucht und kopiert, sonst ein Ersatzmaterial gebaut.
        /// </summary>
        public static Material Metal()
        {
            // After the first successful build, the same material is returned without recolouring.
            if (metal != null) return metal;
            if (!metalSearched)
            {
                metalSearched = true;
                Material best = null; int bestScore = 0;
                // Scores names: "chain" 3, "iron" 2, "metal" 1. Only a strictly higher score
                // replaces the best, so among equal scores the first material found wins.
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null || !m.HasProperty("_Color")) continue;
                    var n = m.name.ToLowerInvariant();
                    // Render queue 2500 and above covers transparent materials; names with
                    // "selterel" are this code's own materials and are never reused as a template.
                    if (n.Contains("selterel") || m.renderQueue >= 2500) continue;   // auch unsere eigenen und das Glas
                    int s = n.Contains("chain") ? 3 : n.Contains("iron") ? 2 : n.Contains("metal") ? 1 : 0;
                    if (s > bestScore) { best = m; bestScore = s; }
                }
                if (best != null)
                {
                    // A copy is made so the colour set below does not alter the game's own
                    // material.
                    metal = new Material(best) { name = "SelteRel_Metall" };
                    Plugin.Log.LogInfo($"[SelteRel][VFX] Metall-Vorlage: {best.name} ({best.shader.name})");
                }
            }
            // Runs when the scan found nothing. Standard gets metallic and gloss values; the unlit
            // fallback comes from SoulEffects.
            if (metal == null)
            {
                var standard = Shader.Find("Standard");
                metal = standard != null ? new Material(standard) { name = "SelteRel_Metall" } : SoulEffects.Unlit(new Color(.3f, .31f, .34f));
                if (metal != null && metal.HasProperty("_Metallic")) { metal.SetFloat("_Metallic", 0.85f); metal.SetFloat("_Glossiness", 0.45f); }
            }
            // Every built metal, copied or fallback, is given the same dark grey.
            if (metal != null && metal.HasProperty("_Color")) metal.color = new Color(0.32f, 0.33f, 0.36f);
            return metal;
        }

        // ==================================================================
        // PARTIKELREGEN
        // ==================================================================

        public class BurstSettings
        {
            /// <summary>
            /// Defaults for Burst; min/max pairs become random ranges per particle.
            /// </summary>
            public int count = 30;
            public float speedMin = 1f, speedMax = 4f;
            public float sizeMin = 0.02f, sizeMax = 0.06f;
            public float lifeMin = 0.4f, lifeMax = 1.1f;
            public float gravity = 0.6f;
            public bool stretched;          // längs der Bewegung ziehen (Funken)
            public float radius = 0.1f;     // Startradius um den Ursprung
            public float drag = 0.5f;
        }

        /// <summary>Einmaliger Partikelausstoß an einer Stelle, der sich danach selbst entfernt.</summary>
        public static ParticleSystem Burst(Vector3 pos, Color color, BurstSettings s)
        {
            var go = new GameObject("SelteRel_Ausstoss"); go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem starts playing, and duration cannot be changed while
            // it plays, so it is stopped and cleared before being configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(s.lifeMin, s.lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(s.speedMin, s.speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(s.sizeMin, s.sizeMax);
            // Each particle gets a random colour between the given colour and halfway to white.
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
            main.gravityModifier = s.gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least 10 slots, and never fewer than the burst count, so no burst particle is
            // dropped.
            main.maxParticles = Mathf.Max(10, s.count);

            var emission = ps.emission; emission.rateOverTime = 0; emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)s.count) });
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = s.radius;
            // The limit-velocity module is used only for its drag; with s.drag 0 it stays off.
            var drag = ps.limitVelocityOverLifetime; drag.enabled = s.drag > 0; drag.drag = s.drag;
            Fade(ps);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = DotMat;
            // Stretched particles are drawn as streaks along their velocity, which makes sparks.
            if (s.stretched) { r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.06f; r.lengthScale = 1f; }
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            ps.Play();
            // Example: lifeMax 1.1 destroys the object after 1.7 s, after the last particle born
            // at time 0 has died.
            UnityEngine.Object.Destroy(go, s.lifeMax + 0.6f);
            return ps;
        }

        /// <summary>Schnelle, gestreckte Funken.</summary>
        public static void Sparks(Vector3 pos, Color color, int count = 40, float speed = 5f) =>
            Burst(pos, color, new BurstSettings
            {
                count = count, stretched = true,
                speedMin = speed * 0.35f, speedMax = speed,
                sizeMin = 0.012f, sizeMax = 0.03f,
                lifeMin = 0.3f, lifeMax = 0.8f,
                gravity = 1.2f, radius = 0.1f, drag = 0.8f
            });

        /// <summary>Weiche, langsam schwebende Flocken.</summary>
        public static void Puff(Vector3 pos, Color color, int count = 25, float radius = .4f) =>
            Burst(pos, color, new BurstSettings
            {
                count = count,
                speedMin = 0.2f, speedMax = 1.2f,
                sizeMin = 0.08f, sizeMax = 0.22f,
                lifeMin = 0.6f, lifeMax = 1.4f,
                gravity = -0.05f, radius = radius, drag = 1.5f
            });

        /// <summary>
        /// Shared fade for Burst and Motes: alpha goes 1, then 0.8 at half life, then 0. Size
        /// shrinks linearly to 30% of its start.
        /// </summary>
        static void Fade(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0.3f));
        }

        // ==================================================================
        // TEILCHENSOG
        // ==================================================================

        /// <summary>
        /// Teilchen strömen von außen in die Mitte und verschwinden dort. Ausgestoßen wird
        /// erst, wenn der Aufrufer die Rate setzt.
        /// </summary>
        public static ParticleSystem Inflow(Transform parent, Color color)
        {
            // Local simulation space under parent means the inflow moves with its owner.
            var go = new GameObject("Sog"); go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.3f);
            // Particles start at rest on the sphere; only the radial velocity below moves them.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.4f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 600;

            // Emission stays off until the caller raises rateOverTime.
            var em = ps.emission; em.rateOverTime = 0;
            // radiusThickness 0.05 spawns particles only in the outer 5% of the 4-unit sphere, a
            // thin shell.
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 4f; shape.radiusThickness = 0.05f;

            // zur Mitte ziehen und dabei leicht drehen
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            // Negative radial speed pulls inward. At 4 units per second from radius 4, a particle
            // with lifetime 1 s reaches the centre just as it dies.
            vel.radial = new ParticleSystem.MinMaxCurve(-4f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(1.5f);

            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.3f), new GradientAlphaKey(1, 0.85f), new GradientAlphaKey(0, 1) });
            col.color = g;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = DotMat;
            r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.08f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        // ==================================================================
        // SEELENFUNKEN
        // ==================================================================

        /// <summary>
        /// Langsam aufsteigende, glimmende Pünktchen um einen Punkt.
        /// </summary>
        public static ParticleSystem Motes(Transform parent, Color color, float radius)
        {
            // The object follows parent, but world simulation space leaves motes that are already
            // emitted where they were born.
            var go = new GameObject("Seelenfunken"); go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.03f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
            main.gravityModifier = -0.04f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            // 7 per second with lifetimes up to 2.2 s keeps about 15 alive, well under the cap of
            // 40.
            var em = ps.emission; em.rateOverTime = 7;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius;
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.15f; noise.frequency = 0.8f;   // sie driften, pendeln

            Fade(ps);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = DotMat;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // ==================================================================
        // RINGWELLEN UND LICHT
        // ==================================================================

        /// <summary>
        /// Ein heller Ring, der sich bis zum Radius ausbreitet und dabei verblasst.
        /// </summary>
        public static void Shockwave(Vector3 pos, Color color, float radius, float seconds = 0.6f)
        {
            // The Shock component grows, fades and destroys the ring object itself.
            var go = new GameObject("SelteRel_Schockwelle"); go.transform.position = pos;
            go.AddComponent<Shock>().Init(color, radius, seconds);
        }

        /// <summary>
        /// Point light without shadows whose intensity FadeLight brings to zero over the given
        /// seconds, after which the object is removed.
        /// </summary>
        public static void LightFlash(Vector3 pos, Color color, float range, float intensity, float seconds)
        {
            var go = new GameObject("SelteRel_Lichtblitz"); go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = color; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            go.AddComponent<FadeLight>().Init(l, intensity, seconds);
        }

        /// <summary>Ein stets zur Kamera gedrehtes Leuchtviereck mit eigenem Material.</summary>
        public static (Transform, Material) Halo(Transform parent, Texture tex)
        {
            // The halo's material is made for it alone and returned with the transform, so the
            // caller can tint it independently.
            var go = new GameObject("Halo"); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var r = go.AddComponent<MeshRenderer>();
            var m = Additive(tex);
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            go.AddComponent<FaceCamera>();
            return (go.transform, m);
        }

        static Mesh quad;
        /// <summary>
        /// One unit quad centred on the origin in the XY plane, built once and shared by Halo and
        /// Streak.
        /// </summary>
        static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "SelteRel_Halo" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(.5f, .5f), new Vector3(-.5f, .5f) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateNormals();
            return quad;
        }

        /// <summary>Die Explosion des Spiels als reiner Effekt, ohne Schaden und Wucht, eingefärbt.
        /// Fehlt die Vorlage, gibt es stattdessen Flocken.</summary>
        public static void Explosion(Vector3 pos, float size, Color tint)
        {
            // The prefab is loaded once; if loading fails it is retried on later calls, and Puff
            // is used in the meantime.
            if (explosionPrefab == null) explosionPrefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            // Fallback: 40 flakes with size as the spawn radius.
            if (explosionPrefab == null) { Puff(pos, tint, 40, size); return; }
            var go = UnityEngine.Object.Instantiate(explosionPrefab, pos, Quaternion.identity);
            var ex = go.GetComponent<ParticlePrefabExplosion>();
            if (ex == null) return;
            ex.onlyParticleEffect = true;
            ex.forceMultiplier = 0f;
            // Damage, kill flags and forces are zeroed, and each collider is also disabled and its
            // GameObject deactivated, so no hit is dealt even if a value were read elsewhere.
            foreach (var hurt in go.GetComponentsInChildren<HurtCollider>(true))
            {
                hurt.playerDamage = 0; hurt.enemyDamage = 0;
                hurt.playerKill = false; hurt.enemyKill = false;
                hurt.playerHitForce = 0f; hurt.physHitForce = 0f; hurt.enemyHitForce = 0f;
                hurt.enabled = false;
                hurt.gameObject.SetActive(false);
            }
            UnityEngine.Object.Destroy(go, 12f);
            Acc.Set(ex, "explosionSize", size);
            Acc.Set(ex, "explosionDamage", 0);
            Acc.Set(ex, "explosionDamageEnemy", 0);

            var fire = new Gradient();
            // Fire starts white, reaches the tint at 25% of its life and ends at 30% of the tint.
            // It stays opaque until 60% and then fades.
            fire.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(tint, 0.25f), new GradientColorKey(tint * 0.3f, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 0.6f), new GradientAlphaKey(0, 1) });
            var smoke = new Gradient();
            smoke.SetKeys(new[] { new GradientColorKey(tint * 0.25f, 0), new GradientColorKey(new Color(0.05f, 0.04f, 0.06f), 1) },
                new[] { new GradientAlphaKey(0.8f, 0), new GradientAlphaKey(0, 1) });
            ex.lightColorOverTime = fire;
            if (ex.particleFire != null)
            {
                var col = ex.particleFire.colorOverLifetime; col.color = fire;
                // The systems are played again after recolouring so the new gradients show.
                ex.particleFire.Play();
            }
            if (ex.particleSmoke != null)
            {
                var col = ex.particleSmoke.colorOverLifetime; col.color = smoke;
                ex.particleSmoke.Play();
            }
            if (ex.light != null) ex.light.enabled = true;
        }

        /// <summary>
        /// Turns the object every frame so its forward axis points from the camera to it, with the
        /// camera's up as up. LateUpdate runs after the frame's movement, so the facing uses the
        /// final positions.
        /// </summary>
        class FaceCamera : MonoBehaviour
        {
            void LateUpdate()
            {
                var c = Camera.main;
                if (c != null) transform.rotation = Quaternion.LookRotation(transform.position - c.transform.position, c.transform.up);
            }
        }

        class Shock : MonoBehaviour
        {
            Material mat;
            Color color; float radius, dur, t;

            /// <summary>
            /// Makes two copies of a ring quad, the second flipped 180° about X, so the ring can be
            /// seen from both sides. Update runs once at once so the first frame already has the
            /// start size and colour.
            /// </summary>
            public void Init(Color c, float r, float seconds)
            {
                color = c; radius = r; dur = seconds;
                mat = Additive(RingTex);
                var q = new GameObject("Ring"); q.transform.SetParent(transform, false);
                q.AddComponent<MeshFilter>().sharedMesh = AltarLook.FlatQuad(2f, Vector2.zero, Vector2.one);
                var mr = q.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off;
                var b = UnityEngine.Object.Instantiate(q, transform); b.transform.localRotation = Quaternion.Euler(180, 0, 0);
                Update();
            }

            void Update()
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / dur);
                // Ease-out growth from 0.05 to radius: at half time k is 0.5, the curve gives
                // 0.75, so the ring has covered three quarters of the distance.
                transform.localScale = Vector3.one * Mathf.Lerp(0.05f, radius, 1 - (1 - k) * (1 - k));
                // Starts at double brightness and fades linearly to black, which is invisible with
                // additive blending.
                Tint(mat, color * (1 - k) * 2f);
                // The ring material was made for this wave only, so it is destroyed together with
                // the object.
                if (k >= 1) { UnityEngine.Object.Destroy(mat); UnityEngine.Object.Destroy(gameObject); }
            }
        }

        class FadeLight : MonoBehaviour
        {
            Light l; float start, dur, t;
            public void Init(Light light, float intensity, float seconds) { l = light; start = intensity; dur = seconds; }
            void Update()
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / dur);
                // Quadratic fall-off: at half time the light has a quarter of its start intensity.
                l.intensity = start * (1 - k) * (1 - k);
                if (k >= 1) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Drives ScreenPulse. It calls apply each frame with progress 0..1 and destroys its object
        /// after the call with progress 1.
        /// </summary>
        class Pulse : MonoBehaviour
        {
            float dur, t;
            Action<GameObject, float> apply;
            public void Init(float seconds, Action<GameObject, float> a) { dur = seconds; apply = a; }
            void LateUpdate()
            {
                // Unscaled time keeps the effect running when the game's time scale is slowed or
                // zero.
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / dur);
                // A throwing callback is logged once and ends the pulse at once, instead of
                // warning every frame.
                try { apply(gameObject, k); } catch (Exception e) { Plugin.Log.LogWarning("[SelteRel][VFX] " + e.Message); k = 1; }
                if (k >= 1) Destroy(gameObject);
            }
        }

        // ==================================================================
        // KETTE UND BILDEFFEKTE
        // ==================================================================

        static readonly Vector3[] curve = new Vector3[25];
        /// <summary>
        /// Shared buffers for Chain's 25 sample points and the running arc length at each; every
        /// call overwrites them.
        /// </summary>
        static readonly float[] curveLen = new float[25];

        /// <summary>
        /// Eine durchhängende Metallkette von a nach b; shown gibt an, welcher Anteil der
        /// Kette gezeichnet wird. Die Glieder werden abwechselnd um 90° gedreht.
        /// </summary>
        public static void Chain(Vector3 a, Vector3 b, float sag, float shown, float scale = 1f)
        {
            // Nothing is drawn for an empty share or when no metal material can be built.
            if (shown <= 0f) return;
            var mat = Metal(); if (mat == null) return;
            var mesh = MeshKit.Link(LinkBend, LinkStraight, LinkWire);

            // Kurve und Bogenlängen
            int samples = curve.Length;
            float total = 0;
            for (int i = 0; i < samples; i++)
            {
                float u = i / (float)(samples - 1);
                // Straight line plus a sine dip: zero at both ends, full sag at the middle, u =
                // 0.5.
                curve[i] = Vector3.Lerp(a, b, u) + Vector3.down * (Mathf.Sin(u * Mathf.PI) * sag);
                if (i > 0) total += Vector3.Distance(curve[i - 1], curve[i]);
                curveLen[i] = total;
            }
            // Example: total 1.0, scale 1, shown 1 gives links at 0.058, 0.174 … 0.986, nine
            // links. The first sits half a pitch in, so links are centred in their slots.
            float pitch = LinkPitch * scale, drawn = total * Mathf.Clamp01(shown);
            float dist = pitch * 0.5f;
            var sz = Vector3.one * scale;
            // Glieder folgen der Kurve: das nächste liegt pitch weiter entlang der Kurve
            int seg = 1;
            for (int n = 0; dist <= drawn; n++)
            {
                while (seg < samples - 1 && curveLen[seg] < dist) seg++;
                float segLen = curveLen[seg] - curveLen[seg - 1];
                // Zero-length segments, as when a equals b and sag is 0, get t 0 instead of
                // dividing by zero.
                float t = segLen > 1e-5f ? (dist - curveLen[seg - 1]) / segLen : 0;
                Vector3 pos = Vector3.Lerp(curve[seg - 1], curve[seg], t);
                Vector3 dir = curve[seg] - curve[seg - 1];
                // Links on a degenerate segment are skipped, but dist still advances, so spacing
                // stays even.
                if (dir.sqrMagnitude >= 1e-8f)
                {
                    // LookRotation needs an up that is not parallel to the direction, so
                    // near-vertical segments use forward instead.
                    Vector3 up = Mathf.Abs(Vector3.Dot(dir.normalized, Vector3.up)) > .95f ? Vector3.forward : Vector3.up;
                    // Every other link is rolled 90° about the chain direction so neighbouring
                    // links sit crosswise.
                    Quaternion rot = Quaternion.LookRotation(dir, up) * Quaternion.Euler(0, 0, (n & 1) == 0 ? 0 : 90f);
                    Graphics.DrawMesh(mesh, Matrix4x4.TRS(pos, rot, sz), mat, 0, null, 0, null, true, true);
                }
                dist += pitch;
            }
        }

        /// <summary>Flacher Metallring am Kettenende.</summary>
        public static void Anchor(Vector3 pos, float scale = 1f)
        {
            var mat = Metal(); if (mat == null) return;
            // Drawn for this frame only, like the chain, so it must be called every frame.
            Graphics.DrawMesh(MeshKit.Ring(.050f, .110f, .035f, 14), Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * scale),
                mat, 0, null, 0, null, true, true);
        }

        /// <summary>Ob die Hauptkamera höchstens distance vom Punkt entfernt ist.</summary>
        public static bool Near(Vector3 pos, float distance)
        {
            var cam = Camera.main;
            // Inclusive limit; without a main camera the answer is false.
            return cam != null && Vector3.Distance(cam.transform.position, pos) <= distance;
        }

        /// <summary>Ruft apply über die gegebene Dauer (unskalierte Zeit) mit dem Fortschritt 0 bis 1
        /// auf und räumt danach auf.</summary>
        public static void ScreenPulse(float seconds, Action<GameObject, float> apply)
        {
            // Pulse owns the object and removes it when the progress reaches 1.
            var go = new GameObject("SelteRel_Bildeffekt");
            go.AddComponent<Pulse>().Init(seconds, apply);
        }
        // ==================================================================
        // STREIFEN
        // ==================================================================

        /// <summary>Ein leuchtender Strich zwischen zwei Punkten, zur Kamera gedreht — ein
        /// dunstiger Schein und darin ein heller Kern.</summary>
        public static void Streak(Vector3 a, Vector3 b, float width, Color color)
        {
            var cam = Camera.main; if (cam == null) return;
            if (streakMat == null) streakMat = Additive(Glow);
            if (block == null) block = new MaterialPropertyBlock();
            Vector3 dir = b - a; float len = dir.magnitude;
            // Too short a line has no usable direction and is not drawn.
            if (len < 1e-4f) return;
            dir /= len;
            Vector3 mid = (a + b) * .5f;
            // The view direction is flattened to lie perpendicular to the line, so the quad turns
            // toward the camera only about the line's own axis.
            Vector3 toCam = Vector3.ProjectOnPlane(mid - cam.transform.position, dir);
            // When the camera lies on the line's extension, no facing exists and nothing is drawn.
            if (toCam.sqrMagnitude < 1e-6f) return;
            // With this up vector the quad's local X axis becomes the line direction, so the X
            // scale below stretches it along the line.
            Quaternion rot = Quaternion.LookRotation(toCam.normalized, Vector3.Cross(toCam.normalized, dir));
            void Draw(float w, Color c)
            {
                block.SetColor("_TintColor", c * 0.5f); block.SetColor("_Color", c);
                // X is 115% of the length so the soft ends reach 7.5% past each end point; Y is
                // the width.
                Graphics.DrawMesh(Quad(), Matrix4x4.TRS(mid, rot, new Vector3(len * 1.15f, w, 1f)),
                    streakMat, 0, null, 0, block, false, false);
            }
            // The glow is four times as wide at 60% colour.
            Draw(width * 4f, color * .6f);                                  // dunstiger Schein
            // The core is drawn second, 70% toward white and doubled so it stands out against the
            // glow.
            Draw(width, Color.Lerp(color, Color.white, .7f) * 2.0f);        // der helle Strich
        }

    }
}
