// Stand-in for UnityEngine's Mesh, MeshFilter, CombineInstance, GeometryUtility and the mesh buffer types (data kept on the CPU).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16 }
    public struct SubMeshDescriptor { public int indexStart, indexCount, baseVertex; public MeshTopology topology; }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Quad }

    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public class GraphicsBuffer : IDisposable
    {
        public int count, stride; byte[] data;
        public GraphicsBuffer(byte[] d, int stride) { data = d; this.stride = stride; count = d.Length / stride; }
        public void GetData(Array a) => Buffer.BlockCopy(data, 0, a, 0, Math.Min(data.Length, Buffer.ByteLength(a)));
        /// <summary>
        /// Releases nothing, as the data is a managed array; Unity's Dispose frees the GPU buffer.
        /// </summary>
        public void Dispose() { }
    }

    // Arrays are never changed in place, so a memberwise clone (Instantiate) is a safe copy.
    public class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0]; Vector2[] u = new Vector2[0]; Color32[] c = new Color32[0];
        int[][] subs = { new int[0] };
        public IndexFormat indexFormat;
        public bool isReadable = true;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])u.Clone(); set => u = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])c.Clone(); set => c = (Color32[])value.Clone(); }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set => subs = new[] { (int[])value.Clone() }; }
        public int vertexCount => v.Length;
        public int subMeshCount { get => subs.Length; set { var s = subs; Array.Resize(ref s, value); for (int i = 0; i < value; i++) s[i] ??= new int[0]; subs = s; } }

        public void SetVertices(List<Vector3> x) => vertices = x.ToArray();
        public void SetNormals(List<Vector3> x) => n = x.ToArray();
        /// <summary>
        /// The channel is ignored and the single UV set replaced, where Unity keeps several UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> x) => u = x.ToArray();
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        public void SetTriangles(int[] t, int sub) { if (sub >= subs.Length) subMeshCount = sub + 1; var s = (int[][])subs.Clone(); s[sub] = (int[])t.Clone(); subs = s; }
        public int[] GetTriangles(int sub) => (int[])subs[sub].Clone();
        public void MarkDynamic() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds() => bounds = v.Length == 0 ? default : GeometryUtility.Box(v);

        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    acc[s[i]] += f; acc[s[i + 1]] += f; acc[s[i + 2]] += f;
                }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            n = acc;
        }

        public SubMeshDescriptor GetSubMesh(int i) => new SubMeshDescriptor { indexStart = subs.Take(i).Sum(s => s.Length), indexCount = subs[i].Length, topology = MeshTopology.Triangles };
        public bool HasVertexAttribute(VertexAttribute a) => a == VertexAttribute.Position ? v.Length > 0 : a == VertexAttribute.Normal ? n.Length > 0 : u.Length > 0;
        /// <summary>
        /// These attribute queries give fixed answers; Unity's default interleaved layout puts
        /// normals and UVs at non-zero offsets in stream 0.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute a) => 0;
        public int GetVertexAttributeOffset(VertexAttribute a) => 0;
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            // The stream is ignored and the buffer holds positions only, three floats per vertex,
            // so its stride is 12 rather than Unity's full interleaved vertex size.
            var f = v.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray();
            var b = new byte[f.Length * 4]; Buffer.BlockCopy(f, 0, b, 0, b.Length);
            return new GraphicsBuffer(b, 12);
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            int[] t = triangles;
            if (indexFormat == IndexFormat.UInt32) { var b = new byte[t.Length * 4]; Buffer.BlockCopy(t, 0, b, 0, b.Length); return new GraphicsBuffer(b, 4); }
            var s = t.Select(i => (ushort)i).ToArray(); var b2 = new byte[s.Length * 2]; Buffer.BlockCopy(s, 0, b2, 0, b2.Length);
            return new GraphicsBuffer(b2, 2);
        }

        public void CombineMeshes(CombineInstance[] all, bool mergeSubMeshes, bool useMatrices)
        {
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var us = new List<Vector2>(); var ts = new List<int[]>();
            foreach (var ci in all)
            {
                Matrix4x4 m = useMatrices ? ci.transform : Matrix4x4.identity;
                int b = vs.Count;
                vs.AddRange(ci.mesh.v.Select(p => m.MultiplyPoint3x4(p)));
                if (ci.mesh.n.Length == ci.mesh.v.Length) ns.AddRange(ci.mesh.n.Select(p => (m.MultiplyPoint3x4(p) - m.MultiplyPoint3x4(Vector3.zero)).normalized));
                if (ci.mesh.u.Length == ci.mesh.v.Length) us.AddRange(ci.mesh.u);
                ts.Add(ci.mesh.subs[Math.Min(ci.subMeshIndex, ci.mesh.subs.Length - 1)].Select(i => i + b).ToArray());
            }
            // Vertex colours are not combined: c keeps this mesh's earlier colours32, where Unity
            // merges the sources' colours.
            v = vs.ToArray(); n = ns.Count == vs.Count ? ns.ToArray() : new Vector3[0]; u = us.Count == vs.Count ? us.ToArray() : new Vector2[0];
            subs = mergeSubMeshes ? new[] { ts.SelectMany(t => t).ToArray() } : ts.ToArray();
            RecalculateBounds();
        }

        // Unit primitives like Unity's: cube and quad 1 wide, sphere 1 across, capsule and cylinder 2 high.
        public static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            if (t == PrimitiveType.Cube || t == PrimitiveType.Quad)
            {
                var vs = new List<Vector3>(); var ns = new List<Vector3>(); var us = new List<Vector2>(); var tr = new List<int>();
                var faces = t == PrimitiveType.Cube ? new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }
                          : new[] { Vector3.back };
                foreach (var f in faces)
                {
                    Vector3 a = Mathf.Abs(f.x) > 0 ? Vector3.forward : Vector3.right, b = Vector3.Cross(a, f), c = t == PrimitiveType.Cube ? f * 0.5f : Vector3.zero;
                    int o = vs.Count;
                    for (int k = 0; k < 4; k++) { vs.Add(c + (a * (k % 2 - 0.5f) + b * (k / 2 - 0.5f)) ); ns.Add(f); us.Add(new Vector2(k % 2, k / 2)); }
                    tr.AddRange(new[] { o, o + 3, o + 1, o + 3, o, o + 2 });
                }
                m.vertices = vs.ToArray(); m.n = ns.ToArray(); m.u = us.ToArray(); m.triangles = tr.ToArray();
                return m;
            }
            // The others are lathed from a profile (radius, height) from bottom to top.
            var prof = new List<Vector2>();
            if (t == PrimitiveType.Cylinder) prof.AddRange(new[] { new Vector2(0, -1), new Vector2(0.5f, -1), new Vector2(0.5f, -1), new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, 1) });
            else
                for (int i = 0; i <= 8; i++)
                {
                    var p = new Vector2(0.5f * Mathf.Sin(Mathf.PI * i / 8f), -0.5f * Mathf.Cos(Mathf.PI * i / 8f));
                    if (t != PrimitiveType.Capsule) prof.Add(p);
                    else { if (i <= 4) prof.Add(p + new Vector2(0, -0.5f)); if (i >= 4) prof.Add(p + new Vector2(0, 0.5f)); }
                }
            // Twelve segments around and a nine-point arc make much coarser meshes than Unity's
            // built-in primitives, so vertex and triangle counts differ.
            const int seg = 12;
            var lv = new List<Vector3>(); var lu = new List<Vector2>(); var lt = new List<int>();
            for (int r = 0; r < prof.Count; r++)
                for (int j = 0; j <= seg; j++)
                {
                    float a = 2 * Mathf.PI * j / seg;
                    lv.Add(new Vector3(prof[r].x * Mathf.Cos(a), prof[r].y, prof[r].x * Mathf.Sin(a)));
                    lu.Add(new Vector2(j / (float)seg, r / (prof.Count - 1f)));
                    if (r > 0 && j < seg) { int p = (r - 1) * (seg + 1) + j, q = p + seg + 1; lt.AddRange(new[] { p, q, p + 1, q, q + 1, p + 1 }); }
                }
            m.vertices = lv.ToArray(); m.u = lu.ToArray(); m.triangles = lt.ToArray(); m.RecalculateNormals();
            for (int i = 0; i < lv.Count; i++) if (m.n[i].sqrMagnitude < 0.5f) m.n[i] = new Vector3(0, Mathf.Sign(lv[i].y), 0);   // poles and cap centres
            return m;
        }
    }

    /// <summary>
    /// mesh returns sharedMesh itself; Unity's mesh getter first makes and assigns a copy, so edits
    /// through it here change every user of the shared mesh.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public static class GeometryUtility
    {
        public static Bounds CalculateBounds(Vector3[] pts, Matrix4x4 m) => Box(pts.Select(p => m.MultiplyPoint3x4(p)));
        internal static Bounds Box(IEnumerable<Vector3> pts)
        {
            bool first = true; Bounds b = default;
            foreach (var p in pts) { if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p); }
            return b;
        }
    }
}
