/*
 * Builds procedural Unity meshes (a bevelled box, a flat ring or disc, and a chain link tube) and
 * caches each one under a string key made from its rounded parameters, so repeated requests with
 * the same values return the same Mesh instance. BevelBox and Ring describe their surfaces as
 * lists of convex polygons and pass them to Build, which orients, triangulates and UV-maps each
 * polygon. Link fills its own vertex, normal and triangle lists. A cached mesh that Unity has
 * destroyed fails the truthiness test and is rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    static class MeshKit
    {
        /// <summary>
        /// Shared by all builders; the "box", "ring" and "link" key prefixes keep shapes apart, and
        /// entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();
        public static Mesh BevelBox(Vector3 size, float bevel)
        {
            // Writes three values onto the axes given by index (0 to 2), so one face template
            // serves every axis.
            Vector3 P(int a, float va, int t, float vb, int u, float vc)
            { Vector3 v = Vector3.zero; v[a] = va; v[t] = vb; v[u] = vc; return v; }
            Vector3 h = size * 0.5f;
            // Keeps each inset face non-degenerate: size (2,1,4) gives h (1,0.5,2), so bevel is
            // capped at 0.5*0.45 = 0.225.
            bevel = Mathf.Clamp(bevel, 0, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.45f);
            // Sizes are rounded to three decimals, so sizes of 1.0001 and 1.0004 both become "1"
            // and share one cached mesh.
            string key = string.Format(System.Globalization.CultureInfo.InvariantCulture, "box{0:0.###},{1:0.###},{2:0.###},{3:0.####}", size.x, size.y, size.z, bevel);
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            var polys = new List<Vector3[]>();
            float[] hv = { h.x, h.y, h.z };
            // Face-corner coordinate pulled in by the bevel: a half extent of 1 with bevel 0.2
            // gives ±0.8.
            float In(int axis, float sign) => sign * (hv[axis] - bevel);
            for (int a = 0; a < 3; a++)
                for (int sa = -1; sa <= 1; sa += 2)
                {
                    // The other two axes in cyclic order, e.g. a=1 gives t=2, u=0.
                    int t = (a + 1) % 3, u = (a + 2) % 3;
                    polys.Add(new[]
                    {
                        P(a, sa * hv[a], t, In(t, -1), u, In(u, -1)), P(a, sa * hv[a], t, In(t, 1), u, In(u, -1)),
                        P(a, sa * hv[a], t, In(t, 1), u, In(u, 1)), P(a, sa * hv[a], t, In(t, -1), u, In(u, 1)) });
                }
            // With a zero bevel the six faces already meet, so edge strips and corners are
            // skipped.
            if (bevel > 0)
            {
                // For each axis pair (a,b), each of the four sign pairs adds a strip joining face
                // a's inset edge to face b's, running along the third axis c: 3*4 = 12 strips.
                for (int a = 0; a < 3; a++)
                    for (int b = a + 1; b < 3; b++)
                    { int c = 3 - a - b;
                        for (int sa = -1; sa <= 1; sa += 2)
                            for (int sb = -1; sb <= 1; sb += 2)
                                polys.Add(new[]
                                {
                                    P(a, sa * hv[a], b, In(b, sb), c, In(c, -1)),
                                    P(a, sa * hv[a], b, In(b, sb), c, In(c, 1)),
                                    P(b, sb * hv[b], a, In(a, sa), c, In(c, 1)),
                                    P(b, sb * hv[b], a, In(a, sa), c, In(c, -1)) }); }
                // One triangle per box corner, joining the nearest corners of the three faces that
                // meet there.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                            polys.Add(new[]
                            {
                                new Vector3(sx*h.x, In(1, sy), In(2, sz)), new Vector3(In(0, sx), sy*h.y, In(2, sz)),
                                new Vector3(In(0, sx), In(1, sy), sz*h.z) });
            }
            // With inward at -1, Build turns every polygon away from the box centre.
            return cache[key] = Build(polys, "SelteRel_Fase", -1f);
        }
        public static Mesh Ring(float inner, float outer, float height, int segments)
        {
            string key = System.FormattableString.Invariant($"ring{inner:0.###},{outer:0.###},{height:0.###},{segments}");
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            var polys = new List<Vector3[]>();
            // A segment count of zero or less yields an empty mesh. Only the top is capped, and
            // the underside stays open.
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2 / segments, a1 = (i + 1) * Mathf.PI * 2 / segments;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 up = Vector3.up * height;
                if (inner > 0)
                {
                    polys.Add(new[] { d0 * inner + up, d0 * outer + up, d1 * outer + up, d1 * inner + up }); // Deckel
                    polys.Add(new[] { d0 * inner, d1 * inner, d1 * inner + up, d0 * inner + up });           // Innenwand (Normale nach innen)
                }
                else polys.Add(new[] { up, d0 * outer + up, d1 * outer + up });                               // Scheibe
                polys.Add(new[] { d0 * outer, d0 * outer + up, d1 * outer + up, d1 * outer });               // Außenwand
            }
            // Passing inner lets Build tell the inner wall from the outer one. A solid disc falls
            // back to orientation by the polygon centre.
            return cache[key] = Build(polys, "SelteRel_Ring", inner > 0 ? inner : -1f);
        }
        public static Mesh Link(float bend, float straight, float wire)
        {
            string key = System.FormattableString.Invariant($"link{bend:0.####},{straight:0.####},{wire:0.####}");
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            var path = new List<Vector3>();
            // Two 9-point semicircles of radius bend, centred at z=+straight and z=-straight, form
            // a stadium. Its straight sides are the spans path[8]→path[9] and path[17]→path[0].
            for (int i = 0; i <= 8; i++) { float a = Mathf.PI * i / 8f; path.Add(new Vector3(bend * Mathf.Cos(a), 0, straight + bend * Mathf.Sin(a))); }
            for (int i = 0; i <= 8; i++) { float a = Mathf.PI + Mathf.PI * i / 8f; path.Add(new Vector3(bend * Mathf.Cos(a), 0, -straight + bend * Mathf.Sin(a))); }
            int n = path.Count, seg = 8;
            var v = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int s = 0; s < n; s++)
            {
                // Central difference with wrap-around, so the first and last points still get a
                // tangent.
                Vector3 t = (path[(s + 1) % n] - path[(s - 1 + n) % n]).normalized;
                Vector3 w = Vector3.Cross(Vector3.up, t).normalized;
                // Makes the horizontal side vector point away from the origin, so j=0 of every
                // ring lies on the outside of the loop.
                if (Vector3.Dot(w, path[s]) < 0) w = -w;
                for (int j = 0; j < seg; j++)
                {
                    float a = Mathf.PI * 2 * j / seg;
                    Vector3 dir = w * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
                    // Ring s occupies vertices s*seg to s*seg+seg-1, 144 in all for 18 rings of 8.
                    v.Add(path[s] + dir * wire); nrm.Add(dir); uv.Add(new Vector2((float)s / n, (float)j / seg));
                }
            }
            for (int s = 0; s < n; s++)
                for (int j = 0; j < seg; j++)
                {
                    // The (s+1)%n term closes the tube: at s=17, c and d index ring 0.
                    int a = s * seg + j, b = s * seg + (j + 1) % seg, c = (s + 1) % n * seg + j, d = (s + 1) % n * seg + (j + 1) % seg;
                    tris.AddRange(new[] { a, b, c, b, d, c });
                }
            var mesh = new Mesh { name = "SelteRel_Kettenglied" };
            mesh.SetVertices(v); mesh.SetNormals(nrm); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            // Every quad uses the same index pattern, so checking whether the first triangle faces
            // along its vertex normal decides the winding for all. Swapping the second and third
            // index reverses every triangle.
            if (Vector3.Dot(Vector3.Cross(v[tris[1]] - v[tris[0]], v[tris[2]] - v[tris[0]]), nrm[tris[0]]) < 0)
            {
                for (int i = 0; i < tris.Count; i += 3) { int s = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = s; }
                mesh.SetTriangles(tris, 0);
            }
            // The normals set above are kept rather than recalculated, so the tube shades
            // smoothly.
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            return cache[key] = mesh;
        }
        static Mesh Build(List<Vector3[]> polys, string name, float inward = -1f)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            foreach (var poly in polys)
            {
                Vector3 centre = Vector3.zero;
                foreach (var p in poly) centre += p;
                centre /= poly.Length;
                // Face normal from the first three points. Polygons are treated as planar and
                // convex.
                Vector3 n = Vector3.Cross(poly[1] - poly[0], poly[2] - poly[0]);
                // Without inward, a face points away from the origin, which suits shapes centred
                // there.
                Vector3 outward = centre;
                if (inward > 0)
                {
                    Vector3 flat = new Vector3(centre.x, 0, centre.z);
                    // Near-vertical faces point up; other faces point away from the axis, unless
                    // their centre lies within the inner radius. An inner wall with inner 1 and 4
                    // segments has its centre at radius about 0.707, so it faces inward.
                    outward = Mathf.Abs(n.normalized.y) > 0.9f ? Vector3.up : flat.magnitude < inward + 0.0001f ? -flat : flat;
                }
                bool flip = Vector3.Dot(n, outward) < 0;
                n = (flip ? -n : n).normalized;
                int start = v.Count;
                // Picks the dominant normal axis and projects onto the other two, giving UVs in
                // world units.
                int axis = Mathf.Abs(n.x) > Mathf.Abs(n.y)
                    ? (Mathf.Abs(n.x) > Mathf.Abs(n.z) ? 0 : 2)
                    : (Mathf.Abs(n.y) > Mathf.Abs(n.z) ? 1 : 2);
                foreach (var p in poly)
                {
                    // Each polygon gets its own vertices, so RecalculateNormals produces flat
                    // faces with hard edges.
                    v.Add(p);
                    uv.Add(axis == 0 ? new Vector2(p.z, p.y) : axis == 1 ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y));
                }
                // Fan triangulation from the first vertex. Flipped faces reverse the order so the
                // recalculated normals point outward.
                for (int s = 1; s < poly.Length - 1; s++)
                    if (flip) tris.AddRange(new[] { start, start + s + 1, start + s });
                    else tris.AddRange(new[] { start, start + s, start + s + 1 });
            }
            var mesh = new Mesh { name = name };
            // Vertices are set before triangles because the triangle indices must refer to
            // existing vertices.
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.RecalculateTangents();
            return mesh;
        }
    }
}
