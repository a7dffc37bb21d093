/*
 * Harmony prefix on PhysGrabber.StartGrabbingPhysObject. Through ref it can replace the hit passed
 * to the original method, and by returning false it skips the original entirely.
 */
using HarmonyLib;
using UnityEngine;

namespace SelteRel
{
    // Trifft der Griff einen Collider ohne PhysGrabObjectCollider, wird der Treffer
    // auf einen gültigen Collider des Objekts umgelenkt oder das Greifen verhindert.
    [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
    internal static class GrabGuardPatch
    {
        private static bool Prefix(ref RaycastHit hit, PhysGrabObject _physGrabObject)
        {
            // With no object or no hit collider, the original runs unchanged.
            if (_physGrabObject == null || hit.collider == null) return true;
            if (hit.collider.GetComponent<PhysGrabObjectCollider>() != null) return true;
            // Takes the first enabled collider that carries a PhysGrabObjectCollider and that one
            // of the two rays can hit.
            foreach (var c in _physGrabObject.colliders)
            {
                if (c == null || c.GetComponent<PhysGrabObjectCollider>() == null) continue;
                var col = c.GetComponent<Collider>();
                if (col == null || !col.enabled) continue;
                // d is about zero when the hit point already lies inside or on this collider. The
                // direct ray is then skipped and only the vertical one is tried.
                Vector3 d = col.ClosestPoint(hit.point) - hit.point;
                if (d.sqrMagnitude > 1e-4f &&
                    col.Raycast(new Ray(hit.point - d.normalized * 0.5f, d.normalized), out RaycastHit h, 2f))
                {
                    // The new hit replaces the old one, so the original grabs a collider that has
                    // the component.
                    hit = h;
                    return true;
                }
                // Sonst eine senkrechte Linie von oben durch den Collider.
                if (col.Raycast(new Ray(col.bounds.center + Vector3.up * (col.bounds.extents.y + 0.5f),
                    Vector3.down), out RaycastHit h2, col.bounds.size.y + 1f))
                {
                    hit = h2;
                    return true;
                }
            }
            // No usable collider was hit, so the grab is logged and the original is skipped.
            Plugin.Log.LogWarning("[SelteRel][GRAB] Greifen verhindert: Collider '" + hit.collider.name +
                "' an '" + _physGrabObject.name + "' ohne PhysGrabObjectCollider");
            return false;
        }
    }
}
