/*
 * Runs a floor ritual: the player must step into a circle and stay motionless, quiet, not turning
 * the view and not holding anything until a depth-dependent time runs out. Make places the ring,
 * its markers and a point light once; Tick then drives a four-phase state machine each frame,
 * sending ActDone on success or ActError when the stillness breaks. During the silence it plays
 * sounds behind the player and flashes the light.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel;

// Schatten 3 Angst: Ritual-Kreis auf dem Boden, still steht oder duckst du, dann kommt es
// Üble Überraschungen statt Rückschritte, der Schatten geht mit
class SilencePuzzle : ShadowPuzzle
{
    /// <summary>
    /// One material per marker, so Tick can tint each marker separately.
    /// </summary>
    readonly List<Material> markers = new();
    Vector3 center;
    const float Radius = 0.6f;
    /// <summary>
    /// Number of markers on the circle.
    /// </summary>
    const float Markers = 20f;
    Material ringMat;
    Light glow;
    int phase;       // 0 wartet, 1 steht im Kreis, 2 Stille, 3 vorbei
    /// <summary>
    /// Seconds counted in the current phase: stillness in phase 1, elapsed silence in phase 2,
    /// cooldown in phase 3.
    /// </summary>
    float time;
    /// <summary>
    /// How long loudness has stayed above the quiet threshold without a break; reset to 0 on any
    /// quiet frame.
    /// </summary>
    float loudT;
    float turnT;
    /// <summary>
    /// Phase-2 time at which the next scare fires.
    /// </summary>
    float nextScare;
    /// <summary>
    /// Camera rotation from the previous Tick, used to turn rotation change into degrees per
    /// second.
    /// </summary>
    Quaternion lastLook;

    /// <summary>
    /// Depth 0 gives 20 s, depth 1 gives 28 s, depth 3 and deeper give 44 s.
    /// </summary>
    float Seconds => 20f + 8f * Mathf.Clamp(v.Data.depth, 0, 3);   // steigt mit der Tiefe

    protected override void Make()
    {
        // dist is the free distance in dir, which only the fallback uses to keep the circle clear
        // of walls.
        var dir = PuzzleKit.FreeDir(v, out float dist, out _);
        if (PuzzleKit.Spot(v, dir, v.HorizRadius + Radius + 0.1f, v.HorizRadius + 2.6f, (feet, d) =>
        {
            // acht Randpunkte rund um den Kreis müssen ebenen Boden haben
            for (int i = 0; i < 8; i++)
            {
                // Eight points at 45° steps, 0.7 m out, just past the 0.6 m radius.
                Vector3 edge = feet + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * (Radius + 0.1f);
                if (!PuzzleKit.FloorNear(v, edge, out Vector3 fp)) return false;
                if (Mathf.Abs(fp.y - feet.y) > 0.15f) return false;
            }
            return true;
        }, out var spot, out _))
            center = spot;
        else
        {
            Plugin.Log.LogWarning($"[SelteRel][SCHATTEN] #{v.Data.id} Stille: kein freier Boden, Rückfall");
            // Fallback offset is dist − 0.8 clamped to 0.7..1.6 m; for example, dist 3 gives 1.6 m
            // and dist 1 gives 0.7 m past HorizRadius.
            var raw = new Vector3(v.DreamCenter.x, PuzzleKit.Ground(v), v.DreamCenter.z)
                      + dir * (v.HorizRadius + Mathf.Clamp(dist - Radius - 0.2f, Radius + 0.1f, 1.6f));   // nie im Pult, nie an der Wand
            center = raw;
            center.y = PuzzleKit.FloorAt(v, raw);
        }

        ringMat = ShadowArt.SpriteMat(null, new Color(0.5f, 0.2f, 1.2f, 0.9f));
        var ringGo = new GameObject("Kreis");
        ringGo.transform.SetParent(root.transform, false);
        ringGo.transform.position = center + Vector3.up * 0.015f;
        ringGo.AddComponent<MeshFilter>().sharedMesh = MeshKit.Ring(0.56f, 0.62f, 0.01f, 56);
        var rr = ringGo.AddComponent<MeshRenderer>();
        rr.sharedMaterial = ringMat;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Markierungen auf den Kreis
        for (int i = 0; i < Markers; i++)
        {
            // 20 markers, one every 18°, placed at 0.74 m, outside the 0.56–0.62 m ring.
            float a = i * Mathf.PI * 2 / Markers;
            var m = Vfx.Additive(Vfx.Dot);
            Vfx.Tint(m, new Color(0.25f, 0.1f, 0.5f));
            markers.Add(m);
            Quad("Marke" + i, m, center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.74f
                 + Vector3.up * 0.02f, Quaternion.Euler(90, 0, 0), 0.11f);
        }

        var lgo = new GameObject("Licht");
        lgo.transform.SetParent(root.transform, false);
        lgo.transform.position = center + Vector3.up * 0.4f;
        glow = lgo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(0.5f, 0.25f, 1f);
        glow.range = 1.8f;
        glow.intensity = 0.6f;
        glow.shadows = LightShadows.None;
    }

    public override void Tick(bool active)
    {
        if (root == null) return;

        // Markierungen leuchten mit dem Fortschritt
        int lit = phase == 2 ? Mathf.FloorToInt(time / Seconds * Markers) : 0;
        for (int i = 0; i < markers.Count; i++)
            Vfx.Tint(markers[i], i < lit
                ? new Color(1.2f, 0.7f, 2f) : new Color(0.25f, 0.1f, 0.5f));

        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (phase == 2 ? 0.8f : 2f));
        // In phase 2 the light grows from 0.4 to 1.2 as time approaches Seconds; otherwise it
        // pulses between 0.4 and 0.7.
        if (glow != null) glow.intensity = phase == 2 ? 0.4f + 0.8f * (time / Seconds) : 0.4f + 0.3f * pulse;

        var player = PlayerAvatar.instance;
        var controller = PlayerController.instance;
        var cam = Camera.main;
        if (!active || player == null || controller == null || cam == null)
        {
            // Losing activity or the player resets the ritual, so the stillness has to be held
            // again from the start.
            phase = 0; time = 0; return;
        }

        // Unscaled time keeps the counters in real seconds.
        float dt = Time.unscaledDeltaTime;
        var pos = player.transform.position;
        bool inCircle = new Vector2(pos.x - center.x, pos.z - center.z).magnitude < Radius;
        float lookRate = Quaternion.Angle(lastLook, cam.transform.rotation) / Mathf.Max(dt, 0.001f);
        lastLook = cam.transform.rotation;
        loudT = ShadowPuzzle.Loudness() > Plugin.DreamQuietVoice.Value ? loudT + dt : 0;
        // Turning faster than 30°/s builds up turnT; still tolerates under 0.2 s of it and under
        // 0.15 s of loudness.
        turnT = lookRate > 30f ? turnT + dt : 0;

        bool moves = controller.rb != null && controller.rb.linearVelocity.sqrMagnitude > 0.0625f;   // 0.25 m/s, von Hand eingestellt
        bool still = !moves && loudT < 0.15f && turnT < 0.2f && !ShadowPuzzle.Holding();

        switch (phase)
        {
            case 0:
                if (inCircle) { phase = 1; time = 0; }
                break;
            case 1:
                if (!inCircle) { phase = 0; }
                else
                {
                    // Any non-still frame resets the count, so phase 2 needs one unbroken second
                    // of stillness.
                    time = still ? time + dt : 0;
                    if (time >= 1f) { phase = 2; time = 0; nextScare = Random.Range(3f, 5f); SoulSounds.Charge(center); Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{v.Data.id} Stille beginnt"); }
                }
                break;
            case 2:
                if (!inCircle || !still)
                {
                    string why = !inCircle ? "Kreis verlassen" : moves ? "bewegt" : loudT >= 0.15f ? "zu laut" : turnT >= 0.2f ? "umgesehen" : "gegriffen";
                    Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{v.Data.id} Stille gebrochen: {why} nach {time:0.0} s");
                    phase = 3; time = 0; Send(ShadowObjects.ActError, 0);   // neu beginnen
                }
                else
                {
                    time += dt;
                    // Scares come every 3–5 s of silence; with Seconds = 20, none fires after 19
                    // s.
                    if (time >= nextScare && time < Seconds - 1f)   // nicht mehr in der letzten Sekunde
                    {
                        nextScare = time + Random.Range(3f, 5f);   // Luft-Minimum eingehalten
                        var at = pos - Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized
                                     * Random.Range(1.5f, 3f) + Vector3.up;   // immer hinter dir
                        if (Random.value < 0.5f) SoulSounds.Break(at);
                        else SoulSounds.Charge(at);
                        // Tick overwrites the intensity at the top of the next frame, so this is a
                        // one-frame flash.
                        if (glow != null) glow.intensity = 3;
                    }

                    if (time >= Seconds)
                    {
                        phase = 3; time = 0; Send(ShadowObjects.ActDone, 0);   // gelöst
                    }
                }
                break;
            case 3:
                time += dt;
                // After success or failure, the player must wait 2 s and leave the circle before a
                // new attempt can start.
                if (time > 2f && !inCircle) phase = 0;
                break;
        }
    }
}
