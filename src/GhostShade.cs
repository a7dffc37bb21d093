using UnityEngine;

namespace SelteRel;

// Seeing the Poltergeist: a see-through silhouette of its body. This file only chooses the
// vertex colours painted on the mesh.
/// <summary>A see-through silhouette of the body, repainted every frame.</summary>
internal class GhostShade : MonoBehaviour
{
    public int seed;

    private Mesh mesh;
    private Vector3[] pos, nrm;
    private Color32[] col;
    private float minY, fadeTop;

    public void Init(Mesh m)
    {
        mesh = m;
        // Colours are rewritten every frame, so the mesh is flagged for frequent updates.
        mesh.MarkDynamic();
        pos = mesh.vertices;
        nrm = mesh.normals;
        col = new Color32[pos.Length];

        var b = mesh.bounds;
        minY = b.min.y;
        // The fade band is the lowest 55% of the height. Bounds y 0..2 give a fade from 0 to 1.1.
        fadeTop = b.min.y + b.size.y * 0.55f;
        Paint();
    }

    // The colours depend on the camera position and on time, so they are repainted every
    // frame: rim and opacity derive from how much each vertex faces the camera, and fall off
    // toward the foot.
    private void LateUpdate()
    {
        Paint();
    }

    private void Paint()
    {
        if (mesh == null || pos == null) return;
        var cam = Camera.main;
        // With no main camera, a fixed point 5 units along local +z stands in for it.
        var camLocal = cam != null ? transform.InverseTransformPoint(cam.transform.position) : new Vector3(0f, 0f, 5f);
        var t = Time.time;
        // Flicker ranges 0.64..1.0. The seed shifts the phase so that several ghosts do not pulse
        // in step.
        var flicker = 0.82f + 0.18f * Mathf.Sin(t * 2.3f + seed * 1.7f);

        for (var i = 0; i < pos.Length; i++)
        {
            var v = pos[i];
            var toCam = camLocal - v;
            var dist = toCam.magnitude;
            // With the camera on a vertex, no direction exists, so it counts as fully facing and
            // gets no rim.
            var facing = dist > 0.0001f ? Mathf.Clamp01(Vector3.Dot(nrm[i], toCam / dist)) : 1f;
            var rim = 1f - facing;
            rim *= rim; // tighten the fresnel ring

            // Transparent toward the foot. A ripple washes back and forth over that boundary,
            // so the hem grows and recedes.
            var opLocal = v.y + 0.05f * Mathf.Sin(t * 3.1f + v.x * 9f + v.z * 7f + seed);
            var vis = Mathf.InverseLerp(minY, fadeTop, opLocal);
            // Smoothstep: 0.25 becomes 0.156 and 0.5 stays 0.5, which softens both ends of the
            // fade.
            vis *= vis * (3 - 2 * vis);

            // The 0.06 floor keeps surfaces that face the camera faintly visible. At rim 0, vis 1
            // and flicker 1, alpha is 0.06 × 0.85, stored as byte 13.
            var a = (0.06f + 0.94f * rim) * vis * flicker;

            var R = Mathf.Lerp(0.35f, 0.85f, rim);
            var G = Mathf.Lerp(0.60f, 0.95f, rim);
            col[i] = new Color32((byte)(R * 255), (byte)(G * 255), 255, (byte)(Mathf.Clamp01(a * 0.85f) * 255));
        }
        mesh.colors32 = col;
    }

    private void OnDestroy()
    {
        // The mesh passed to Init is destroyed with this component, so it must not be shared.
        if (mesh != null) Destroy(mesh);
    }
}
