using UnityEngine;

namespace SelteRel;

/// <summary>
/// Schwarzes Loch: ein dunkler Kern saugt Teilchen an; der Host zieht alle Gegner im Umkreis
/// hinein und verschluckt, wer die Mitte erreicht (das Spiel holt sie später zurück). Am Ende
/// fällt das Loch in sich zusammen.
/// </summary>
internal class BlackHoleEffect : EnemyEffect
{
    private const float Radius = 10f;
    private static readonly Color Violet = new Color(0.45f, 0.2f, 0.9f);
    private AudioSource loop;

    protected override bool FreezeTargets => false;   // die Gegner sollen sich bewegen

    private Vector3 Mid => transform.position + Vector3.up;

    protected override void Begin() => Open();
    protected override void AirBegin() => Open();

    private void Open()
    {
        PuzzleKit.Primitive(transform, PrimitiveType.Sphere,
            Outline.Solid(new Color(0.006f, 0.004f, 0.01f), 2), Mid, Vector3.one * 0.35f);
        ParticleSystem sog = Vfx.Inflow(transform, Violet);
        sog.transform.position = Mid;
        var em = sog.emission; em.rateOverTime = 120;
        var shape = sog.shape; shape.radius = 3f;
        Light l = gameObject.AddComponent<Light>();
        l.type = LightType.Point; l.color = Violet; l.range = 6f; l.intensity = 1.5f; l.shadows = LightShadows.None;

        // Loop = Void-Stab (SoulSounds), leiser werdend in den letzten 0,6 s.
        SoulSounds.Prepare();
        if (SoulSounds.LoopClip == null) return;
        loop = gameObject.AddComponent<AudioSource>();
        loop.clip = SoulSounds.LoopClip; loop.loop = true; loop.spatialBlend = 1f;
        loop.rolloffMode = AudioRolloffMode.Linear; loop.minDistance = 1f; loop.maxDistance = 18f;
        loop.volume = SoulSounds.LoopVolume * Plugin.Vol;
        loop.Play();
    }

    private void Fade()
    {
        if (loop != null) loop.volume = SoulSounds.LoopVolume * Plugin.Vol * Mathf.Clamp01((duration - elapsed) / 0.6f);
    }

    protected override void Tick()
    {
        Fade();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float dt = Time.deltaTime;
        foreach (EnemyParent ep in targets)
        {
            if (ep == null || !Acc.Get(ep, "Spawned", false)) continue;
            Enemy e = SoulEffects.En(ep);
            if (e == null) continue;
            Vector3 c = SoulEffects.CenterOf(ep);
            float d = Vector3.Distance(c, Mid);
            if (d > Radius) continue;
            if (d < 0.9f)
            {
                // Verschluckt: nur ausgeblendet, nicht verbannt - der Gegner kommt wieder.
                ep.Despawn();
                Vfx.Sparks(c, Violet, 30, 4f);
                Vfx.Puff(c, Violet * 0.6f, 15, 0.4f);
                continue;
            }
            EnemyRigidbody er = Acc.Get<EnemyRigidbody>(e, "Rigidbody", null);
            Rigidbody rb = er != null ? Acc.Get<Rigidbody>(er, "rb", null) : null;
            if (rb != null) rb.AddForce((Mid - c) / d * (2f + 10f * (1f - d / Radius)) * dt, ForceMode.VelocityChange);
        }
    }

    protected override void AirTick()
    {
        Fade();
        if (elapsed >= duration) End();
    }

    protected override void End()
    {
        Vfx.Shockwave(Mid, Violet, 2.5f, 0.5f);
        Vfx.LightFlash(Mid, Violet, 6f, 4f, 0.4f);
        SoulSounds.Break(Mid);
    }
}
