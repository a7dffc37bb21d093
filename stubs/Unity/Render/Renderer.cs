// Stand-in for UnityEngine's Renderer family, Graphics and RenderSettings (state kept, nothing drawn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] mats = new Material[0]; bool own;
        public Dictionary<int, MaterialPropertyBlock> blocks = new();   // -1: the whole renderer

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); own = false; } }
        // Like Unity, the first read of materials gives this renderer its own copies.
        public Material[] materials
        {
            get { if (!own) { mats = mats.Select(m => m == null ? null : new Material(m)).ToArray(); own = true; } return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b, int index)
        {
            if (b == null) blocks.Remove(index);
            else blocks[index] = new MaterialPropertyBlock { colors = new(b.colors), floats = new(b.floats) };
        }

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = m.bounds; Vector3 c = b.center, e = b.extents;
                var corners = new List<Vector3>();
                for (int i = 0; i < 8; i++) corners.Add(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return GeometryUtility.Box(corners);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh BoundsMesh => sharedMesh;
        // No bones here: the bind pose is the pose, scaled by the transform when asked.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Vector3 s = useScale ? transform.lossyScale : Vector3.one;
            mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, s)).ToArray();
            mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public float widthMultiplier = 1f;
        public bool useWorldSpace = true;
        public int positionCount { get => pts.Length; set => System.Array.Resize(ref pts, value); }
        public void SetPosition(int i, Vector3 p) => pts[i] = p;
        public Vector3 GetPosition(int i) => pts[i];
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
    }

    public static class Graphics
    {
        public static int drawn;   // how many DrawMesh calls were made
        /// <summary>
        /// Every argument is ignored and nothing is queued for drawing here, unlike Unity; each
        /// call only adds one to drawn.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) => drawn++;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static float fogStartDistance;
    }
}
