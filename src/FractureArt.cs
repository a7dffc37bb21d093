/*
 * Builds the glowing crack effect. Star and Ray grow random, branching polylines on a
 * CrackSurface, and each point carries a width and an appearance time. Build turns those paths
 * into a FractureMesh child. FractureMesh holds two ribbon meshes: an inner strip for the galaxy
 * material and a four-column glow strip that samples the Edge texture. It rewrites their vertices
 * each frame while the crack grows, or when Scale changes. GalaxyWindow shifts each registered
 * galaxy texture with the main camera and destroys those materials with itself, while Shard makes
 * a small random four-sided mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    internal static class FractureArt
    {
        public static readonly Color GlowColor = new Color(0.65f, 0.3f, 1f);
        /// <summary>
        /// Built on first use and then shared by every material that Glow and Dark create.
        /// </summary>
        private static Texture2D edge;
        private static Shader sprite;

        /// <summary>
        /// With d as the distance to the nearer border, alpha has a Gaussian core peaking at d =
        /// 0.3, a body rising to 0.7 from the border up to that point, and a faint tail inward. At
        /// d = 0.3 the core is 1, so alpha clamps to 1 and the colour is the pale tone. At the
        /// middle, d = 0.5, alpha is about 0.1·e^-4 ≈ 0.002.
        /// </summary>
        private static Texture2D Edge
        {
            get
            {
                if (edge != null) return edge;
                Color[] row = new Color[256];
                int n = 128;
                for (int i = 0; i < n; i++)
                {
                    float s = (i + 0.5f) / n;
                    float d = s < 0.5f ? s : 1f - s;
                    float core = Mathf.Exp(-Mathf.Pow((d - 0.3f) / 0.03f, 2f));
                    float body = d < 0.3f ? Mathf.Pow(d / 0.3f, 2.2f) * 0.7f : 0f;
                    float tail = d >= 0.3f ? 0.1f * Mathf.Exp(-(d - 0.3f) / 0.05f) : 0f;
                    Color c = Color.Lerp(GlowColor, new Color(1f, 0.93f, 1f), core);
                    c.a = Mathf.Clamp01(core + body + tail);
                    // Both rows of the 2-texel-high texture get the same colour, so any v
                    // coordinate samples the same profile.
                    row[i] = row[n + i] = c;
                }
                edge = new Texture2D(n, 2, TextureFormat.RGBA32, false);
                // Clamp keeps bilinear sampling at u = 0 and u = 1 from blending in the opposite
                // border.
                edge.wrapMode = TextureWrapMode.Clamp;
                edge.filterMode = FilterMode.Bilinear;
                edge.name = "SelteRel_Risskante";
                edge.SetPixels(row);
                edge.Apply();
                return edge;
            }
        }

        public static Material Galaxy()
        {
            // The shader lookup is cached, but each call still returns a new Material that the
            // caller must destroy.
            if (sprite == null) sprite = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            var m = new Material(sprite);
            m.name = "SelteRel_RissGalaxie";
            m.mainTexture = OracleArt.Nebula();
            m.color = new Color(1.7f, 1.5f, 2f);
            m.renderQueue = 3000;
            return m;
        }

        public static Material Glow()
        {
            Material m = Vfx.Additive(Edge);
            m.name = "SelteRel_RissLeuchten";
            Vfx.Tint(m, Color.white);
            // Queue 3001 sorts after the galaxy's 3000, so the glow draws over the galaxy
            // interior.
            m.renderQueue = 3001;
            return m;
        }

        public static Material Dark(float alpha)
        {
            // Uses the same Edge alpha profile, tinted black and scaled by the given alpha.
            Material m = ShadowArt.SpriteMat(Edge, new Color(0f, 0f, 0f, alpha));
            m.name = "SelteRel_RissSchatten";
            return m;
        }

        /// <summary>
        /// Uniform value in [a, b), because NextDouble returns [0, 1).
        /// </summary>
        private static float Range(System.Random rng, float a, float b) =>
            Mathf.Lerp(a, b, (float)rng.NextDouble());

        // Strahlen zum Sternriss: fallweise gezackt. Sie enden, sobald sie die Glasfläche verlassen.
        public static void Star(System.Random rng, CrackSurface s, Vector2 at, int rays,
            float len, float width, float t0, float dur, List<CrackPath> into)
        {
            // A random base angle plus even spacing gives each ray its own sector. With 5 rays the
            // spacing is about 1.257 rad, and the ±0.4 jitter keeps neighbours at least about
            // 0.457 rad apart.
            float a0 = Range(rng, 0f, Mathf.PI * 2f);
            for (int i = 0; i < rays; i++)
                Ray(rng, s, at, a0 + i * Mathf.PI * 2f / rays + Range(rng, -0.4f, 0.4f),
                    len * Range(rng, 0.55f, 1.15f), width * Range(rng, 0.75f, 1.2f),
                    0, t0, dur, into);
        }

        /// <summary>
        /// Adds one path to into, then walks it as a random walk. A recursive call may append
        /// branches after it, and all branches share the same rng.
        /// </summary>
        public static void Ray(System.Random rng, CrackSurface s, Vector2 p, float ang,
            float len, float w, int depth, float t0, float dur, List<CrackPath> into)
        {
            var path = new CrackPath();
            into.Add(path);
            path.pts.Add(p);
            path.width.Add(w);
            path.time.Add(t0);
            float done = 0f;
            int guard = 0;
            // Stops when the walked length reaches len, at the first step that would leave the
            // surface, or after 200 steps.
            while (done < len && guard++ < 200)
            {
                ang += Range(rng, -0.55f, 0.55f);
                // Each step turns by up to ±0.55 rad and moves 0.06–0.17.
                float step = Range(rng, 0.06f, 0.17f);
                Vector2 np = p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * step;
                if (!s.Inside(np)) break;
                p = np;
                done += step;
                float f = Mathf.Clamp01(done / len);
                // The width tapers as (1 − f)^0.7 with noise. For w = 0.05 at f = 0.5 it is about
                // 0.031 before the 0.55–1.4 factor.
                float w2 = w * Mathf.Pow(1f - f, 0.7f) * Range(rng, 0.55f, 1.4f);
                // Appearance time runs linearly from t0 to t0 + dur as the walked fraction goes
                // from 0 to 1.
                float t = t0 + f * dur;
                path.pts.Add(p);
                path.width.Add(w2);
                path.time.Add(t);
                // Each step has a 15% chance to branch, but only while depth < 2 and f < 0.8. A
                // branch starts at this point and time, turns 0.5–1.2 rad to a random side, and
                // covers 40–80% of the remaining length at 70% width and 70% duration.
                if (depth < 2 && f < 0.8f && rng.NextDouble() < 0.15)
                    Ray(rng, s, p, ang + (rng.NextDouble() < 0.5 ? -1f : 1f) * Range(rng, 0.5f, 1.2f),
                        (len - done) * Range(rng, 0.4f, 0.8f), w2 * 0.7f, depth + 1, t, dur * 0.7f, into);
            }
            // Forces the hair-thin tip.
            path.width[path.width.Count - 1] = 0f;
            // If the first step already left the surface, only the start point exists, so the path
            // is dropped.
            if (path.pts.Count < 2) into.Remove(path);
        }

        public static FractureMesh Build(Transform parent, CrackSurface s, List<CrackPath> paths,
            Material galaxy, Material glow, Vector2 uvScale, float lift, float glowWidth, bool grow)
        {
            var host = new GameObject("Risse");
            host.transform.SetParent(parent, true); // keeps world identity: the vertices are already world points
            // Init builds and attaches the meshes at once.
            var fm = host.AddComponent<FractureMesh>();
            fm.Init(s, paths, galaxy, glow, uvScale, lift, glowWidth, grow);
            return fm;
        }

        /// <summary>
        /// Four jittered vertices scaled by size: an apex at y 0.55 and three lower corners, joined
        /// by four triangles into a closed tetrahedron.
        /// </summary>
        public static Mesh Shard(System.Random rng, float size)
        {
            var v = new[]
            {
                new Vector3(Range(rng, -0.1f, 0.1f), 0.55f, Range(rng, -0.1f, 0.1f)) * size,
                new Vector3(-0.30f, -0.30f, Range(rng, -0.05f, 0.15f)) * size,
                new Vector3( 0.30f, -0.35f, Range(rng, -0.15f, 0.05f)) * size,
                new Vector3(Range(rng, -0.1f, 0.1f), -0.15f, 0.28f) * size,
            };
            var m = new Mesh { name = "SelteRel_Splitter", vertices = v, uv = new[]
            {
                new Vector2(Range(rng, 0f, 1f), 0.30f), new Vector2(0.20f, 0.60f),
                new Vector2(0.35f, 0.45f), new Vector2(0.25f, 0.50f),
            }, triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 } };
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>
    /// Every path point becomes one row. The inner mesh gets 2 vertices per row (left and right of
    /// the centre), and the glow mesh gets 4 (outer left, inner left, inner right, outer right).
    /// Triangles only join consecutive rows of the same path.
    /// </summary>
    internal class FractureMesh : MonoBehaviour
    {
        private Vector3[] c, side;
        private float[] half, glowHalf, appear;
        private bool[] start;
        private int rows;
        private Mesh inner, glowMesh;
        /// <summary>
        /// Vertex and UV buffers are kept and rewritten in place by every Apply.
        /// </summary>
        private Vector3[] vi, vg;
        private Vector2[] ui;
        private CrackSurface surf;
        private Vector2 uvScale;
        /// <summary>
        /// lastScale starts at −1, which differs from any normal Scale.
        /// </summary>
        private float clock, end, lastScale = -1f;
        private bool growing;
        public float Scale = 1f;

        // Jeder Pfad wächst von der dicken Wurzel zur haarfeinen Spitze.
        public void Init(CrackSurface s, List<CrackPath> paths, Material galaxy, Material glow,
            Vector2 uvs, float lift, float glowWidth, bool grow)
        {
            surf = s;
            uvScale = uvs;
            rows = 0;
            // The row count is the total of all path points, and every per-row array is sized to
            // it.
            foreach (var p in paths) rows += p.pts.Count;
            c = new Vector3[rows]; side = new Vector3[rows];
            half = new float[rows]; glowHalf = new float[rows];
            appear = new float[rows]; start = new bool[rows];
            int r = 0;
            var ti = new List<int>(); var tg = new List<int>();
            foreach (var path in paths)
            {
                int n = path.pts.Count;
                for (int i = 0; i < n; i++, r++)
                {
                    c[r] = s.At(path.pts[i], lift);
                    // The tangent is a central difference. The first and last points fall back to
                    // a one-sided difference through the clamped indices.
                    Vector2 t = path.pts[Mathf.Min(n - 1, i + 1)] - path.pts[Mathf.Max(0, i - 1)];
                    Vector3 w = (s.r * t.x + s.u * t.y).normalized;
                    // The crossing direction is the cross product of s.n with the tangent mapped
                    // onto s.r and s.u. The half width is applied along it.
                    side[r] = Vector3.Cross(s.n, w).normalized;
                    half[r] = path.width[i] * 0.5f;
                    // die hauchdünne Glanzlinie wächst mit wie der Riss, nicht sofort auf volle Breite
                    glowHalf[r] = glowWidth * (0.35f + 0.65f * Mathf.Clamp01(path.width[i] / 0.06f));
                    // Without growth every row gets −1, so it counts as already visible.
                    appear[r] = grow ? path.time[i] : -1f;
                    end = Mathf.Max(end, appear[r]);
                    // Marks where a path begins, so Apply never reads the previous row across a
                    // path boundary.
                    start[r] = i == 0;
                    if (i == 0) continue;
                    int a = r - 1, b = r;
                    // Two triangles join the left/right pair of the previous row a to those of row
                    // b.
                    ti.AddRange(new[] { 2 * a, 2 * b, 2 * a + 1, 2 * a + 1, 2 * b, 2 * b + 1 });
                    // Leuchtstreifen: 0=außen, 0.3=Kante, 0.7=Kante, 1=außen
                    for (int k = 0; k < 3; k++)
                    {
                        // For k = 0, 1 and 2 this makes the strips outer-left→edge, edge→edge
                        // across the crack, and edge→outer-right.
                        int p = 4 * a + k, q = 4 * b + k;
                        tg.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                    }
                }
            }
            vi = new Vector3[rows * 2];
            ui = new Vector2[rows * 2];
            vg = new Vector3[rows * 4];
            var ug = new Vector2[rows * 4];
            for (int i = 0; i < rows; i++)
            {
                // The u columns 0, 0.3, 0.7 and 1 put Edge's bright peaks at d = 0.3 exactly on
                // the crack borders. The crack interior spans 0.3–0.7, where alpha is low.
                ug[4 * i] = new Vector2(0f, .5f);
                ug[4 * i + 1] = new Vector2(0.3f, .5f);
                ug[4 * i + 2] = new Vector2(0.7f, .5f);
                ug[4 * i + 3] = new Vector2(1f, .5f);
            }
            inner = new Mesh { name = "SelteRel_RissInnen" };
            glowMesh = new Mesh { name = "SelteRel_RissRand" };
            // Marked dynamic because Apply rewrites the vertices frame after frame.
            inner.MarkDynamic();
            glowMesh.MarkDynamic();
            inner.vertices = vi;
            inner.uv = ui;
            inner.triangles = ti.ToArray();
            glowMesh.vertices = vg;
            glowMesh.uv = ug;
            glowMesh.triangles = tg.ToArray();
            // Each mesh goes on its own child with its own renderer, and shadows are off for both.
            Part("Galaxie", inner, galaxy);
            Part("Leuchten", glowMesh, glow);
            growing = grow;
            // Fills the vertices once, so the first frame already shows the start state.
            Apply();
        }

        private void Part(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private void Update()
        {
            if (growing)
            {
                clock += Time.deltaTime;
                // When the clock passes the last appearance time, growth ends. This Apply still
                // runs, and the next one uses now = MaxValue, showing every row at full width.
                if (clock > end) growing = false;
                Apply();
                return;
            }
            // Once growth is over, the meshes are rebuilt only when Scale changes.
            if (!Mathf.Approximately(Scale, lastScale)) Apply();
        }

        private void Apply()
        {
            lastScale = Scale;
            Vector3 last = Vector3.zero;
            // Outside growth, MaxValue makes every row count as appeared.
            float now = growing ? clock : float.MaxValue;
            for (int i = 0; i < rows; i++)
            {
                Vector3 g; float h, gh;
                // A start row stays at its point and only gets its width once it appears. An
                // appeared row is full. A row whose predecessor appeared is the moving tip,
                // interpolated between the two rows. For appear 0.2 → 0.6 and now = 0.3, f = 0.25,
                // so the tip sits a quarter of the way along at a quarter of the width. Any other
                // row collapses onto the last centre with zero width.
                if (start[i]) { g = c[i]; h = now >= appear[i] ? half[i] : 0f; }
                else if (now >= appear[i]) { g = c[i]; h = half[i]; }
                else if (now >= appear[i - 1] && appear[i] > appear[i - 1])
                {
                    // The appear[i] > appear[i − 1] test above keeps this division from being by
                    // zero.
                    float f = (now - appear[i - 1]) / (appear[i] - appear[i - 1]);
                    g = Vector3.Lerp(c[i - 1], c[i], f); h = half[i] * f;
                }
                else { g = last; h = 0f; }
                last = g;
                h *= Scale;
                // A collapsed, unreached row gets no glow either, so its triangles stay
                // degenerate.
                gh = h > 0f || now >= appear[i] ? glowHalf[i] * Scale : 0f;
                Vector3 w = side[i];
                vi[2 * i] = g - w * h;
                vi[2 * i + 1] = g + w * h;
                for (int k = 0; k < 2; k++)
                {
                    // The UVs are a planar projection of each vertex, offset from surf.o, onto
                    // surf.r and surf.u. The galaxy texture therefore does not stretch with the
                    // ribbon's width or direction.
                    Vector3 d = vi[2 * i + k] - surf.o;
                    ui[2 * i + k] = new Vector2(Vector3.Dot(d, surf.r) * uvScale.x,
                                                Vector3.Dot(d, surf.u) * uvScale.y);
                }
                // The inner glow vertices coincide with the crack edges, and the outer ones lie
                // another gh beyond them.
                vg[4 * i] = g - w * (h + gh);
                vg[4 * i + 1] = vi[2 * i];
                vg[4 * i + 2] = vi[2 * i + 1];
                vg[4 * i + 3] = g + w * (h + gh);
            }
            inner.vertices = vi;
            inner.uv = ui;
            inner.RecalculateBounds();
            glowMesh.vertices = vg;
            glowMesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // Only the two meshes created in Init are destroyed here, not the materials passed in.
            if (inner != null) Destroy(inner);
            if (glowMesh != null) Destroy(glowMesh);
        }
    }

    // Bewegt die Galaxie innerhalb des Risses wie einen Bildausschnitt unter
    // dem Glas, ohne die Umrisse je zu verändern.
    internal class GalaxyWindow : MonoBehaviour
    {
        /// <summary>
        /// Each entry pairs a material with its surface, the texture scale and the base offset.
        /// </summary>
        private readonly List<(Material m, CrackSurface s, Vector2 scale, Vector2 offset)> windows =
            new List<(Material, CrackSurface, Vector2, Vector2)>();

        public void Add(Material m, CrackSurface s, Vector2 scale, Vector2 offset) =>
            windows.Add((m, s, scale, offset));

        /// <summary>
        /// LateUpdate runs after every Update, so it uses the camera position for the current
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            float t = Time.time;
            foreach (var w in windows)
            {
                // Materials that were already destroyed are skipped, but they stay in the list.
                if (w.m == null) continue;
                // Offset = base offset − 0.9 × the eye's displacement from s.o, dotted with s.r
                // and s.u and scaled, plus a slow drift. For example, with scale.x = 0.5, moving 1
                // unit along s.r shifts u by −0.45.
                Vector3 d = eye - w.s.o;
                w.m.mainTextureOffset = w.offset
                    - new Vector2(Vector3.Dot(d, w.s.r) * w.scale.x,
                                  Vector3.Dot(d, w.s.u) * w.scale.y) * 0.9f
                    + new Vector2(t * 0.004f, t * 0.0015f);
            }
        }

        /// <summary>
        /// The component owns every registered material and destroys them all with itself.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var w in windows)
                if (w.m != null) Destroy(w.m);
        }
    }
}
