using System.Collections.Generic;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// ???-Kristall: alle Gegner werden entwaffnet, ohne einzufrieren - solange die Wirkung läuft,
/// richten ihre Treffer keinen Schaden an (ShatterGuard). Sie leuchten dabei magenta.
/// </summary>
internal class DisarmEffect : EnemyEffect
{
    private static readonly Color Magenta = SoulCrystals.Tints[(int)SoulType.Unknown];
    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private static readonly int Overlay = Shader.PropertyToID("_ColorOverlay");
    private static readonly int Amount = Shader.PropertyToID("_ColorOverlayAmount");
    private readonly List<Renderer> renderers = new List<Renderer>();
    private float motes;

    protected override bool FreezeTargets => false;

    protected override void Begin()
    {
        // Der Schutz ist lokal: jeder Client wertet den Schaden selbst aus.
        foreach (EnemyParent ep in targets)
        {
            ShatterGuard.Hold(ep, duration);
            renderers.AddRange(ep.GetComponentsInChildren<Renderer>(false));
            Vfx.Sparks(SoulEffects.CenterOf(ep), Magenta, 25, 3f);
        }
    }

    protected override void Tick()
    {
        float amount = 0.35f + 0.25f * (0.5f + 0.5f * Mathf.Sin(elapsed * 4f));   // pulsiert
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            Material[] mats = r.sharedMaterials;
            for (int m = 0; m < mats.Length; m++)
            {
                if (mats[m] == null || !mats[m].HasProperty(Overlay)) continue;
                block.Clear();
                block.SetColor(Overlay, Magenta);
                block.SetFloat(Amount, amount);
                r.SetPropertyBlock(block, m);
            }
        }
        motes -= Time.deltaTime;
        if (motes > 0f) return;
        motes = 0.5f;
        foreach (EnemyParent ep in targets)
        {
            if (ep == null || SoulEffects.En(ep) == null) continue;
            Vector3 c = SoulEffects.CenterOf(ep);
            if (Vfx.Near(c, 12f)) Vfx.Puff(c, Magenta, 4, 0.5f);
        }
    }

    protected override void End()
    {
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            r.SetPropertyBlock(null);
            for (int m = 0; m < r.sharedMaterials.Length; m++)
                r.SetPropertyBlock(null, m);
        }
        foreach (EnemyParent ep in targets)
            if (ep != null && SoulEffects.En(ep) != null) Vfx.Puff(SoulEffects.CenterOf(ep), Magenta, 12, 0.4f);
    }

    protected override void AirBegin()
    {
        Vfx.Shockwave(transform.position, Magenta, 3f, 0.6f);
        Vfx.Sparks(transform.position + Vector3.up, Magenta, 30, 4f);
    }
}
