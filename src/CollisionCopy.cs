/*
 * Copies MeshColliders onto a target and later checks that each copy really has shape, falling
 * back in two steps. Add creates the copy and queues it with its original; Verify then works
 * through the whole queue once. Each copy is kept if its bounds are large enough; otherwise a
 * collider is rebuilt from a world-space mesh read from the GPU buffers, or as a last resort a box
 * the size of the original's bounds is used. The counters add up over calls until ResetCounts,
 * which also drops queued pairs.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

/// <summary>Kollision, die nachweisbar auf dem Echo liegt.
///
/// Der Copier legt den Quell-MeshCollider **direkt** an (AddComponent) und prüft
/// danach, ob die Kopie wirklich Form hat; sonst wird die Geometrie nachgebaut
/// oder als letzter Ausweg durch einen Quader ersetzt.
/// </summary>
internal static class CollisionCopy
{
    /// <summary>
    /// Totals since the last ResetCounts; Verify returns only this call's box count.
    /// </summary>
    internal static int Direct, Rebuilt, Boxed;
    internal static void ResetCounts() { Direct = Rebuilt = Boxed = 0; pending.Clear(); }

    private struct Pair { public MeshCollider orig; public MeshCollider copy; }
    private static readonly System.Collections.Generic.List<Pair> pending = new();

    internal static void Add(GameObject target, MeshCollider orig)
    {
        // Takes the original's settings and uses the same shared mesh and material on the new
        // component.
        MeshCollider copy = target.AddComponent<MeshCollider>();
        copy.cookingOptions = orig.cookingOptions;
        copy.convex        = orig.convex;
        copy.sharedMesh    = orig.sharedMesh;
        copy.sharedMaterial = orig.sharedMaterial;
        pending.Add(new Pair { orig = orig, copy = copy });
    }

    internal static int Verify(Transform parent, Vector3 offset)
    {
        if (pending.Count == 0) return 0;
        // Updates physics transforms so the bounds read by HasShape match current positions.
        Physics.SyncTransforms();
        int boxed = 0;
        foreach (Pair p in pending)
        {
            if (HasShape(p.copy, p.orig))
            {
                Direct++; // Form am Echo bestätigt
                continue;
            }
            // Destroy takes effect only at the end of the frame, so disabling first keeps the
            // failed copy out of physics meanwhile.
            p.copy.enabled = false;
            Object.Destroy(p.copy);
            // Fallback object under parent; its layer matches the original so the same collision
            // rules apply.
            var obj = new GameObject(p.orig.name + "_col");
            obj.layer = p.orig.gameObject.layer;
            obj.transform.SetParent(parent, false);
            obj.transform.position = offset;
            UnityEngine.Mesh probe = FromGpu(p.orig);
            if (probe != null)
            {
                var m = obj.AddComponent<MeshCollider>();
                m.convex = p.orig.convex;
                m.sharedMesh = probe;
                m.sharedMaterial = p.orig.sharedMaterial;
                // Synced again so the rebuilt collider's bounds are current before it is checked.
                Physics.SyncTransforms();
                if (HasShape(m, p.orig))
                    { Rebuilt++; continue; }
                m.enabled = false;
                Object.Destroy(m);
                Object.Destroy(probe);
            }
            // letzter Ausweg: Quader in gleicher Größe
            Bounds b = p.orig.bounds;
            // The box is centred on the original's world bounds plus offset and takes their
            // axis-aligned size.
            obj.transform.position = b.center + offset;
            obj.AddComponent<BoxCollider>().size = b.size;
            Boxed++; boxed++;
            Plugin.Log.LogWarning($"[SelteRel][COL] Quader-Ersatz: '{p.orig.name}', Mesh '{p.orig.sharedMesh.name}', Größe {b.size}");
        }
        pending.Clear();
        return boxed;
    }

    private static bool HasShape(MeshCollider copy, MeshCollider orig)
    {
        // Compares squared diagonals: the copy passes if it is nonzero and at least a quarter of
        // the original's, so at least half the diagonal. Example: an original diagonal of 4 gives
        // 16, and the copy needs at least 4, a diagonal of 2.
        float sz = copy.bounds.size.sqrMagnitude;
        return sz > 0f && sz >= orig.bounds.size.sqrMagnitude * 0.25f;
    }

    /// <summary>Liest Vertex- und Index-Buffer und baut die Weltgeometrie nach.
    /// Formen, die keine sichere Entsprechung haben (Quads, Linien), werden
    /// verworfen statt falsch übersetzt.</summary>
    private static UnityEngine.Mesh FromGpu(MeshCollider orig)
    {
        UnityEngine.Mesh m = orig.sharedMesh;
        try
        {
            if (!m.HasVertexAttribute(VertexAttribute.Position)) return null;
            VertexAttributeFormat fmt = m.GetVertexAttributeFormat(VertexAttribute.Position);
            // Only 32-bit or 16-bit float positions are read; any other format gives null.
            if (fmt != VertexAttributeFormat.Float32 && fmt != VertexAttributeFormat.Float16) return null;
            int stream = m.GetVertexAttributeStream(VertexAttribute.Position);
            int offset = m.GetVertexAttributeOffset(VertexAttribute.Position);
            byte[] data;
            int stride;
            // Reads the whole vertex stream holding positions; each vertex takes stride bytes,
            // with the position at offset.
            using (var vb = m.GetVertexBuffer(stream)) { stride = vb.stride; data = new byte[vb.count * stride]; vb.GetData(data); }
            byte[] idx;
            using (var ib = m.GetIndexBuffer()) { idx = new byte[ib.count * ib.stride]; ib.GetData(idx); }
            Matrix4x4 l2w = orig.transform.localToWorldMatrix;
            var verts = new Vector3[m.vertexCount];
            for (int i = 0; i < verts.Length; i++)
            {
                // Example: stride 32 and offset 12 put vertex 3's position at byte 108, read as
                // three 4-byte or three 2-byte values.
                int o = i * stride + offset;
                Vector3 v = fmt == VertexAttributeFormat.Float32
                    ? new Vector3(System.BitConverter.ToSingle(data, o), System.BitConverter.ToSingle(data, o + 4), System.BitConverter.ToSingle(data, o + 8))
                    : new Vector3(Mathf.HalfToFloat(System.BitConverter.ToUInt16(data, o)),
                                  Mathf.HalfToFloat(System.BitConverter.ToUInt16(data, o + 2)),
                                  Mathf.HalfToFloat(System.BitConverter.ToUInt16(data, o + 4)));
                // Positions are baked into world space with the original's transform.
                verts[i] = l2w.MultiplyPoint3x4(v);
            }
            bool wide = m.indexFormat == IndexFormat.UInt32;
            // A negative determinant mirrors the mesh and reverses triangle winding, so b and c
            // are swapped to restore it.
            bool flip = l2w.determinant < 0f;
            var tris = new System.Collections.Generic.List<int>();
            for (int s = 0; s < m.subMeshCount; s++)
            {
                SubMeshDescriptor sm = m.GetSubMesh(s);
                if (sm.topology != MeshTopology.Triangles) continue;
                // Only triangle submeshes are used, with indices shifted by baseVertex; one index
                // out of range rejects the whole mesh.
                for (int i = 0; i + 2 < sm.indexCount; i += 3)
                {
                    int o = sm.indexStart + i;
                    int a = Index(idx, o, wide) + sm.baseVertex;
                    int b = Index(idx, o + 1, wide) + sm.baseVertex;
                    int c = Index(idx, o + 2, wide) + sm.baseVertex;
                    if (a >= verts.Length || b >= verts.Length || c >= verts.Length) return null;
                    tris.Add(a); tris.Add(flip ? c : b); tris.Add(flip ? b : c);
                }
            }
            if (tris.Count == 0) return null;
            // großer Lese-Mesh bekommt UInt32
            var probe = new UnityEngine.Mesh { name = m.name + "_gelesen", indexFormat = IndexFormat.UInt32 };
            probe.vertices = verts;
            probe.triangles = tris.ToArray();
            probe.RecalculateBounds();
            // A mesh with zero-size bounds is treated as unreadable.
            return probe.bounds.size.sqrMagnitude <= 0f ? null : probe;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("[SelteRel][COL] Mesh '" + m.name + "' nicht auslesbar: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// i counts indices, not bytes, so it is scaled by 4 or 2 bytes.
    /// </summary>
    private static int Index(byte[] data, int i, bool wide)
        => wide ? System.BitConverter.ToInt32(data, i * 4) : System.BitConverter.ToUInt16(data, i * 2);
}
