/*
 * Finds a valuable prefab by its resource path among the level presets the game currently knows,
 * and collects every mesh-bearing renderer under it. Each part is stored as its mesh, materials,
 * root-relative matrix and a glass flag, and the union of all part bounds in root space is kept as
 * well. Results are cached per path. Build reads only that stored list and rebuilds the parts as
 * fresh GameObjects under a parent, using either their own materials or one override material on
 * every submesh, so Get has to succeed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel
{
    // Die Geometrie eines Schattens kommt von den Wertsachen der Stufe, in der
    // er lebt. Gefunden wird sie am echten PrefabRef, nicht an geladenen
    // Assets - ein Prefab kann geroutet, aber nirgends instanziiert sein.
    internal class ShadowParts
    {
        // Je Teil: Roh-Mesh, dessen Material, und die Transformation in den
        // Koordinaten der Wurzel - die Ermittlung läuft einmal, die Montage
        // jedes Mal.
        public readonly List<(Mesh mesh, Material[] materials, Matrix4x4 matrix, bool clearGlass)> list = new List<(Mesh, Material[], Matrix4x4, bool)>();
        /// <summary>
        /// Union of the eight transformed corners of each kept part's mesh bounds, in the prefab
        /// root's local space.
        /// </summary>
        public Bounds bounds;

        /// <summary>
        /// Keyed by resource path. Only successful lookups are stored, so a path that failed is
        /// searched again on every call. Nothing in this class ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, ShadowParts> cache = new Dictionary<string, ShadowParts>();

        // Jede Spur eines Levels: das aktuelle Level des Generators und alle
        // Level des RunManagers.
        public static PrefabRef FindPrefab(string path)
        {
            // The generator's current level is enumerated before the RunManager levels, so its
            // match wins when both hold the same path.
            LevelGenerator g = LevelGenerator.Instance;
            IEnumerable<Level> levels = new List<Level>();
            if (g != null && g.Level != null) levels = levels.Append(g.Level);
            if (RunManager.instance != null && RunManager.instance.levels != null) levels = levels.Concat(RunManager.instance.levels);
            foreach (Level lv in levels)
            {
                if (lv == null || lv.ValuablePresets == null) continue;
                foreach (LevelValuables p in lv.ValuablePresets)
                {
                    if (p == null) continue;
                    // Size buckets are scanned in this fixed order, and the first valid ref with
                    // an exact path match is returned. Null means nothing matched anywhere.
                    foreach (List<PrefabRef> refs in new[] { p.tiny, p.small, p.medium, p.big, p.wide, p.tall, p.veryTall })
                    {
                        if (refs == null) continue;
                        foreach (PrefabRef r in refs)
                            if (r != null && r.IsValid() && r.ResourcePath == path) return r;
                    }
                }
            }
            return null;
        }

        public static ShadowParts Get(string path)
        {
            // A cache hit returns the same shared instance, so every caller sees the same list and
            // bounds.
            if (cache.TryGetValue(path, out ShadowParts cached)) return cached;
            PrefabRef r = FindPrefab(path);
            if (r == null || r.Prefab == null) return null;
            ShadowParts sp = new ShadowParts();
            Transform root = r.Prefab.transform;
            bool first = true;
            // Passing false skips inactive children.
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(false))
            {
                Mesh mesh = null;
                // A MeshRenderer without a MeshFilter, or any other renderer type, ends up with a
                // null mesh and is skipped below.
                if (rd is MeshRenderer) { MeshFilter mf = rd.GetComponent<MeshFilter>(); mesh = mf != null ? mf.sharedMesh : null; }
                else if (rd is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
                if (mesh == null) continue;
                // The name is matched by lowercase substring, so "Glow_Ring" becomes "glow_ring"
                // and is dropped, and so is "Highlight" because it contains "light".
                string name = rd.name.ToLowerInvariant();
                if (name.Contains("glow") || name.Contains("light") || name.Contains("shine") || name.Contains("particle")) continue;
                // Teile mit durchsichtig gezeichnetem Material (RenderQueue ab
                // 2500) gelten als Glas.
                bool clearGlass = rd.sharedMaterials.Any(m => m != null && m.renderQueue >= 2500);
                // Maps part-local space into root-local space, so the prefab's own placement in
                // the world cancels out.
                Matrix4x4 m = root.worldToLocalMatrix * rd.transform.localToWorldMatrix;
                sp.list.Add((mesh, rd.sharedMaterials, m, clearGlass));
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. For
                    // example, i = 5 (binary 101) gives (+x, -y, +z). Transforming all eight
                    // corners keeps rotated parts fully enclosed.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first point seeds the bounds with zero size. Encapsulating into the
                    // default Bounds would wrongly include the origin.
                    if (first) { sp.bounds = new Bounds(p, Vector3.zero); first = false; }
                    else sp.bounds.Encapsulate(p);
                }
            }
            // A prefab with no usable parts yields null and is not cached.
            if (sp.list.Count == 0) return null;
            cache[path] = sp;
            return sp;
        }

        public GameObject Build(Transform parent, Material mat, bool skipClear)
        {
            GameObject go = new GameObject("Teile");
            // worldPositionStays is false, so the part offsets below are read relative to the
            // parent.
            go.transform.SetParent(parent, false);
            foreach (var e in list)
            {
                // With skipClear set, glass parts are left out entirely.
                if (skipClear && e.clearGlass) continue;
                GameObject part = new GameObject("Teil");
                part.transform.SetParent(go.transform, false);
                // Transform has no matrix setter, so the matrix is split into translation (column
                // 3), rotation and lossy scale.
                part.transform.localPosition = e.matrix.GetColumn(3);
                part.transform.localRotation = e.matrix.rotation;
                part.transform.localScale = e.matrix.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = e.mesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                if (mat != null)
                {
                    // One slot per submesh, with at least one, so every submesh draws with the
                    // override. Shadow casting is turned off only in this override case.
                    Material[] ms = new Material[Mathf.Max(1, e.mesh.subMeshCount)];
                    for (int i = 0; i < ms.Length; i++) ms[i] = mat;
                    mr.sharedMaterials = ms;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                else mr.sharedMaterials = e.materials;
            }
            return go;
        }
    }
}
