// Stand-in for the game's SemiFunc helpers (level part): run state, run money and haul, enemies by index,
// the light manager's cull target and the item types.
using UnityEngine;

public static partial class SemiFunc
{
    public enum itemType
    {
        health_pack_small, health_pack_medium, item_upgrade, player_upgrade, power_crystal, health_pack_large,
        gun_handgun, gun_shotgun, gun_tranq, gun_stungun, tracker, mine_explosive, mine_stun, mine_inhibitor,
        gun_blaster, drone_feather, drone_zero_gravity, drone_gas, drone_explosive, drone_shockwave, gun_spiker,
    }

    public static bool RunIsLevel()
    {
        var run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levels.Contains(run.levelCurrent);
    }

    /// <summary>
    /// Always false in this stub, whatever level is loaded, whereas the game's helper is true while
    /// the tutorial level runs.
    /// </summary>
    public static bool RunIsTutorial() => false;

    public static int StatGetRunCurrency() => StatsManager.instance != null ? StatsManager.instance.runCurrency : 0;
    public static void StatSetRunCurrency(int value) { if (StatsManager.instance != null) StatsManager.instance.runCurrency = value; }
    public static int StatGetRunTotalHaul() => StatsManager.instance != null ? StatsManager.instance.runTotalHaul : 0;
    public static void StatSetRunTotalHaul(int value) { if (StatsManager.instance != null) StatsManager.instance.runTotalHaul = value; }

    public static Enemy EnemyGetFromIndex(int enemyIndex)
    {
        var d = EnemyDirector.instance;
        return d != null && enemyIndex >= 0 && enemyIndex < d.enemiesSpawned.Count ? d.enemiesSpawned[enemyIndex].Enemy : null;
    }

    public static void LightManagerSetCullTargetTransform(Transform target)
    {
        if (LightManager.instance != null) LightManager.instance.lightCullTarget = target;
    }
}
