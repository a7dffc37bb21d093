using HarmonyLib;
using UnityEngine;

namespace SelteRel
{
    // Bruchstück eines Kristalls; gibt beim Zerstören sein eigenes Mesh frei.
    internal class SoulPiece : MonoBehaviour
    {
        public EnemyParent enemy;
        public Mesh mesh;

        private void OnDestroy()
        {
            // Each piece owns its mesh. A mesh shared with other objects must not be assigned
            // here.
            if (mesh != null) Destroy(mesh);
        }
    }

    // Seelen-Kristall: prallt er schnell genug auf, wird das Zerbrechen angefragt.
    internal class SoulCrystal : MonoBehaviour
    {
        public SoulType type;
        internal bool broken;
        private bool reported;
        private float nameTimer;
        private ItemEquippable equip;
        private bool wasEquipped;

        private void OnCollisionEnter(Collision c)
        {
            // One break request per crystal until the flag is reset.
            if (reported || broken) return;
            // Only impacts at least as fast as the configured break speed count.
            if (c.relativeVelocity.magnitude < Plugin.SoulBreakSpeed.Value) return;
            reported = true;
            SoulCrystals.RequestBreak(this);
        }

        private void Update()
        {
            // If a request did not lead to a break, the flag clears on the next 120th frame, so a
            // later impact can ask again.
            if (reported && !broken && Time.frameCount % 120 == 0) reported = false;
            // Den Namen nicht nur einmal setzen, sondern jede halbe Sekunde erneut.
            nameTimer -= Time.deltaTime;
            if (nameTimer <= 0f)
            {
                nameTimer = 0.5f;
                SoulCrystals.ApplyName(gameObject, type);
            }
            if (equip == null) equip = GetComponent<ItemEquippable>();
            if (equip != null)
            {
                bool now = equip.IsEquipped();
                // wasEquipped starts false, so picking up and putting down both play the sound.
                if (now != wasEquipped)
                {
                    wasEquipped = now;
                    SoulSounds.Pickup(transform.position);   // Klang bei jedem Wechsel des Ausrüstungszustands
                }
            }
        }
    }

}
