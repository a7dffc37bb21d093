using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

/// <summary>
/// Outlines. Each mesh gets ONE shell: a copy of the mesh on a child object, scaled from that
/// mesh's bounds about its center, drawn with a colored Internal-Colored material that culls
/// front faces so only the enlarged back shows around the original.
/// </summary>
internal static class Outline
{
    private static Shader shader;
    private static bool searched;
    private static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

    /// <summary>
    /// A true SOLID-FILL material (zWrite defaults on, so it occludes like geometry).
    /// </summary>
    public static Material Solid(Color color, int cull, bool zWrite = true, int queue = 2000)
    {
        // The lookup runs only once. If the shader is missing, the warning is logged once and
        // every later call falls back to SoulEffects.Unlit.
        if (!searched)
        {
            searched = true;
            shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Plugin.Log.LogWarning("[SelteRel][UMRISS] Shader Hidden/Internal-Colored fehlt");
            }
        }
        if (shader == null) return SoulEffects.Unlit(color);
        var mat = new Material(shader);
        mat.name = "SelteRel_Solid";
        mat.color = color;
        mat.renderQueue = queue;
        mat.SetInt("_Cull", cull);
        mat.SetInt("_ZWrite", zWrite ? 1 : 0);
        mat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        return mat;
    }

    private static Material HullMat(Color color)
    {
        // The cache is keyed by color. A cached material that Unity has destroyed compares equal
        // to null, so it is rebuilt and replaces the entry.
        if (mats.TryGetValue(color, out var m) && m != null) return m;
        // Queue 2001 draws the shell just after default opaque geometry at 2000.
        return mats[color] = Solid(color, (int)CullMode.Front, zWrite: true, queue: 2001);
    }

    /// <param name="width">model-space shell thickness</param>
    /// <returns>the hull shells built</returns>
    public static List<GameObject> Add(GameObject target, Color color, float width)
    {
        var hulls = new List<GameObject>();
        if (target == null) return hulls;
        var mat = HullMat(color);
        if (mat == null) return hulls;
        var renderers = target.GetComponentsInChildren<MeshRenderer>(false);
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null || !r.enabled) continue;
            // The shells are children of the target, so a second Add would find them here.
            // Skipping them keeps an outline from getting a shell of its own shell.
            if (r.name.StartsWith("SelteRel_Umriss")) continue;
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            hulls.Add(Hull(r.transform, filter.sharedMesh, mat, width, r.gameObject.layer));
        }
        return hulls;
    }

    /// <summary>
    /// One outline shell: the mesh on a scaled child so the shell tracks the mesh by bounds.
    /// The scale is clamped to a sane range.
    /// </summary>
    public static GameObject Hull(Transform parent, Mesh mesh, Material mat, float width, int layer)
    {
        var hull = new GameObject("SelteRel_Umriss");
        hull.layer = layer;
        hull.transform.SetParent(parent, false);
        var b = mesh.bounds;
        var lossy = parent.lossyScale;
        var ext = Vector3.Scale(b.extents,
            new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
        // r is the mean world-space half-extent. The 0.03 floor stops tiny or flat meshes from
        // blowing up width / r.
        float r = Mathf.Max(0.03f, (ext.x + ext.y + ext.z) / 3f);
        // Example: extents 0.5 at scale 1 with width 0.05 gives r = 0.5 and s = 1.1. A width of 0
        // still gives 1.01.
        float s = Mathf.Clamp(1f + width / r, 1.01f, 1.3f);
        hull.transform.localScale = Vector3.one * s;
        // This keeps the bounds center fixed under the scale: c*s + c*(1 - s) = c.
        hull.transform.localPosition = b.center * (1f - s);
        var hf = hull.AddComponent<MeshFilter>();
        hf.sharedMesh = mesh;
        var hr = hull.AddComponent<MeshRenderer>();
        // material array, not a single assignment, so a multi-material mesh keeps its
        // submesh count
        var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
        hr.sharedMaterials = mats;
        // Shadows are off so the enlarged shell casts no shadow of its own.
        hr.shadowCastingMode = ShadowCastingMode.Off;
        hr.receiveShadows = false;
        return hull;
    }
}
