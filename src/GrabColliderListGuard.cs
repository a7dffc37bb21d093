/*
 * Harmony prefix that runs before each PhysGrabObject.OverrideTimersTick. It reads a private timer
 * and only purges the colliders list while that timer is idle.
 */
using HarmonyLib;
using UnityEngine;

namespace SelteRel
{
    // Entfernt Einträge ohne Collider oder ohne PhysGrabObjectCollider aus der
    // Colliderliste des Objekts, solange timerAlterMaterial nicht läuft.
    [HarmonyPatch(typeof(PhysGrabObject), "OverrideTimersTick")]
    internal static class GrabColliderListGuard
    {
        /// <summary>
        /// A FieldRef gives direct read access to the private field without reflection on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabObject, float> timer =
            AccessTools.FieldRefAccess<PhysGrabObject, float>("timerAlterMaterial");

        private static void Prefix(PhysGrabObject __instance)
        {
            float t = timer(__instance);
            // Skips purging while the timer is positive, or when it is exactly −123.
            if (t > 0f || t == -123f) return;
            Purge(__instance);
        }

        internal static void Purge(PhysGrabObject pgo)
        {
            var list = pgo.colliders;
            // Iterates backwards, so RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                if (c == null || c.GetComponent<Collider>() == null ||
                    c.GetComponent<PhysGrabObjectCollider>() == null)
                    list.RemoveAt(i);
            }
        }
    }
}
