using System;
using System.Linq;
using UnityEngine;

namespace SelteRel
{
    // Christbaumschmuck in der Luft: ganz langsam zu fangende Punkte, einer davon aus
    // dunklem Glas, den darf man NICHT treffen.
    internal class WispsPuzzle : ShadowPuzzle
    {
        /// <summary>
        /// Count is Bright + 1, so ShadowRules.Wisps must not return more than 8, or the arrays
        /// below overflow.
        /// </summary>
        private const int Max = 9;
        private readonly Transform[] wisps = new Transform[Max];
        private readonly Light[] lights = new Light[Max];
        private readonly float[] radius = new float[Max];
        private readonly float[] height = new float[Max];
        private readonly float[] speed = new float[Max];
        private readonly float[] phase = new float[Max];
        private readonly float[] phase2 = new float[Max];
        private readonly Vector3[] flee = new Vector3[Max];

        private Vector3 center;
        private float waitUntil;

        /// <summary>
        /// Indices 0 to Bright-1 are the bright wisps; the one at index Bright is the dark one that
        /// must not be hit.
        /// </summary>
        private int Bright { get { return ShadowRules.Wisps(v.Data.depth); } }
        private int Count { get { return Bright + 1; } }

        protected override void Make()
        {
            // A fixed seed from the shadow data means the same data always yields the same radii,
            // heights, speeds and phases.
            var rnd = new System.Random(v.Data.aux * 17 + v.Data.id);
            float floor = PuzzleKit.Ground(v);
            center = new Vector3(v.DreamCenter.x, floor, v.DreamCenter.z);

            // Den Rand nicht zur Bedingung machen: ist die gemalte Grenze enger als der
            // Rätselbereich, liefe sonst alles gegen den Boden. Lieber ein Stück weit rein
            // an die Wand gehen als später am Boden in der Luft hängen.
            float minRadius = v.HorizRadius + 0.4f;
            // Free room at the centre, minus a 0.35 m margin, but never below minRadius.
            float roomy = Mathf.Max(minRadius, MinFree(center) - 0.35f);
            // Probe points along eight directions at 45 degree spacing, looking for a spot with
            // more room.
            foreach (var dir in Enumerable.Range(0, 8).Select(i => Quaternion.Euler(0, i * 45f, 0) * Vector3.forward))
            for (float step = 0.6f; step < 2f; step += 0.6f)
            {
                Vector3 p;
                if (!PuzzleKit.Walkable(v, center + dir * step, out p)) continue;
                float free = MinFree(p) - 0.35f;
                // The centre only moves for at least 0.25 m more room. After a move the inner
                // radius may drop to 0.45 m.
                if (free > roomy + 0.25f) { roomy = free; minRadius = 0.45f; center = new Vector3(p.x, floor, p.z); }
            }
            // Orbits are capped at 3.5 m even in wide rooms.
            roomy = Mathf.Clamp(roomy, minRadius, 3.5f);
            // Highest hover height is the ceiling clearance minus 0.75 m, kept within 0.7 to 1.9
            // m. A ceiling 3 m up gives 2.25, clamped to 1.9.
            float top = Mathf.Clamp(PuzzleKit.CeilingAt(v, center + Vector3.up) - floor - 0.75f, 0.7f, 1.9f);

            var bright = Vfx.Additive(Vfx.Glow);
            Vfx.Tint(bright, new Color(1.2f, 1.05f, 2f));
            var dark = ShadowArt.SpriteMat(PuzzleKit.DarkSpark(), Color.white);

            for (int i = 0; i < Count; i++)
            {
                radius[i] = Mathf.Lerp(minRadius, roomy, (float)rnd.NextDouble());
                height[i] = Mathf.Lerp(0.6f, top, (float)rnd.NextDouble());
                // Magnitude is 0.5 to 1.1 times the depth factor, and the sign picks the direction
                // of orbit at random.
                speed[i] = (0.5f + (float)rnd.NextDouble() * 0.6f)
                           * (rnd.NextDouble() < 0.5 ? -1 : 1) * ShadowRules.WispSpeed(v.Data.depth);
                // 6.28 is roughly 2π, so the phase is any start angle.
                phase[i] = (float)rnd.NextDouble() * 6.28f;
                phase2[i] = (float)rnd.NextDouble() * 6.28f;
                // The dark wisp gets the dark sprite and no lamp, so lights[Bright] stays
                // null.
                bool isDark = i == Bright;
                wisps[i] = Quad(isDark ? "Dunkel" : "Funke" + i, isDark ? dark : bright,
                    center, Quaternion.identity, isDark ? 0.2f : 0.24f).transform;
                if (!isDark) lights[i] = PuzzleKit.Lamp(wisps[i], wisps[i].position,
                    new Color(0.7f, 0.6f, 1f), 1.4f, 0.7f);
            }
            // Passing the same data as old and new hides wisps already caught without playing
            // their sparks.
            Apply(v.Data, v.Data);
        }

        // Kürzester freier Abstand ringsum, in zwei Höhen gemessen (höchstens 4 m).
        private float MinFree(Vector3 floor)
        {
            // Rays are capped at 4 m. There are 16 directions, 22.5 degrees apart, at 0.8 m and
            // 1.6 m above the floor.
            float min = 4f;
            foreach (float up in new[] { 0.8f, 1.6f })
                for (int i = 0; i < 16; i++)
                {
                    Vector3 dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                    RaycastHit hit;
                    if (PuzzleKit.RoomRay(v.Room, new Vector3(floor.x, floor.y + up, floor.z), dir, 4f, out hit))
                        min = Mathf.Min(min, hit.distance);
                }
            return min;
        }

        private Vector3 PathAt(int i, float t)
        {
            // Der Großteil des Wegs ergibt sich aus einer Mathe-Gleichung: ausrechenbar,
            // damit man planen kann. Ein Hauch Perlin-Rauschen aber macht sie minimal
            // zappelig, sodass keine zwei Durchläufe gleich wirken.
            float ang = t * speed[i] + phase[i];
            // The noise is about 0 to 1, shifted to ±0.5, so the radius varies by about ±12.5%.
            float wobble = Mathf.PerlinNoise(t * 0.9f, i * 3.7f) - 0.5f;
            float r = radius[i] * (1f + 0.25f * wobble);
            // Vertical bob of ±0.35 m. Faster wisps also bob faster.
            float dy = 0.35f * Mathf.Sin(t * 1.7f * Mathf.Abs(speed[i]) + phase2[i]);
            return center + new Vector3(Mathf.Cos(ang) * r, height[i] + dy, Mathf.Sin(ang) * r);
        }

        public override void Apply(ShadowData old, ShadowData now)
        {
            // Bit i of progress marks bright wisp i as caught. The dark wisp is never hidden here.
            for (int i = 0; i < Bright; i++)
            {
                bool done = (now.progress >> i & 1) == 1;
                // Sparks only on a 0 to 1 change of the bit, not for wisps that were already
                // caught.
                if (done && (old.progress >> i & 1) == 0 && wisps[i] != null)
                    Vfx.Sparks(wisps[i].position, new Color(0.9f, 0.8f, 1.6f), 20, 2f);
                if (wisps[i] != null) wisps[i].gameObject.SetActive(!done);
            }
            // Der dunkle Funke bleibt sichtbar, damit nachvollziehbar
            // bleibt, wen man nicht treffen darf.
        }

        public override void Tick(bool active)
        {
            if (root == null) return;
            float t = PuzzleKit.Now;
            var player = PlayerAvatar.instance;
            var cam = Camera.main;

            for (int i = 0; i < Count; i++)
            {
                var w = wisps[i];
                if (w == null || !w.gameObject.activeSelf) continue;
                Vector3 p = PathAt(i, t);
                // Weicht dem Spieler nur in der Nähe aus; danach gleitet er zurück.
                Vector3 away = Vector3.zero;
                if (player != null && cam != null)
                {
                    // Distance is measured from the camera. Within 1.4 m the push grows as it gets
                    // closer: at 0.4 m it is 1.0 × 1.2 = 1.2 m.
                    Vector3 d = p - cam.transform.position;
                    if (d.magnitude < 1.4f) away = d.normalized * (1.4f - d.magnitude) * 1.2f;
                }
                // Eases toward the push instead of jumping, so the wisp glides away and back.
                flee[i] = Vector3.Lerp(flee[i], away, Time.deltaTime * 4f);
                // Ein kleines Zittern macht das Ganze lebendig, ohne zu reißen.
                w.position = p + flee[i] + UnityEngine.Random.insideUnitSphere * 0.015f;
                PuzzleKit.Billboard(w);
                if (lights[i] != null) lights[i].intensity = 0.5f + 0.3f * Mathf.PerlinNoise(t * 5f, i);
            }

            // Wisps keep moving even when the puzzle is not active. Clicks are only taken when it
            // is active, at most one every 0.35 s.
            if (!active || Time.time < waitUntil || !PuzzleKit.Clicked) return;
            // Nur was man wirklich ansieht; der nächste getroffene Funke zählt.
            int best = -1; float bestDist = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                float hit;
                if (wisps[i] == null || !wisps[i].gameObject.activeSelf) continue;
                // Aim tolerance 0.2 m, reach 4 m. Of several hits, the nearest wins.
                if (!LookingAt(wisps[i].position, 0.2f, 4f, out hit)) continue;
                if (hit < bestDist) { bestDist = hit; best = i; }
            }
            if (best < 0) return;
            waitUntil = Time.time + 0.35f;
            // The dark wisp's index can be sent too.
            Send(ShadowObjects.ActPick, best);
        }
    }
}
