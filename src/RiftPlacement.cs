/*
 * Finds random rift spots on level geometry. Points supplies the candidate path points, and Find
 * or Near hands them to TryAt. TryAt first drops a ray onto flat static floor, then draws a wall,
 * floor or ceiling placement. Flat checks that the whole sheet area lies evenly on static ground,
 * and a box check checks that the space in front of the sheet is free. RandomFloor works on its
 * own: it picks a floor spot with headroom that lies at least a set distance from a given point.
 * Nothing is stored between calls, and all randomness comes from UnityEngine.Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel
{
    /// <summary>
    /// Sucht Stellen für Risse an echter Level-Geometrie: Wand, Boden oder Decke, plan genug,
    /// dass das Blatt nicht überhängt, und mit freiem Raum davor.
    /// </summary>
    internal static class RiftPlacement
    {
        // Alle Schichten außer „Ignore Raycast“.
        private const int Solid = ~(1 << 2);

        /// <summary>
        /// Builds a new list on every call. It is empty when there is no generator or no path list,
        /// so Find returns false at once and the loop in RandomFloor does not run.
        /// </summary>
        private static List<LevelPoint> Points()
        {
            if (LevelGenerator.Instance == null || LevelGenerator.Instance.LevelPathPoints == null)
                return new List<LevelPoint>();
            // Nur echte Räume: Startraum, Truck und Modulanschlüsse fallen weg.
            return LevelGenerator.Instance.LevelPathPoints
                .Where(p => p != null && !Acc.Get<bool>(p, "inStartRoom") && !p.Truck && !p.ModuleConnect).ToList();
        }

        /// <summary>Beliebige Fundstelle, z. B. für die Angriffsrisse im Kampf.</summary>
        public static bool Find(out Vector3 pos, out Quaternion rot, out RiftKind kind)
        {
            var pts = Points();
            pos = Vector3.zero; rot = Quaternion.identity; kind = RiftKind.Wall;
            if (pts.Count == 0) return false;
            // Up to 80 draws, and a path point may be drawn more than once. After a failed draw
            // TryAt leaves pos at zero and rot at identity, but kind keeps whatever the last
            // attempt rolled.
            for (int t = 0; t < 80; t++)
                if (TryAt(pts[UnityEngine.Random.Range(0, pts.Count)].transform.position,
                    out pos, out rot, out kind)) return true;
            return false;
        }

        /// <summary>Die Fundstelle liegt im Raum um <paramref name="at"/> (max. 4 m).</summary>
        public static bool Near(Vector3 at, out Vector3 pos, out Quaternion rot, out RiftKind kind)
        {
            pos = Vector3.zero; rot = Quaternion.identity; kind = RiftKind.Wall;
            for (int t = 0; t < 60; t++)
            {
                // The offset spreads up to 4 m horizontally and is raised 0.5 m. TryAt adds
                // another 1 m and a 1.2 m jitter, so for at.y = 0 the floor ray starts at y = 1.5
                // and reaches down to y = -1.5.
                var o = UnityEngine.Random.insideUnitCircle * 4f;
                if (TryAt(at + new Vector3(o.x, 0.5f, o.y), out pos, out rot, out kind)) return true;
            }
            return false;
        }

        private static bool TryAt(Vector3 point, out Vector3 pos, out Quaternion rot,
            out RiftKind kind)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            // The kind is rolled before any geometry test. If that kind fails, this attempt
            // returns false and does not try another kind.
            float r = UnityEngine.Random.value;
            // Wand 50 %, Boden 30 %, Decke 20 %.
            kind = r < 0.5f ? RiftKind.Wall : r < 0.8f ? RiftKind.Floor : RiftKind.Ceiling;
            var o2 = UnityEngine.Random.insideUnitCircle * 1.2f;
            // The ray starts 1 m above a point jittered by up to 1.2 m and reaches 3 m down. The
            // floor needs normal.y of at least 0.95, which means a tilt of about 18 degrees at
            // most.
            if (!Physics.Raycast(point + new Vector3(o2.x, 1f, o2.y), Vector3.down,
                out var floor, 3f, Solid, QueryTriggerInteraction.Ignore)) return false;
            if (floor.normal.y < 0.95f || !Static(floor.collider)) return false;
            // Zufällige Richtung für die Wandsuche und die Ausrichtung auf Boden und Decke.
            float yaw = UnityEngine.Random.Range(0f, 360f);
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 nrm, at; Quaternion q; float half;

            switch (kind)
            {
                case RiftKind.Wall:
                    // The wall ray starts 1.35 m above the floor and searches 5 m along the random
                    // direction. Its normal may have at most 0.08 of vertical part, so only
                    // near-vertical faces pass.
                    if (!Physics.Raycast(floor.point + Vector3.up * 1.35f, dir, out var side, 5f,
                        Solid, QueryTriggerInteraction.Ignore))
                        return false;
                    if (Mathf.Abs(side.normal.y) > 0.08f || !Static(side.collider)) return false;
                    // The normal is flattened so the sheet stands upright. The rotation's forward
                    // points out of the wall.
                    nrm = new Vector3(side.normal.x, 0f, side.normal.z).normalized;
                    at = side.point;
                    q = Quaternion.LookRotation(nrm, Vector3.up);
                    // half is the depth of free space required in front of the sheet, not a
                    // half-width.
                    half = 1.2f;
                    break;

                case RiftKind.Floor:
                    nrm = Vector3.up; at = floor.point;
                    // Forward points up away from the floor, and the sheet's local up follows the
                    // random direction.
                    q = Quaternion.LookRotation(nrm, dir);
                    half = 2f;
                    break;

                default:
                    // Decke: mindestens 2.3 m über dem Boden.
                    if (!Physics.Raycast(floor.point + Vector3.up * 0.3f, Vector3.up, out var top, 3.6f,
                        Solid, QueryTriggerInteraction.Ignore))
                        return false;
                    // The ceiling must face down and sit 2.3 m to 3.9 m above the floor, since the
                    // ray starts 0.3 m up and reaches 3.6 m.
                    if (top.normal.y > -0.95f || !Static(top.collider)
                        || top.point.y - floor.point.y < 2.3f) return false;
                    nrm = Vector3.down; at = top.point;
                    q = Quaternion.LookRotation(nrm, dir);
                    // For example, a ceiling 3 m up gives min(2, 2.7) = 2.
                    half = Mathf.Min(2f, top.point.y - floor.point.y - 0.3f);
                    break;
            }
            if (!Flat(at, nrm, q)) return false;
            // Vor dem Blatt muss Platz frei sein.
            Vector3 c = at + nrm * (half / 2f + 0.06f);
            // The box runs from 6 cm to half + 6 cm off the surface, and its cross-section is
            // 1.235 by 2.31 m. Any collider on any layer blocks the spot here, including movable
            // ones.
            if (Physics.CheckBox(c, new Vector3(0.6175f, 1.155f, half / 2f),
                q, ~0, QueryTriggerInteraction.Ignore))
                return false;
            // The sheet sits 2.5 cm in front of the surface along its normal.
            pos = at + nrm * 0.025f; rot = q;
            return true;
        }

        /// <summary>Die ganze Fläche liegt plan auf statischem Grund.</summary>
        private static bool Flat(Vector3 c, Vector3 n, Quaternion q)
        {
            var right = q * Vector3.right; var up = q * Vector3.up;
            float h = 0.5225f, vh = 1.092f;
            // Nine samples cover the centre, the four corners and the four edge midpoints of a
            // 1.045 by 2.184 m rectangle in the sheet plane.
            var pts = new[] { Vector2.zero, new Vector2(-h, -vh), new Vector2(h, -vh),
                new Vector2(-h, vh), new Vector2(h, vh), new Vector2(0f, vh), new Vector2(0f, -vh),
                new Vector2(-h, 0f), new Vector2(h, 0f) };
            foreach (var p in pts)
            {
                // Each ray starts 0.3 m in front of the sheet and casts 0.45 m back. A hit must
                // land 0.25 to 0.35 m away, so the surface may stray at most 5 cm from the plane.
                // It also has to face within about 18 degrees of n and be static.
                if (!Physics.Raycast(c + right * p.x + up * p.y + n * 0.3f, -n,
                    out var hit, 0.45f, Solid, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(hit.distance - 0.3f) > 0.05f
                    || Vector3.Dot(hit.normal, n) < 0.95f || !Static(hit.collider)) return false;
            }
            return true;
        }

        /// <summary>
        /// A collider counts as static only if it has no rigidbody and sits under no grabbable
        /// object, hinge, player or enemy.
        /// </summary>
        private static bool Static(Collider c)
            => c != null && c.attachedRigidbody == null
                && c.GetComponentInParent<PhysGrabObject>() == null
                && c.GetComponentInParent<PhysGrabHinge>() == null
                && c.GetComponentInParent<PlayerAvatar>() == null
                && c.GetComponentInParent<EnemyParent>() == null;

        public static bool RandomFloor(Vector3 from, float minDistance, out Vector3 spot,
            out Module module)
        {
            spot = from; module = null;
            var pts = Points();
            for (int t = 0; t < 50 && pts.Count > 0; t++)
            {
                var p = pts[UnityEngine.Random.Range(0, pts.Count)];
                // This compares squared distances, so minDistance 10 rejects points closer than
                // sqrt(100) = 10 m.
                if ((p.transform.position - from).sqrMagnitude < minDistance * minDistance) continue;
                // The spot needs floor within 3 m below the point and 2 m of clear space above it.
                // Unlike TryAt, this does not check normals or whether the collider is static.
                if (Physics.Raycast(p.transform.position + Vector3.up, Vector3.down, out var hit, 3f,
                        Solid, QueryTriggerInteraction.Ignore)
                    && !Physics.Raycast(hit.point + Vector3.up * 0.1f, Vector3.up, 2f,
                        Solid, QueryTriggerInteraction.Ignore))
                {
                    spot = hit.point + Vector3.up * 0.1f;
                    // It prefers the room's module and falls back to a Module on a parent object.
                    module = p.Room != null ? p.Room.Module : p.GetComponentInParent<Module>();
                    return true;
                }
            }
            // After 50 failed draws, spot stays at from and module stays null.
            return false;
        }
    }
}
