/*
 * Chooses and runs what happens when the local player touches a rift: a random teleport handled by
 * a QuantumTunnel object, a knockback, the oracle or the dream world. Enter rolls once and falls
 * back when an outcome cannot start. The oracle falls back to knockback, the dream world to
 * teleport, and the teleport to an upward knockback.
 */
using System;
using UnityEngine;
using static SelteRel.Acc;

namespace SelteRel
{
    /// <summary>
    /// Was beim Berühren eines Risses passiert: ein Sprung an eine zufällige Stelle,
    /// eine Abstoßung (15-30 Schaden, Rückstoß, Bildpulse, tödlich ist sie nie),
    /// das Orakel oder die Traumwelt.
    /// </summary>
    internal static class RiftJump
    {
        /// <summary>Sprung (45 %), Abstoßung (35 %), Orakel (10 %) oder Traumwelt (10 %).</summary>
        public static void Enter(Vector3 rift, Vector3 normal)
        {
            var me = PlayerAvatar.instance;
            if (me == null) return;
            // A single roll: below 0.45 teleports, below 0.8 knocks back, below 0.9 tries the
            // oracle, and the rest tries the dream world; 0.62, for example, knocks back.
            float u = UnityEngine.Random.value;
            if (u < 0.45f) { Tunnel(me, rift); return; }
            if (u < 0.80f) { Repel(me, normal); return; }
            if (u < 0.90f)
            {
                Plugin.Log.LogInfo("[SelteRel][RISS] Sprung: zum Orakel");
                if (OutOfBodyController.Instance == null || !OutOfBodyController.Instance.StartOracle(0))
                    Repel(me, normal);
                return;
            }
            Plugin.Log.LogInfo("[SelteRel][RISS] Sprung: in die Traumwelt");
            Vector3 p; Module anchor;
            // Needs a floor point within 15 of the rift, an anchor module with a dream world and a
            // successful start.
            if (!RiftPlacement.RandomFloor(rift, 15f, out p, out anchor) || anchor == null || DreamWorld.Get(anchor) == null
                || OutOfBodyController.Instance == null || !OutOfBodyController.Instance.StartDreamAt(p, anchor))
                Tunnel(me, rift);   // keine Traumwelt möglich: stattdessen springen
        }

        private static void Repel(PlayerAvatar me, Vector3 normal)
        {
            // Integer Range excludes 31, so damage is 15 to 30.
            int dmg = UnityEngine.Random.Range(15, 31);
            Plugin.Log.LogInfo($"[SelteRel][RISS] Sprung: abgestoßen ({dmg} Schaden)");
            int hp = Get(me.playerHealth, "health", 100);
            // Damage is capped at health minus one, and at 0 when health is 1 or less, so this
            // never kills; health 20 with a roll of 25 deals 19.
            me.playerHealth.Hurt(Mathf.Min(dmg, Mathf.Max(0, hp - 1)), false, -1, false);
            // Adds 0.6 upward unless the normal points down, and scatters upward normals randomly.
            Vector3 dir = normal + Vector3.up * (normal.y < -0.5f ? 0f : 0.6f);
            if (normal.y > 0.5f) dir += UnityEngine.Random.insideUnitSphere * 0.5f;
            var tumble = Get<PlayerTumble>(me, "tumble", null);
            if (tumble != null)
            {
                tumble.TumbleRequest(true, false);
                tumble.TumbleForce(dir.normalized * 18f);
            }
            VanillaLook.Shake(4.0f, 0.4f);
            // Both effects scale with 1 - k, so they are strongest at k 0.
            Vfx.ScreenPulse(0.8f,
                delegate (GameObject owner, float k)
                {
                    float a = 1f - k;
                    VanillaLook.Vignette(owner, new Color(0.5f, 0.10f, 0.8f), 0.5f * a, 0.6f, 500, 15f, 5f);
                    VanillaLook.Filter(new Color(1.2f, 0.8f, 1.3f), 0.4f * a);
                });
        }

        private static void Tunnel(PlayerAvatar me, Vector3 from)
        {
            Vector3 dest; Module anchor;
            // With no floor point within 20, the player is knocked upward instead.
            if (!RiftPlacement.RandomFloor(from, 20f, out dest, out anchor))
            { Repel(me, Vector3.up); return; }
            Plugin.Log.LogInfo($"[SelteRel][RISS] Sprung: Quantentunnel nach {dest}");
            me.playerHealth.InvincibleSet(2.5f);
            var go = new GameObject("SelteRel_Quantentunnel");
            go.AddComponent<QuantumTunnel>().Init(dest);
        }
    }
}
