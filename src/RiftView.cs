/*
 * Shows a rift and runs its life from opening to closing. Init seeds a random generator with the
 * id and builds the crack, breach, star window, light, particles and hum. It must run before the
 * first Update, because Update uses those objects. Update drives how far the rift is open from its
 * age, and it closes the rift by itself once the unscaled-time deadline passes. After the close
 * animation the object destroys itself, and OnDestroy restores nearby lights and frees both
 * materials. RiftShard and RiftGuide are self-contained one-shot effects started from Fx and Init.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    /// <summary>
    /// Der sichtbare Riss: Bruchbild, Licht, Summen und Partikel. Er öffnet sich, flackert und
    /// schließt sich wieder, sanft oder mit einem Aufblitzen.
    /// </summary>
    internal class RiftView : MonoBehaviour
    {
        public int Id { get; private set; }
        public RiftKind Kind { get; private set; }
        public bool IsOpen => closing < 0f;
        public Vector3 Center => transform.position;

        private FractureMesh mesh;
        private RiftBreach breach;
        private Light glow;
        private AudioSource hum;
        private ParticleSystem motes;
        private Material glowMat, shardMat;
        /// <summary>
        /// closing stays at -1 while the rift is open and counts up from 0 after Close, so IsOpen
        /// and the guard in Close both read this one field.
        /// </summary>
        private float age, closeAt, closing = -1f;
        private bool flare;

        // Leuchten in der Nähe des Risses mit ihrer ursprünglichen Helligkeit.
        private readonly List<(Light light, float baseIntensity)> nearby
            = new List<(Light, float)>();

        public void Init(int id, RiftKind kind, float remaining)
        {
            Id = id; Kind = kind;
            SetRemaining(remaining);

            // Seeding with the id gives the same crack layout and breach for the same id.
            var rnd = new System.Random(id);
            // The surface is a 3 by 2.8 m area in the rift's local right/up plane, with forward as
            // its normal.
            var s = new CrackSurface
            {
                o = transform.position, r = transform.right, u = transform.up,
                n = transform.forward,
                min = new Vector2(-1.5f, -1.4f),
                max = new Vector2(1.5f, 1.4f)
            };
            // Hauptspalt: 27 Punkte von unten nach oben, leicht pendelnd, an den Enden spitz.
            var paths = new List<CrackPath>();
            var main = new CrackPath();
            float x = 0f;
            for (int k = 0; k <= 26; k++)
            {
                float f = k / 26f;
                // x is a random walk of at most ±0.045 per step, clamped to ±0.12.
                x = Mathf.Clamp(x + (float)(rnd.NextDouble() - 0.5) * 0.09f, -0.12f, 0.12f);
                // Width follows sin(πf)^0.8 times a factor from 0.78 to 1.12. At k = 13, f = 0.5
                // and the sine is 1, so the width is Width times that factor, and y runs from
                // -Height/2 to +Height/2.
                float w = LevelRift.Width * Mathf.Pow(Mathf.Sin(Mathf.PI * f), 0.8f)
                    * Mathf.Lerp(0.78f, 1.12f, (float)rnd.NextDouble());
                main.pts.Add(new Vector2(x, (f - 0.5f) * LevelRift.Height));
                main.width.Add(k == 0 || k == 26 ? 0f : w);
                main.time.Add(0f);
            }
            paths.Add(main);
            // Vier Äste zweigen seitlich vom Hauptspalt ab.
            for (int b = 0; b < 4; b++)
            {
                // The index falls between round(2.6) = 3 and round(23.4) = 23, so branches never
                // start at the zero-width tips.
                int at = Mathf.RoundToInt(Mathf.Lerp(0.1f, 0.9f, (float)rnd.NextDouble()) * 26f);
                float side = rnd.NextDouble() < 0.5 ? -1f : 1f;
                // A branch starts 40 % of the local gap width out on its side. Its angle points
                // right (around 0) or left (around π), give or take 0.6 rad.
                var from = main.pts[at] + new Vector2(side * main.width[at] * 0.4f, 0f);
                float angle = side > 0f
                    ? Mathf.Lerp(-0.6f, 0.6f, (float)rnd.NextDouble())
                    : Mathf.PI + Mathf.Lerp(-0.6f, 0.6f, (float)rnd.NextDouble());
                FractureArt.Ray(rnd, s, from, angle, Mathf.Lerp(0.12f, 0.3f, (float)rnd.NextDouble()),
                    0.035f, 2, 0f, 0f, paths);
            }

            var mat = FractureArt.Galaxy();
            glowMat = FractureArt.Glow();
            shardMat = FractureArt.Galaxy();

            // Sternenfenster hinter dem Blatt.
            var win = gameObject.AddComponent<GalaxyWindow>();
            var tile = new Vector2(0.16f, 0.32f);
            win.Add(mat, s, tile, new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble()));
            mesh = FractureArt.Build(transform, s, paths, mat, glowMat, tile, 0f, 0.1f, false);
            // The mesh and breach start fully closed, and Update grows them.
            mesh.Scale = 0f;

            breach = gameObject.AddComponent<RiftBreach>();
            breach.Build(rnd, s, main, kind);
            breach.SetOpen(0f);

            // Schein aus der Spalte, ohne Schatten.
            var lightGo = new GameObject("Licht");
            lightGo.transform.SetParent(transform, false);
            // The light sits 0.5 m in front of the sheet and starts at zero intensity, and Update
            // sets it every frame.
            lightGo.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            glow = lightGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = FractureArt.GlowColor; glow.range = 6f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            motes = Vfx.Inflow(transform, new Color(0.75f, 0.55f, 1f));
            motes.transform.localPosition = new Vector3(0f, 0f, 0.4f);
            var shp = motes.shape; shp.radius = 1.8f;
            // A negative radial velocity pulls the motes toward the centre while the orbit swirls
            // them. Emission starts at 0 and Update ramps it up.
            var vel = motes.velocityOverLifetime; vel.radial = new ParticleSystem.MinMaxCurve(-1.5f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0.6f);
            var em = motes.emission; em.rateOverTime = 0f;

            // Leuchten im Umkreis von 7 m einmal sammeln, nicht jedes Frame.
            var here = transform.position;
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (l == null || !l.enabled || l == glow) continue;
                // Lights under a root whose name contains "SelteRel" are skipped. That includes
                // shards and the will-o'-wisp, because of how their objects are named.
                if (l.transform.root.name.IndexOf("SelteRel", StringComparison.Ordinal) >= 0) continue;
                // 49 is 7 squared. Each intensity is stored once here as the base value that
                // Update and OnDestroy work from.
                if ((l.transform.position - here).sqrMagnitude < 49f)
                    nearby.Add((l, l.intensity));
            }

            // Mit Rissgespür hört man das Summen weiter und ein Irrlicht zeigt den Weg.
            int insight = OracleGifts.Level(OracleUp.RiftSense);
            // The hum starts silent. Its range is 14 m plus 18 m per RiftSense level, so level 1
            // gives 32 m.
            hum = Synth.Loop(Synth.RiftHum(), transform, here + transform.forward * 0.3f, 0f,
                14f + 18f * insight);
            if (insight > 0) RiftGuide.Show(here);

            Synth.Play(Synth.Fracture(1), transform.position, 0.8f, true, 1.1f, 20f, false);
            Vfx.Sparks(transform.position + transform.forward * 0.2f,
                FractureArt.GlowColor, 30, 3f);
            Vfx.Puff(transform.position + transform.forward * 0.15f,
                new Color(0.42f, 0.4f, 0.38f), 35, 0.7f);
            Plugin.Log.LogInfo($"[SelteRel][RISS] sichtbar ({kind}) bei {transform.position}");
        }

        /// <summary>
        /// Unscaled time means time scale does not delay the close. A negative remaining time is
        /// clamped to 0, so the next Update closes the rift.
        /// </summary>
        public void SetRemaining(float remaining)
            => closeAt = Time.unscaledTime + Mathf.Max(0f, remaining);

        public void Close(bool burst, Vector3 at)
        {
            // Further calls after the first are ignored, so the first call decides between burst
            // and soft close.
            if (closing >= 0f) return;
            closing = 0f;
            flare = burst;
            var em = motes.emission; em.rateOverTime = 0f;

            if (burst)
            {
                Vfx.Sparks(at, new Color(1f, 0.85f, 1f), 50, 5f);
                Vfx.Puff(at, FractureArt.GlowColor, 20, 0.3f);
                Vfx.Puff(transform.position + transform.forward * 0.15f,
                    new Color(0.42f, 0.4f, 0.38f), 25, 0.6f);
                Vfx.LightFlash(transform.position + transform.forward * 0.5f,
                    FractureArt.GlowColor, 10f, 8f, 1.2f);
                Synth.Play(Synth.Fracture(2), transform.position, 1f, true, 0.85f, 24f, false);
                // The camera shakes only when the rift is within 10 m.
                if (Vfx.Near(transform.position, 10f)) VanillaLook.Shake(2.5f, 0.35f);
            }
            else
            {
                Synth.Play(Synth.Fracture(3), transform.position, 0.5f, true, 1.3f, 16f, false);
            }
        }

        // Effekte je Art 0–4; bei Art 1 fliegen zusätzlich Splitter. Alles andere bleibt still.
        public void Fx(int kind, Vector3 at)
        {
            // Effects start 0.5 m in front of the sheet. Only FxSwallow, FxJump and FxBanish use
            // the passed position for sparks or puffs.
            var src = transform.position + transform.forward * 0.5f;
            switch (kind)
            {
                case LevelRift.FxSwallow:
                    Vfx.Sparks(at, new Color(0.9f, 0.75f, 1f), 30, 3f);
                    Vfx.LightFlash(src, FractureArt.GlowColor, 7f, 4f, 0.6f);
                    Synth.Play(Synth.Fracture(4), transform.position, 0.6f, true, 1.4f, 18f, false);
                    break;
                case LevelRift.FxShard: case LevelRift.FxSpit:
                    Vfx.Sparks(src, new Color(1f, 0.85f, 1f), 25, 4f);
                    Vfx.LightFlash(src, FractureArt.GlowColor, 6f, 3f, 0.5f);
                    Synth.Play(Synth.Fracture(5), transform.position, 0.5f, true, 1.6f, 16f, false);
                    if (kind == LevelRift.FxShard)
                        for (int i = 0; i < 4; i++) RiftShard.Spawn(src, transform.forward, shardMat);
                    break;
                case LevelRift.FxJump:
                    Vfx.Sparks(at, new Color(1f, 0.9f, 1f), 40, 4f);
                    Vfx.LightFlash(src, FractureArt.GlowColor, 8f, 5f, 0.7f);
                    Synth.Play(Synth.Fracture(6), transform.position, 0.8f, true, 1.2f, 20f, false);
                    break;
                case LevelRift.FxBanish:
                    Vfx.Puff(at, new Color(0.3f, 0.1f, 0.5f), 40, 0.8f);
                    Vfx.Sparks(at, FractureArt.GlowColor, 60, 6f);
                    Vfx.LightFlash(src, FractureArt.GlowColor, 12f, 8f, 1f);
                    Synth.Play(Synth.TimeStop(), transform.position, 0.6f, true, 1.3f, 25f, false);
                    if (Vfx.Near(transform.position, 12f)) VanillaLook.Shake(3f, 0.4f);
                    break;
                case 5:
                default:
                    break;
            }
        }

        private void Update()
        {
            // age runs on scaled time, while the deadline in closeAt uses unscaled time.
            age += Time.deltaTime;
            float t = Time.time;

            if (closing < 0f && Time.unscaledTime >= closeAt) Close(false, transform.position);

            float open, pulse;
            if (closing >= 0f)
            {
                closing += Time.deltaTime;
                // The flare closes in 0.7 s and the soft close takes 1.4 s.
                float d = flare ? 0.7f : 1.4f;
                float u = Mathf.Clamp01(closing / d);
                // Beim Sprengen blitzt der Riss noch einmal auf, sonst schließt er sich sanft.
                open = flare
                    ? (u < 0.25f ? 1f + u * 1.2f : 1.3f * (1f - (u - 0.25f) / 0.75f))
                    : 1f - u * u;
                // The return skips the frame's other updates, and OnDestroy restores the lights.
                if (u >= 1f) { Destroy(gameObject); return; }
            }
            else
            {
                float n = Mathf.Clamp01(age / 1.4f);
                // An ease-out cubic plus a 0.15 sine bump over 1.4 s: n = 0.5 gives 1 - 0.125 +
                // 0.15 = 1.025, and n = 1 settles at 1.
                open = 1f - Mathf.Pow(1f - n, 3f)          // der Sprung
                    + Mathf.Sin(n * Mathf.PI) * 0.15f;      // + Überschwingen: der Bruch schlägt nach
                // On top comes breathing of ±5 % and Perlin jitter of ±1.5 %, so open can briefly
                // go above 1.
                open *= 1f + 0.05f * Mathf.Sin(t * 2.3f)
                        + 0.03f * (Mathf.PerlinNoise(t * 3f, 1.7f) - 0.5f);
                var em = motes.emission;
                em.rateOverTime = 30f * Mathf.Clamp01(age / 1.4f);
            }

            // The mesh is clamped at 0, while the breach gets the raw value, which can exceed 1
            // during the overshoot or flare.
            mesh.Scale = Mathf.Max(0f, open);
            if (breach != null) breach.SetOpen(open);
            // Das Licht atmet leicht und fällt zufällig kurz ab.
            pulse = Mathf.PerlinNoise(t * 6f, 4.2f) < 0.25f ? 0.35f : 1f;
            // Intensity swings from 1.1 to 2.1, scaled by open clamped to 0..1.
            glow.intensity = (1.6f + 0.5f * Mathf.Sin(t * 3.1f)) * Mathf.Clamp01(open) * pulse;
            Vfx.Tint(glowMat, Color.white * (1f + 0.2f * Mathf.Sin(t * 4.7f))
                * (pulse < 1f ? 0.7f : 1f));
            // The hum volume is rescaled every frame and follows open down to silence while
            // closing.
            if (hum != null) hum.volume = 0.55f * Mathf.Clamp01(open) * Plugin.Vol;
            // Leuchten in der Nähe flackern mit, je Leuchte mit eigenem Zufall.
            for (int i = 0; i < nearby.Count; i++)
            {
                var (l, bi) = nearby[i];
                if (l == null) continue;
                // The index gives each light its own Perlin row. A dip takes the light to 25 % of
                // its stored base at full open, and the effect fades out as open falls toward 0.
                float p = Mathf.PerlinNoise(t * 7f, i * 3.3f) < 0.30f ? 0.25f : 1f;
                // This overwrites the intensity every frame, so other changes to these lights do
                // not last while the rift exists.
                l.intensity = Mathf.Lerp(bi, bi * p, Mathf.Clamp01(open));
            }
        }

        private void OnDestroy()
        {
            // Leuchten in der Nähe bekommen ihre Helligkeit zurück.
            foreach (var (l, bi) in nearby) if (l != null) l.intensity = bi;
            if (glowMat != null) UnityEngine.Object.Destroy(glowMat);
            if (shardMat != null) UnityEngine.Object.Destroy(shardMat);
        }
    }

    /// <summary>Splitter, der aus dem Riss fliegt und verglüht.</summary>
    internal class RiftShard : MonoBehaviour
    {
        private Vector3 v, spin;
        private float t, life;
        private Mesh mesh;

        public static void Spawn(Vector3 at, Vector3 dir, Material mat)
        {
            // The shard has no parent, so it lives on independently of the rift.
            var go = new GameObject("SelteRel_Splitter") { transform = { position = at } };
            var rnd = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            var s = go.AddComponent<RiftShard>();
            s.mesh = FractureArt.Shard(rnd, UnityEngine.Random.Range(0.08f, 0.18f));
            go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Velocity is 2 to 4 m/s along dir, plus up to 1.5 m/s random, plus 1 m/s upward. Spin
            // reaches up to 400 degrees per second, and life runs from 1.8 to 2.6 s.
            s.v = dir * UnityEngine.Random.Range(2f, 4f)
                + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up;
            s.spin = UnityEngine.Random.insideUnitSphere * 400f;
            s.life = UnityEngine.Random.Range(1.8f, 2.6f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // The shard falls under half of normal gravity.
            v += Physics.gravity * 0.5f * Time.deltaTime;
            transform.position += v * Time.deltaTime;
            transform.Rotate(spin * Time.deltaTime);
            // Die letzten 0.6 s kleiner werden, dann verglühen.
            transform.localScale = Vector3.one * Mathf.Clamp01((life - t) / 0.6f);
            if (t >= life)
            {
                Vfx.Sparks(transform.position, FractureArt.GlowColor, 6, 1f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Each shard builds its own mesh and frees it here, while the material belongs to the
        /// rift.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }

    /// <summary>
    /// Das Rissgespür: ein Irrlicht fliegt von der Kamera zum Riss und verlischt nach einigen Sekunden.
    /// </summary>
    internal class RiftGuide : MonoBehaviour
    {
        /// <summary>Irrlicht an einen offenen Riss schicken, kurz aufblitzen, dann aus.</summary>
        public static void Show(Vector3 rift)
        {
            var cam = Camera.main; var pa = PlayerAvatar.instance;
            // No guide appears without a main camera or player avatar, or while the out-of-body
            // mode is active.
            if (cam == null || pa == null || OutOfBodyController.Active) return;
            var go = new GameObject("SelteRel_Irrlicht");
            // The guide starts 0.8 m in front of the camera.
            go.transform.position = cam.transform.position + cam.transform.forward * 0.8f;
            var r = go.AddComponent<RiftGuide>();
            r.target = rift;
            r.glow = go.AddComponent<Light>();
            r.glow.type = LightType.Point; r.glow.color = FractureArt.GlowColor;
            r.glow.range = 3f; r.glow.intensity = 2f;
            r.glow.shadows = LightShadows.None;
            Vfx.Motes(go.transform, new Color(0.8f, 0.6f, 1f), 0.1f);
            Vfx.Tint(Vfx.Halo(go.transform, Vfx.Glow).Item2, FractureArt.GlowColor * 1.5f);
            Synth.Play(Synth.Tick(1), go.transform.position, 0.4f, false, 0.6f, 10f, false);
            Plugin.Log.LogInfo("[SelteRel][RISS] Rissgespür: Irrlicht zeigt die Richtung");
        }

        private Vector3 target;
        private float t;
        private Light glow;

        private void Update()
        {
            t += Time.deltaTime;
            var to = target - transform.position;
            // The guide flies at up to 3 m/s and stops within 0.5 m of the rift, with a slight
            // bob.
            if (to.magnitude > 0.5f)
                transform.position += to.normalized * Mathf.Min(to.magnitude, 3f * Time.deltaTime)
                    + Vector3.up * Mathf.Sin(t * 4f) * 0.01f;
            // Fading starts after 4 s and lasts 1.5 s, so the guide vanishes at 5.5 s whether or
            // not it arrived.
            float fade = Mathf.Clamp01((t - 4f) / 1.5f);
            glow.intensity = 2f * (1f - fade);
            transform.localScale = Vector3.one * 0.25f * (1f - fade);
            if (fade >= 1f) Destroy(gameObject);
        }
    }
}
