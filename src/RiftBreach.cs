/*
 * Builds and animates the cosmetic breach of a rift. Build measures how much flat surface is
 * available, then creates edge fragments, hairline cracks, a soot quad and loose rubble, with the
 * fragments, hairlines and soot starting at zero scale. SetOpen takes an opening amount and scales
 * and slides those parts into view, so Build must run first for anything to appear. Fragment
 * meshes and the three materials made in Build are destroyed with this component. Rubble lives
 * under a separate scene object, and its MeshKeeper frees the rubble meshes. Surface-derived
 * materials are cached statically per source material, and the soot texture is shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel
{
    /// <summary>
    /// Der Riss als Bruch in Wand oder Boden: Bruchstücke an den Kanten, feine
    /// Haarrisse, ein Russfleck dahinter und Geröll davor. Alles Kosmetik.
    /// </summary>
    internal class RiftBreach : MonoBehaviour
    {
        /// <summary>
        /// Per-fragment state for SetOpen: basePos is the closed position, side is the unit
        /// direction in the plane along which it slides, and half is the half crack width at its
        /// path point, which sets how far it slides.
        /// </summary>
        class Frag { public Transform t; public Vector3 basePos; public Vector3 side; public float half; }
        /// <summary>
        /// Holds fragment meshes only, which OnDestroy destroys; rubble meshes go to the MeshKeeper
        /// instead.
        /// </summary>
        readonly List<Frag> frags = new List<Frag>();
        readonly List<Mesh> meshes = new List<Mesh>();
        FractureMesh hair;
        Transform soot;
        Material sootMat, darkMat, darkEdge;
        /// <summary>
        /// Local z offset of the crack plane, used as the reference depth for the flatness rays,
        /// the fragments and the soot quad.
        /// </summary>
        const float Surface = -0.025f;

        // Ersatzmaterialien mit Standard-Shader, je Quellmaterial nur einmal gebaut.
        static readonly Dictionary<Material, Material> usable = new Dictionary<Material, Material>();
        /// <summary>
        /// Built once by SootTex and shared by every instance; OnDestroy leaves it alone.
        /// </summary>
        static Texture2D sootTex;

        /// <summary>
        /// Wie weit der Riss flach auf der Fläche liegen kann: ein Strahlenraster sucht
        /// Hindernisse vor der Fläche, jedes davon verkleinert das gewünschte Maß.
        /// </summary>
        private Vector2 FlatExtent(Vector2 want)
        {
            Vector3 fwd = transform.forward, rt = transform.right, up = transform.up;
            Vector3 origin = transform.position + fwd * Surface;
            var blockers = new List<Vector2>();
            const float step = 0.15f;
            // Samples a grid with 0.15 spacing over plus or minus want, and the +0.001 keeps the
            // last column and row despite float drift; for want (1.5, 1.4) that is 21 by 19 rays.
            for (float x = -want.x; x <= want.x + 0.001f; x += step)
                for (float y = -want.y; y <= want.y + 0.001f; y += step)
                {
                    RaycastHit h;
                    // Each ray starts 0.3 in front of the origin plane and runs back along
                    // -forward for at most 0.45, so it reaches 0.15 behind that plane.
                    if (!Physics.Raycast(origin + rt * x + up * y + fwd * 0.3f, -fwd, out h, 0.45f,
                                         Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    // Only hits within 0.05 of the origin plane whose normal lies within about 18
                    // degrees of forward are recorded.
                    if (Mathf.Abs(h.distance - 0.3f) >= 0.05f || Vector3.Dot(h.normal, fwd) <= 0.95f) continue;
                    // Movable colliders, those with a rigidbody or a PhysGrabObject in a parent,
                    // are never recorded.
                    if (h.collider.attachedRigidbody != null ||
                        h.collider.GetComponentInParent<PhysGrabObject>() != null) continue;
                    blockers.Add(new Vector2(x, y));
                }
            Vector2 e = want;
            // Shrinks the extent one recorded point at a time, for at most 64 passes. The point
            // still inside with the largest normalized coordinate decides, and only its dominant
            // axis is pulled to 0.01 inside it. Example: point (0.9, 0.3) in (1.5, 1.4) gives
            // ratios 0.6 and about 0.21, so e.x becomes 0.89 and that point drops out.
            for (int iter = 0; iter < 64; iter++)
            {
                Vector2 worst = Vector2.zero; bool have = false; float worstF = -1f;
                foreach (var p in blockers)
                {
                    if (Mathf.Abs(p.x) > e.x || Mathf.Abs(p.y) > e.y) continue;
                    float f = Mathf.Max(Mathf.Abs(p.x) / e.x, Mathf.Abs(p.y) / e.y);
                    if (f > worstF) { worstF = f; worst = p; have = true; }
                }
                // No recorded point remains inside, so the extent is final; with none at all the
                // result is want minus the margin, e.g. 1.45 by 1.35.
                if (!have) break;
                // Ties go to x: a point at the centre has both ratios 0, sets e.x to -0.01 and
                // ends the loop below.
                if (Mathf.Abs(worst.x) / e.x >= Mathf.Abs(worst.y) / e.y) e.x = Mathf.Abs(worst.x) - 0.01f;
                else e.y = Mathf.Abs(worst.y) - 0.01f;
                // Stops once either axis falls below slightly more than its floor; the margin and
                // floors after the loop then apply.
                if (e.x < 0.5225f || e.y < 1.092f) break;
            }
            // Leaves a further 0.05 clearance; the 0.89 from the example ends as 0.84, while the
            // centre case gives -0.06 and is lifted to the floor 0.475.
            e.x = Mathf.Max(e.x - 0.05f, 0.475f);
            e.y = Mathf.Max(e.y - 0.05f, 1.05f);
            return e;
        }

        public void Build(System.Random rng, CrackSurface s, CrackPath main, RiftKind kind)
        {
            // Fragments and rubble both use this material, taken from what the surface at the rift
            // shows.
            var mat = SurfaceMaterial(transform.position, transform.forward);
            var extent = FlatExtent(new Vector2(1.5f, 1.4f));
            // Hairlines are confined to the measured flat extent.
            var cs = s; cs.min = -extent; cs.max = extent;
            // The soot quad spans twice the extent, capped at 3.04 by 3.15; a full extent of 1.45
            // by 1.35 gives 2.9 by 2.7.
            sootSize = new Vector2(Mathf.Min(3.04f, extent.x * 2f),
                                   Mathf.Min(3.15f, extent.y * 2f));

            // 1) Bruchstücke entlang der Risskanten
            for (int i = 1; i < main.pts.Count - 1; i++)
            {
                // Only interior path points are used, because the tangent needs both neighbours;
                // points whose full width is below 0.06 get no fragments.
                float half = main.width[i] * 0.5f;
                if (half < 0.030f) continue;
                Vector2 t = (main.pts[i + 1] - main.pts[i - 1]).normalized;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each side is skipped with probability 0.25, so the edges stay irregular.
                    if (rng.NextDouble() < 0.25) continue;
                    Vector2 fall = new Vector2(-t.y, t.x) * side;
                    // Random size from 0.07 to 0.17, scaled from 0.7 at zero width up to 1.25 once
                    // half reaches 0.475, since Lerp clamps its factor.
                    float size = Mathf.Lerp(0.07f, 0.17f, (float)rng.NextDouble()) * Mathf.Lerp(0.7f, 1.25f, half / 0.475f);
                    float thick = Mathf.Lerp(0.025f, 0.05f, (float)rng.NextDouble());
                    Mesh m = Chunk(rng, size, thick);
                    meshes.Add(m);
                    Vector3 sideV = new Vector3(fall.x, fall.y, 0f);
                    // Starts just off the surface and about half the fragment size out from the
                    // crack line on its side.
                    Vector3 basePos = new Vector3(main.pts[i].x, main.pts[i].y, Surface + 0.004f) + sideV * (size * 0.55f);
                    // The tilt axis lies in the surface plane at right angles to the slide
                    // direction, so each fragment gets a random spin about local z and then leans
                    // 12 to 38 degrees about this axis.
                    Vector3 axis = Vector3.Cross(-sideV, Vector3.forward);
                    Quaternion rot = Quaternion.AngleAxis(Mathf.Lerp(12f, 38f, (float)rng.NextDouble()), axis)
                                   * Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 360f);
                    // Created at zero scale; SetOpen makes it visible.
                    Transform fr = Piece("Bruchstueck", m, mat, basePos, rot);
                    frags.Add(new Frag { t = fr, basePos = basePos, side = sideV, half = half });
                }
            }
            // 2) Feine Nebenrisse vom Hauptriss aus
            var hairlines = new List<CrackPath>();
            int last = main.pts.Count - 1;
            for (int k = 0; k < 14; k++)
            {
                // Up to 14 side cracks branch from points between 5 and 95 percent along the main
                // path; the clamp keeps the index in range.
                int idx = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(0.05f, 0.95f, (float)rng.NextDouble()) * last), 0, last);
                float dir = rng.NextDouble() < 0.5 ? -1f : 1f;
                // Starts beside the main crack on the chosen side, shifted along local x by 0.45
                // of the width there.
                Vector2 start = main.pts[idx] + new Vector2(dir * main.width[idx] * 0.45f, 0f);
                // Points roughly away along x, within 0.9 radians; branches from the first two
                // points instead head down, and those from the last two head up, within 0.7
                // radians.
                float baseAng = (dir > 0 ? 0f : Mathf.PI) + Mathf.Lerp(-0.9f, 0.9f, (float)rng.NextDouble());
                if (idx <= 1 || idx >= last - 1)
                    baseAng = (idx <= 1 ? -Mathf.PI * 0.5f : Mathf.PI * 0.5f) + Mathf.Lerp(-0.7f, 0.7f, (float)rng.NextDouble());
                // Starts outside the flat extent are dropped, so fewer than 14 hairlines can
                // result.
                if (!cs.Inside(start)) continue;
                FractureArt.Ray(rng, cs, start, baseAng, Mathf.Lerp(0.35f, 1.1f, (float)rng.NextDouble()), 0.022f, 0, 0f, 0f, hairlines);
            }

            // 3) Dunkle Haarrisse mit Rand
            darkMat = ShadowArt.SpriteMat(null, new Color(0.01f, 0.008f, 0.012f, 0.95f));
            // Queues 2989, 2990 and 2991 draw the soot, then the dark fill, then its edge, so each
            // layer lies over the one before.
            darkMat.renderQueue = 2990;
            darkEdge = FractureArt.Dark(0.55f);
            darkEdge.renderQueue = 2991;
            hair = FractureArt.Build(transform, cs, hairlines, darkMat, darkEdge, Vector2.one, Surface + 0.003f, 0.018f, false);
            // Hairlines stay hidden until SetOpen.
            hair.Scale = 0f;

            // 4) Russfleck hinter dem Riss, ohne Schattenwurf
            sootMat = ShadowArt.SpriteMat(SootTex(), new Color(0.02f, 0.015f, 0.02f, 0.75f));
            sootMat.renderQueue = 2989;
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the soot quad is purely visual.
            Destroy(quad.GetComponent<Collider>());
            quad.name = "Russ";
            soot = quad.transform;
            soot.SetParent(transform, false);
            // Sits 0.002 off Surface along local z, half the fragments' 0.004 offset.
            soot.localPosition = new Vector3(0f, 0f, -0.023f);
            soot.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Stays at zero scale until SetOpen applies sootSize.
            soot.localScale = Vector3.zero;
            var rend = quad.GetComponent<MeshRenderer>();
            rend.sharedMaterial = sootMat;
            rend.shadowCastingMode = ShadowCastingMode.Off;

            Rubble(rng, mat, kind);
        }

        /// <summary>Öffnungsgrad; 0 ist geschlossen.</summary>
        public void SetOpen(float open)
        {
            // Negative values count as closed. Values above 1 keep sliding fragments outward while
            // everything else stays at full size.
            open = Mathf.Max(0f, open);
            // Fragments reach full size at open 0.625, hairlines at about 0.77 and soot at 1. At
            // open 0.5, fragment scale is 0.8, hair is 0.65 and soot is half of sootSize.
            float vis = Mathf.Clamp01(open * 1.6f);
            foreach (var f in frags)
                if (f.t != null)
                {
                    // Slides each fragment along side by open times its half width; half 0.1 at
                    // open 0.5 moves it 0.05 from its base.
                    f.t.localPosition = f.basePos + f.side * (f.half * open);
                    f.t.localScale = Vector3.one * vis;
                }
            // The null checks let SetOpen run before Build, or after a part was destroyed, without
            // effect.
            if (hair != null) hair.Scale = Mathf.Clamp01(open * 1.3f);
            if (soot != null) soot.localScale = new Vector3(sootSize.x, sootSize.y, 1f) * Mathf.Clamp01(open);
        }

        /// <summary>
        /// Geröll vor dem Riss, per Strahl auf den Boden gelegt. Bewegliche Dinge und
        /// steile Flächen bekommen keines.
        /// </summary>
        private void Rubble(System.Random rng, Material mat, RiftKind kind)
        {
            // The holder is not parented to the rift, so rubble stays in the scene when this
            // component is destroyed.
            var holder = new GameObject("SelteRel_Schutt").transform;
            // Das Geröll liegt frei in der Szene; seine Meshes räumt der Halter beim Zerstören weg.
            var keeper = holder.gameObject.AddComponent<MeshKeeper>();
            // Nine attempts; missed rays or rejected surfaces simply leave fewer pieces.
            for (int i = 0; i < 9; i++)
            {
                Vector3 at;
                if (kind == RiftKind.Floor)
                {
                    // Floor rifts scatter around the centre in the rift plane, 0.6 to 1.4 widths
                    // across and 0.45 to 0.7 heights along up. The ray then starts half a unit
                    // above in world up.
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                    Vector2 pos = new Vector2(Mathf.Cos(a) * LevelRift.Width * Mathf.Lerp(0.6f, 1.4f, (float)rng.NextDouble()),
                                              Mathf.Sin(a) * LevelRift.Height * Mathf.Lerp(0.45f, 0.7f, (float)rng.NextDouble()));
                    at = transform.position + transform.right * pos.x + transform.up * pos.y + Vector3.up * 0.5f;
                }
                else
                {
                    // Other rifts place pieces 0.15 to 0.7 in front and up to 0.6 sideways; Back
                    // rifts also shift the start by -0.4 to 0.1 times the rift height.
                    float upShift = kind == RiftKind.Back ? Mathf.Lerp(-0.4f, 0.1f, (float)rng.NextDouble()
                                        ) * LevelRift.Height : 0f;
                    at = transform.position + transform.forward * Mathf.Lerp(0.15f, 0.7f, (float)rng.NextDouble())
                         + transform.right * Mathf.Lerp(-0.6f, 0.6f, (float)rng.NextDouble()) + transform.up * upShift;
                }
                RaycastHit h;
                if (!Physics.Raycast(at, Vector3.down, out h, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                // Rejects surfaces steeper than about 46 degrees.
                if (h.normal.y < 0.7f) continue;
                if (h.collider.attachedRigidbody != null) continue;   // nichts anrühren
                float size = Mathf.Lerp(0.030f, 0.090f, (float)rng.NextDouble());
                // Thickness is 40 to 80 percent of a size between 0.03 and 0.09.
                var m = Chunk(rng, size, size * Mathf.Lerp(0.4f, 0.8f, (float)rng.NextDouble()));
                keeper.list.Add(m);
                var go = new GameObject("Schutt");
                go.transform.SetParent(holder, false);
                // LookRotation aligns the chunk's local z, its thickness axis, with the hit
                // normal, so the flat underside rests on the ground, sunk 0.005 in. The chunk is
                // then tilted up to 15 degrees and spun.
                go.transform.SetPositionAndRotation(
                    h.point - h.normal * 0.005f,
                    Quaternion.LookRotation(h.normal) * Quaternion.Euler(Mathf.Lerp(-15f, 15f, (float)rng.NextDouble()),
                              Mathf.Lerp(-15f, 15f, (float)rng.NextDouble()), (float)rng.NextDouble() * 360f));
                go.AddComponent<MeshFilter>().sharedMesh = m;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }

        /// <summary>
        /// Creates a child at zero scale with the shared mesh and material; the caller keeps the
        /// mesh for cleanup.
        /// </summary>
        private Transform Piece(string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// Ein kleiner, unregelmäßiger Brocken: Vieleck mit flacher Unterseite,
        /// leicht gewölbtem Deckel und Mantel in der angegebenen Dicke.
        /// </summary>
        private static Mesh Chunk(System.Random rng, float size, float thick)
        {
            // Uses 5 to 7 corners, since Next(3) yields 0 to 2.
            int n = 5 + rng.Next(3);
            var outline = new Vector2[n];
            float a0 = (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < n; i++)
            {
                // Corners are evenly spaced with up to 0.35 radians of jitter, at radius 0.3 to
                // 0.55 times size, so the outline is roughly size across.
                float a = a0 + i * Mathf.PI * 2f / n + Mathf.Lerp(-0.35f, 0.35f, (float)rng.NextDouble());
                float r = size * 0.5f * Mathf.Lerp(0.6f, 1.1f, (float)rng.NextDouble());
                outline[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            }
            // No vertex is shared between triangles, so normals stay flat per face. Each corner
            // adds 10 vertices and 4 triangles, e.g. 50 and 20 for 5 corners.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            // The lid apex sits 15 percent above the rim, which gives the slight dome.
            Vector3 C = new Vector3(0f, 0f, thick * 1.15f);
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                Vector3 a = new Vector3(outline[i].x, outline[i].y, thick);
                Vector3 b = new Vector3(outline[k].x, outline[k].y, thick);
                int s = v.Count;
                v.Add(C); v.Add(a); v.Add(b);
                uv.Add(Vector2.zero); uv.Add(outline[i]); uv.Add(outline[k]);
                tri.Add(s); tri.Add(s + 2); tri.Add(s + 1);                // Deckel
                s = v.Count;
                v.Add(Vector3.zero); v.Add(new Vector3(outline[i].x, outline[i].y, 0f)); v.Add(new Vector3(outline[k].x, outline[k].y, 0f));
                uv.Add(Vector2.zero); uv.Add(outline[i]); uv.Add(outline[k]);
                tri.Add(s); tri.Add(s + 1); tri.Add(s + 2);                // Boden
                s = v.Count;
                Vector3 p0 = new Vector3(outline[i].x, outline[i].y, 0f);
                Vector3 p1 = new Vector3(outline[k].x, outline[k].y, 0f);
                v.Add(p0); v.Add(p1); v.Add(b); v.Add(a);                  // Mantel
                float seg = (outline[k] - outline[i]).magnitude;
                // Side UVs run along edge length and thickness in the mesh's own units, while lid
                // and base reuse the outline coordinates.
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(seg, 0f)); uv.Add(new Vector2(seg, thick)); uv.Add(new Vector2(0f, thick));
                // Two triangles per side quad.
                tri.Add(s); tri.Add(s + 2); tri.Add(s + 1); tri.Add(s); tri.Add(s + 3); tri.Add(s + 2);
            }
            var mesh = new Mesh { name = "SelteRel_Scholle" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            // Nach außen zeigen (die Masse ist konvex um ihre Mitte)
            var normals = mesh.normals;
            // Sums how far the normals point away from the mid-height centre. A negative sum flips
            // the winding of every triangle together, then normals are recomputed.
            float dot = 0f;
            for (int i = 0; i < v.Count; i++) dot += Vector3.Dot(normals[i], v[i] - new Vector3(0f, 0f, thick * 0.5f));
            if (dot < 0f) { for (int i = 0; i < tri.Count; i += 3) { int t = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = t; } mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); }
            mesh.RecalculateTangents(); mesh.RecalculateBounds();
            return mesh;
        }

        private static Material SurfaceMaterial(Vector3 at, Vector3 n)
        {
            RaycastHit h;
            // Casts from 0.3 in front back through the surface, reaching 0.3 behind it.
            if (Physics.Raycast(at + n * 0.3f, -n, out h, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var rend = h.collider.GetComponent<MeshRenderer>();
                // Die Wand kann eine unsichtbare Kollisionsplatte sein: Ziel ist dann der
                // sichtbare Nachbar an derselben Stelle.
                if (rend == null || !rend.enabled)
                    rend = SiblingSurface(h.collider, h.point) ?? rend;
                // Materials are passed through Usable, which keeps Standard or legacy shaders and
                // converts others.
                if (rend != null && rend.sharedMaterial != null) return Usable(rend.sharedMaterial);
            }
            // With no hit or no usable renderer, a plain grey lit material is used.
            return ShadowStyle.Lit(new Color(0.34f, 0.32f, 0.3f), 0.12f);
        }

        /// <summary>Der sichtbare Renderer desselben Stücks, der den Punkt trägt;
        /// von den Kandidaten der kleinste (das Bauteil, nicht die Halle).</summary>
        private static MeshRenderer SiblingSurface(Collider hit, Vector3 point)
        {
            // Searches under the nearest Module ancestor, or else the whole hierarchy root; only
            // active renderers are listed.
            var owner = hit.GetComponentInParent<Module>();
            var root = owner != null ? owner.transform : hit.transform.root;
            MeshRenderer best = null; float bestVol = float.MaxValue;
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!r.enabled || r.sharedMaterial == null) continue;
                if (r.bounds.size.magnitude < 1.2f) continue;          // Trigger, Griffe
                // Expand grows each size by 0.06, so a point on a face still counts and flat
                // renderers get nonzero volume. A 4 by 3 by 0 plate scores 4.06 by 3.06 by 0.06,
                // about 0.75, and beats a room whose box holds it.
                var b = r.bounds; b.Expand(0.06f);
                if (!b.Contains(point)) continue;
                float v = b.size.x * b.size.y * b.size.z;
                if (v < bestVol) { bestVol = v; best = r; }
            }
            return best;
        }

        private static Material Usable(Material src)
        {
            string sn = src.shader != null ? src.shader.name : "";
            // Standard and legacy shaders are returned unchanged and not cached.
            if (sn.StartsWith("Standard") || sn.StartsWith("Legacy Shaders/")) return src;
            Material m;
            // The null check rebuilds an entry whose cached material was destroyed.
            if (usable.TryGetValue(src, out m) && m != null) return m;
            var sh = ShadowStyle.StandardShader;
            // Without a Standard shader the grey fallback is returned and nothing is cached.
            if (sh == null) return ShadowStyle.Lit(new Color(0.34f, 0.32f, 0.3f), 0.12f);
            m = new Material(sh) { name = "SelteRel_Bruch_" + src.name };
            if (src.HasProperty("_MainTex") && src.mainTexture != null)
            { m.mainTexture = src.mainTexture; m.mainTextureScale = src.mainTextureScale; }
            // Colour comes from _Color, else _BaseColor, else neutral grey, and alpha is forced to
            // 1.
            Color c = src.HasProperty("_Color") ? src.color
                    : src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor")
                    : new Color(0.5f, 0.48f, 0.45f);
            c.a = 1f;
            m.color = c;
            m.SetFloat("_Glossiness", 0.1f);
            m.SetFloat("_Metallic", 0f);
            // Caches the copy under its source material for every later rift.
            return usable[src] = m;
        }

        /// <summary>Russfleck: runde Maske, die zum Rand hin weich und mit Rauschen ausläuft.</summary>
        private static Texture2D SootTex()
        {
            if (sootTex != null) return sootTex;
            const int res = 128;
            var px = new Color[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    // dx and dy run from -0.5 to 0.5, so r is 0 at the centre, 1 at the edge
                    // midpoints and about 1.41 at the corners.
                    float dx = x / (res - 1f) - 0.5f, dy = y / (res - 1f) - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    // Two Perlin layers weighted 0.6 and 0.4 give noise of roughly 0 to 1. This
                    // moves where alpha reaches zero: at r about 1.33 with no noise and about 0.74
                    // with full noise.
                    float noise = Mathf.PerlinNoise(dx * 7f + 3.1f, dy * 7f + 1.7f) * 0.6f
                                + Mathf.PerlinNoise(dx * 19f, dy * 19f) * 0.4f;
                    float a = Mathf.Clamp01(1f - r * (0.75f + 0.6f * noise));
                    // White with squared alpha for a softer rim, so the material colour supplies
                    // the darkness; alpha is 1 at the centre.
                    px[y * res + x] = new Color(1f, 1f, 1f, a * a);
                }
            // Mipmaps are enabled here and generated by Apply(true).
            sootTex = new Texture2D(res, res, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "SelteRel_Russ"
            };
            sootTex.SetPixels(px);
            sootTex.Apply(true);
            return sootTex;
        }

        /// <summary>
        /// Full soot quad scale, set in Build and scaled by SetOpen.
        /// </summary>
        Vector2 sootSize;

        /// <summary>
        /// Frees the fragment meshes and the three materials built in Build. The surface material
        /// and the cached copies from Usable are left alone.
        /// </summary>
        void OnDestroy()
        {
            foreach (var m in meshes) if (m != null) Destroy(m);
            if (sootMat != null) Destroy(sootMat);
            if (darkMat != null) Destroy(darkMat);
            if (darkEdge != null) Destroy(darkEdge);
        }

        /// <summary>
        /// Sits on the rubble holder and destroys the rubble meshes together with it.
        /// </summary>
        class MeshKeeper : MonoBehaviour
        {
            public readonly List<Mesh> list = new List<Mesh>();

            void OnDestroy()
            {
                foreach (var m in list) if (m != null) Destroy(m);
            }
        }
    }
}
