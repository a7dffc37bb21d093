/*
 * Before RunManager.ChangeLevel runs during a level, the host or single player has the existing
 * BossShop call HostRememberItems.
 */
using HarmonyLib;

namespace SelteRel
{
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class KeepMafiaItemsPatch
    {
        private static void Prefix()
        {
            if (BossShop.Instance != null && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
                BossShop.Instance.HostRememberItems();
        }
    }
}
