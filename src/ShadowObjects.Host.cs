using System.Linq;
using UnityEngine;

namespace SelteRel;

// Host-Hälfte: die Schatten eines Levels platzieren, sobald die Puzzle-Räume stehen,
// und die Schattenpakt-Stufen des Bosses übernehmen.
internal partial class ShadowObjects
{
    private const int BaseShadows = 2;

    // läuft auf dem Host jedes Bild, solange das Level steht
    private void HostPlace(int levelId)
    {
        if (HostSyncStages() && placedFor == levelId) Changed();
        if (placedFor == levelId)
        {
            // erst wenn das Spiel sein Ziel kennt, sonst überschreibt es den Zuschlag
            if (Acc.Get<int>(RoundDirector.instance, "haulGoal", 0) > 0)
                foreach (var d in data) if (!d.budget) HostAddToGoal(d);
            return;
        }
        if (!DreamWorld.Ready || DreamWorld.Rooms.Count == 0) return;
        if (waitingFor != levelId) { waitingFor = levelId; waitingSince = Time.unscaledTime; return; }
        if (Time.unscaledTime - waitingSince < 2f) return;
        // ohne Katalog höchstens 30 s warten, dann ohne Schatten weiter
        if (Template(ValuableVolume.Type.Small) == null && Time.unscaledTime - waitingSince < 30f) return;
        placedFor = levelId;

        var byModule = FindObjectsOfType<ValuableVolume>().Where(x => x.isActiveAndEnabled)
            .GroupBy(x => x.GetComponentInParent<Module>()).Where(g => g.Key != null).ToDictionary(g => g.Key, g => g.ToList());
        var methods = Enumerable.Range(0, MethodCount).OrderBy(_ => Random.value).ToList();
        int want = Mathf.Min(BaseShadows + Stage(Upgrade.MoreShadows), MethodCount);
        // höchstens ein Schatten je Modul: sie teilen sich sonst den dunklen Raum
        foreach (var room in DreamWorld.Rooms.Where(r => r.module != null && r.module.type != Module.Type.Exit && byModule.ContainsKey(r.module))
                     .OrderBy(_ => Random.value).ToList())
        {
            if (data.Count >= want) break;
            foreach (var vol in byModule[room.module].OrderBy(_ => Random.value))
            {
                // Winzige Plätze fassen die mittlere Ersatzvorlage nicht
                var type = Acc.Get(vol, "VolumeType", (ValuableVolume.Type)(-1));
                if (type == ValuableVolume.Type.Tiny) continue;
                PrefabRef pr = null;
                ShadowParts parts = null;
                for (int i = 0; i < 3 && parts == null; i++)
                {
                    pr = Template(type);
                    parts = pr != null && pr.Prefab != null ? ShadowParts.Get(pr.ResourcePath) : null;
                }
                if (parts == null) continue;
                var t = vol.transform;
                // belegt: dort steht schon eine Wertsache, ein Gegner oder ein Spieler (der Schatten ist fest)
                if (Physics.OverlapSphere(t.position + t.rotation * parts.bounds.center, 0.4f, ~0, QueryTriggerInteraction.Ignore)
                    .Any(c => c.GetComponentInParent<PhysGrabObject>() != null || c.GetComponentInParent<EnemyParent>() != null || c.GetComponentInParent<PlayerAvatar>() != null))
                    continue;
                var method = Plugin.TestMode ? (ShadowMethod)(debugNext++ % MethodCount) : (ShadowMethod)methods[data.Count];
                var d = NewData(pr, t.position, t.rotation, room.module, method);
                Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} {method} in '{room.module.name}' ({pr.PrefabName}, Wert {d.value}, Tiefe {d.depth}, Integrität {d.integrity})");
                break;
            }
        }
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] {data.Count} Schatten für dieses Level (Stufen {string.Join(",", stages)})");
        Changed();
    }

    // Pakt-Stufen von Boss und Paktiertem; die Clients bekommen sie mit jedem Stand
    private static bool HostSyncStages()
    {
        var shop = BossShop.Instance;
        bool changed = false;
        for (int i = 0; i < ShadowUps.Length; i++)
        {
            int s = shop != null ? shop.HostShadowLevel(ShadowUps[i]) : 0;
            if (stages[i] != s) { stages[i] = s; changed = true; }
        }
        return changed;
    }
}
