/*
 * Keeps an expiry time per enemy and lets Harmony prefixes skip the hurt methods of HurtCollider
 * and PlayerHealth while that time has not passed. Hold sets or extends the time, Active checks it
 * and drops entries once they expire, and Blocks and BlocksIndex find the enemy behind a collider
 * or an index. A prefix that returns false skips the game's own method.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelteRel
{
    // Splitter-Trefferschutz: solange ein Gegner gehalten wird, richten seine Treffer
    // weder an Spielern noch an Gegnern oder Gegenständen Schaden an.
    internal static class ShatterGuard
    {
        /// <summary>
        /// Expiry time per enemy, compared against Time.time; a time equal to Time.time still
        /// counts as active.
        /// </summary>
        private static readonly Dictionary<EnemyParent, float> until = new Dictionary<EnemyParent, float>();

        /// <summary>
        /// Only ever pushes the time later: holding for 2 s at time 10 gives 12, and a later 1 s
        /// hold at 10.5 (giving 11.5) leaves 12 in place.
        /// </summary>
        public static void Hold(EnemyParent ep, float seconds)
        {
            if (ep == null) return;
            float t = Time.time + seconds;
            float cur;
            if (!until.TryGetValue(ep, out cur) || cur < t) until[ep] = t;
        }

        public static bool Active(EnemyParent ep)
        {
            if (ep == null || until.Count == 0) return false;
            float t;
            if (!until.TryGetValue(ep, out t)) return false;
            if (Time.time <= t) return true;
            // Expired entries are removed here, when they are checked, so Count can drop back to
            // zero and the cheap early exits apply.
            until.Remove(ep);
            return false;
        }

        public static bool Active(Enemy e)
        {
            // If the accessor finds no parent, the enemy is looked up in the parent hierarchy
            // instead.
            return e != null && until.Count > 0
                && Active(Acc.Get<EnemyParent>(e, "EnemyParent")
                          ?? e.GetComponentInParent<EnemyParent>());
        }

        public static bool Blocks(HurtCollider h)
        {
            if (until.Count == 0 || h == null) return false;
            // A collider with an enemy host is judged only by that host, without searching its
            // parents.
            if (h.enemyHost != null) return Active(h.enemyHost);
            return Active(h.GetComponentInParent<EnemyParent>());
        }

        public static bool BlocksIndex(int enemyIndex)
        {
            // A negative index never blocks, so damage not tied to an enemy still goes through.
            if (until.Count == 0 || enemyIndex < 0) return false;
            return Active(SemiFunc.EnemyGetFromIndex(enemyIndex));
        }

        public static void Clear() { until.Clear(); }
    }

    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class ShatterGuardPlayerHurt
    {
        private static bool Prefix(HurtCollider __instance) => !ShatterGuard.Blocks(__instance);
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    internal static class ShatterGuardEnemyHurt
    {
        private static bool Prefix(HurtCollider __instance, ref bool __result)
        {
            if (!ShatterGuard.Blocks(__instance)) return true;
            // The skipped method reports false to its caller, as if nothing was hit.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurtRigidbody")]
    internal static class ShatterGuardEnemyHurtRb
    {
        private static bool Prefix(HurtCollider __instance) => !ShatterGuard.Blocks(__instance);
    }

    [HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
    internal static class ShatterGuardPhysHurt
    {
        private static bool Prefix(HurtCollider __instance, ref bool __result)
        {
            if (!ShatterGuard.Blocks(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class ShatterGuardHealthHurt
    {
        private static bool Prefix(int enemyIndex) => !ShatterGuard.BlocksIndex(enemyIndex);
    }

    [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
    internal static class ShatterGuardHealthHurtOther
    {
        private static bool Prefix(int enemyIndex) => !ShatterGuard.BlocksIndex(enemyIndex);
    }
}
