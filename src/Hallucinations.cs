/*
 * Shows a short-lived copy of an enemy or another player near the edge of the camera's view while
 * the blue dream is active and the hallucination setting is on. Update runs a timer, and when the
 * timer expires TryShow looks for a free floor spot beside the view. EnemySnapshot or
 * PlayerSnapshot then picks a source, and Snapshot builds a static mesh copy of it. Hide removes
 * the figure once the camera turns toward it or its lifetime ends. Meshes baked from skinned
 * renderers are kept in a shared list so Hide can destroy them along with the figure.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

// Der Boss-Traum zeigt eine Halluzinationsfigur am Rand des Sichtfelds.
// Figuren aus Snapshots sichtbarer Koerper von Gegnern oder Spielern.
// Angucken laesst die Figur verschwinden.
internal class Hallucinations : MonoBehaviour
{
    /// <summary>
    /// The one live copy, or null while nothing is shown. Update uses this to choose between
    /// watching the figure and spawning a new one.
    /// </summary>
    private GameObject figure;
    private float shownUntil;
    /// <summary>
    /// Edge flag, so the first delay is drawn only once when the dream starts.
    /// </summary>
    private bool wasDreaming;
    /// <summary>
    /// Meshes created by BakeMesh belong to this component and are destroyed in Hide. Shared meshes
    /// reused from MeshFilters are never added here.
    /// </summary>
    private readonly List<Mesh> baked = new List<Mesh>();
    /// <summary>
    /// Time of the next spawn attempt. It stays -1 until the first dream frame sets it.
    /// </summary>
    private float next = -1f;

    private void Update()
    {
        // Leaving the dream or turning the option off clears any figure and baked meshes. It also
        // rearms the initial delay for the next dream.
        if (!(OutOfBodyController.BlueActive && Plugin.DreamHallucinations.Value))
        {
            if (figure != null || baked.Count > 0)
            {
                Hide();
            }
            wasDreaming = false;
            return;
        }
        if (!wasDreaming)
        {
            wasDreaming = true;
            // The first figure comes 15 to 40 seconds after the dream begins.
            next = Time.time + Random.Range(15f, 40f);
        }
        // With a scale below 1, any pending wait longer than 20 s is redrawn as 5 to 20 s. This
        // check runs every frame.
        if (Nightmare.HallucinationScale < 1f && next - Time.time > 20f)
        {
            next = Time.time + Random.Range(5f, 20f);
        }
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        if (figure != null)
        {
            // Aims one unit above the root, which sits on the floor point, so the test points at
            // the body rather than the feet.
            Vector3 toFigure = figure.transform.position + Vector3.up * 1f - cam.transform.position;
            // Looking within 35% of the vertical field of view removes the figure, for example
            // within 21 degrees at a 60 degree view. Outliving shownUntil removes it too, and no
            // new figure is tried in the same frame.
            if (Vector3.Angle(cam.transform.forward, toFigure) < cam.fieldOfView * 0.35f || Time.time > shownUntil)
            {
                Hide();
            }
            return;
        }
        if (Time.time < next)
        {
            return;
        }
        // The gap scales with HallucinationScale, so at 0.5 a gap of 30 to 90 s becomes 15 to 45
        // s. It is set before TryShow, so a successful spawn keeps it.
        next = Time.time + Random.Range(30f, 90f) * Nightmare.HallucinationScale;
        if (!TryShow(cam))
        {
            // A failed search retries after only 4 to 8 seconds.
            next = Time.time + Random.Range(4f, 8f);
        }
    }

    /// <summary>
    /// Tries up to eight random spots. Returns false if the camera points almost straight up or
    /// down, if no spot passes the checks, or if no copy can be built.
    /// </summary>
    private bool TryShow(Camera cam)
    {
        // Half of the horizontal field of view, derived from the vertical one and the aspect
        // ratio.
        float halfFov = Camera.VerticalToHorizontalFieldOfView(cam.fieldOfView, cam.aspect) * 0.5f;
        Vector3 flatForward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
        if (flatForward.sqrMagnitude < 0.01f)
        {
            return false;
        }
        flatForward.Normalize();
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // The spot lies left or right at 72 to 90% of half the field of view. For a 90 degree
            // horizontal view, a factor of 0.8 gives 0.8 × 45 = 36 degrees, close to the screen
            // edge.
            float yaw = (Random.value < 0.5f ? -1f : 1f) * halfFov * Random.Range(0.72f, 0.9f);
            float distance = Random.Range(4f, 7f);
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * flatForward;
            Vector3 origin = cam.transform.position;
            // Any hit along the line of sight, up to half a unit beyond the spot, rejects it. Mask
            // -1 tests every layer and trigger colliders are ignored.
            if (Physics.Raycast(origin, dir, distance + 0.5f, -1, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // Casts down from half a unit above the spot, up to 4 units, to find the floor the
            // figure stands on.
            if (!Physics.Raycast(origin + dir * distance + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f, -1, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            Vector3 view = cam.WorldToViewportPoint(hit.point + Vector3.up * 1f);
            // The point at head height must be in front of the camera and inside the viewport. The
            // allowed margin is 2% at the sides and 5% at the top and bottom.
            if (view.z <= 0f || view.x < 0.02f || view.x > 0.98f || view.y < 0.05f || view.y > 0.95f)
            {
                continue;
            }
            // There is a 60% chance of preferring an enemy copy, and each kind falls back to the
            // other.
            bool enemy = Random.value < 0.6f;
            figure = enemy ? (EnemySnapshot() ?? PlayerSnapshot()) : (PlayerSnapshot() ?? EnemySnapshot());
            if (figure == null)
            {
                return false;
            }
            figure.transform.position = hit.point;
            Vector3 toCam = Vector3.ProjectOnPlane(origin - hit.point, Vector3.up);
            // Faces the camera in the horizontal plane, with up to 25 degrees of random turn. If
            // the camera is almost directly above the point, the figure faces back along the ray
            // instead.
            figure.transform.rotation = Quaternion.LookRotation(toCam.sqrMagnitude > 0.01f ? toCam : -dir) * Quaternion.Euler(0f, Random.Range(-25f, 25f), 0f);
            figure.SetActive(true);
            // The figure stays visible for 0.3 to 1.5 seconds unless it is looked at sooner.
            shownUntil = Time.time + Random.Range(0.3f, 1.5f);
            Plugin.Log.LogInfo(string.Format("[SelteRel][TRAUM] Halluzination {0} bei {1:0.0} m, {2:0} Grad", enemy ? "Gegner" : "Spieler", distance, yaw));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks a random spawned enemy that Compat.IsPhantom does not flag. Facing is taken from the
    /// enemy's rigidbody transform if there is one, otherwise from the enemy, and last from the
    /// parent.
    /// </summary>
    private GameObject EnemySnapshot()
    {
        EnemyDirector director = EnemyDirector.instance;
        List<EnemyParent> candidates = director != null && director.enemiesSpawned != null
            ? director.enemiesSpawned.Where(e => e != null && !Compat.IsPhantom(e)).ToList()
            : null;
        if (candidates == null || candidates.Count == 0)
        {
            return null;
        }
        EnemyParent parent = candidates[Random.Range(0, candidates.Count)];
        if (parent == null)
        {
            return null;
        }
        Enemy enemy = SoulEffects.En(parent);
        EnemyRigidbody body = enemy != null ? Acc.Get<EnemyRigidbody>(enemy, "Rigidbody", null) : null;
        Transform yawRef = body != null ? body.transform : enemy != null ? enemy.transform : parent.transform;
        return Snapshot(parent.transform, yawRef);
    }

    private GameObject PlayerSnapshot()
    {
        Transform source = PlayerSource();
        if (source == null)
        {
            return null;
        }
        return Snapshot(source, source);
    }

    /// <summary>
    /// Collects players that have a visual mesh parent. The local player is removed whenever
    /// another candidate exists, so it is only copied when it is the sole candidate.
    /// </summary>
    private static Transform PlayerSource()
    {
        List<PlayerAvatar> players = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null && player.playerAvatarVisuals != null && player.playerAvatarVisuals.meshParent != null)
            {
                players.Add(player);
            }
        }
        if (players.Count > 1)
        {
            players.Remove(PlayerAvatar.instance);
        }
        if (players.Count == 0)
        {
            return null;
        }
        return players[Random.Range(0, players.Count)].playerAvatarVisuals.meshParent.transform;
    }

    /// <summary>
    /// Builds an inactive root holding static copies of the copyable renderers under src. Each part
    /// is expressed relative to the position and yaw of yawRef only, so the reference's pitch and
    /// roll are dropped. Returns null if no part is copied, or if the combined bounds are more than
    /// 6 units tall or more than 8 wide or deep.
    /// </summary>
    private GameObject Snapshot(Transform src, Transform yawRef)
    {
        if (src == null)
        {
            return null;
        }
        Renderer[] renderers = src.GetComponentsInChildren<Renderer>(true);
        // Inverse of an upright pose at yawRef, which maps world space into the root's local
        // space.
        Matrix4x4 toLocal = Matrix4x4.TRS(yawRef.position, Quaternion.Euler(0f, yawRef.eulerAngles.y, 0f), Vector3.one).inverse;
        GameObject root = new GameObject("SelteRel_Halluzination");
        // The root stays inactive until TryShow has placed it.
        root.SetActive(false);
        List<Transform> parts = new List<Transform>();
        Bounds bounds = default(Bounds);
        bool hasBounds = false;
        foreach (Renderer renderer in renderers)
        {
            if (!Compat.Copyable(renderer))
            {
                continue;
            }
            Mesh mesh;
            Matrix4x4 toWorld;
            // Skinned meshes are baked in their current pose with scale applied. Their matrix
            // therefore uses unit scale, so the scale is not applied twice.
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            {
                mesh = new Mesh();
                skinned.BakeMesh(mesh, true);
                baked.Add(mesh);
                toWorld = Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!(renderer is MeshRenderer) || filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                mesh = filter.sharedMesh;
                // Plain meshes are shared rather than copied, so they never enter baked and Hide
                // leaves them alone.
                toWorld = renderer.transform.localToWorldMatrix;
            }
            // A renderer without materials is skipped. Any mesh already baked for it stays in
            // baked until Hide.
            if (renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
            {
                continue;
            }
            Matrix4x4 local = toLocal * toWorld;
            GameObject part = new GameObject(renderer.name);
            part.transform.SetParent(root.transform, false);
            // Column 3 of the matrix holds the translation.
            part.transform.localPosition = local.GetColumn(3);
            part.transform.localRotation = local.rotation;
            part.transform.localScale = local.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer copy = part.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = ShadowCastingMode.Off;
            parts.Add(part.transform);
            Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
            // Transforms all eight corners of the mesh box into root space, so the resulting
            // axis-aligned bounds follow the part's rotation and scale.
            Bounds partBounds = GeometryUtility.CalculateBounds(new[] { lo, hi, new Vector3(hi.x, lo.y, lo.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, lo.y, hi.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(lo.x, hi.y, hi.z) }, local);
            if (!hasBounds)
            {
                bounds = partBounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(partBounds);
            }
        }
        if (parts.Count == 0)
        {
            Destroy(root);
            return null;
        }
        if (bounds.size.y > 6f || bounds.size.x > 8f || bounds.size.z > 8f)
        {
            Destroy(root);
            return null;
        }
        // Moves every part so the combined box is centred on the root horizontally and its bottom
        // rests at the root. For example, bounds from y -0.9 to 0.9 move up by 0.9, so the root
        // position equals the floor point.
        Vector3 offset = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
        foreach (Transform part in parts)
        {
            part.localPosition += offset;
        }
        return root;
    }

    private void Hide()
    {
        if (figure != null)
        {
            Destroy(figure);
        }
        figure = null;
        foreach (Mesh mesh in baked)
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
        }
        baked.Clear();
    }

    private void OnDestroy()
    {
        Hide();
    }
}
