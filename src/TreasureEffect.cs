using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// Schatzkristall: der Host lässt an der Bruchstelle 3 bis 5 echte Wertsachen entstehen und
/// wirft sie sanft hoch. Als Raumobjekte erscheinen sie bei allen Spielern.
/// </summary>
internal static class TreasureEffect
{
    public static void Spawn(Vector3 pos, int seed)
    {
        ValuableDirector director = ValuableDirector.instance;
        if (director == null) return;
        var rng = new System.Random(seed);
        int n = 3 + rng.Next(3), made = 0;
        for (int i = 0; i < n; i++)
        {
            // Je Stück: 1 zu 4 eine mittlere, sonst halb winzig, halb klein.
            string field = rng.Next(4) == 0 ? "mediumValuables" : rng.Next(2) == 0 ? "tinyValuables" : "smallValuables";
            var list = Acc.Get<List<PrefabRef>>(director, field, null)?.Where(p => p != null && p.IsValid()).ToList();
            if (list == null || list.Count == 0) continue;
            PrefabRef pr = list[rng.Next(list.Count)];
            // Gleichmäßiger Ring mit etwas Streuung.
            float a = (i + (float)rng.NextDouble() * 0.5f) / n * Mathf.PI * 2f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 at = pos + Vector3.up * 0.35f + dir * 0.2f;
            Quaternion rot = Quaternion.Euler(0f, rng.Next(360), 0f);
            GameObject go = PhotonNetwork.InRoom
                ? PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, at, rot)
                : Object.Instantiate(pr.Prefab, at, rot);
            if (go == null) continue;
            made++;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null)
                rb.AddForce(Vector3.up * (2f + (float)rng.NextDouble()) + dir * (0.8f + 0.7f * (float)rng.NextDouble()),
                            ForceMode.VelocityChange);
        }
        Plugin.Log.LogInfo($"[SelteRel][SOUL] Schatz: {made} Wertsachen bei {pos}");
    }
}
