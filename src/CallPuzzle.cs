using System.Collections.Generic;
using UnityEngine;

namespace SelteRel;

// Der Ruf: wer nahe dem Zentrum laut spricht, füllt den Kranz aus 24 Marken.
internal class CallPuzzle : ShadowPuzzle
{
    private const int Markers = 24;
    private readonly List<Material> marks = new();
    private Light glow;

    // Angesammelter Fortschritt, Sendetakt und Takt der Schallringe.
    private float acc, sendTimer, ringTimer;

    protected override void Make()
    {
        for (int i = 0; i < Markers; i++)
        {
            var mat = Vfx.Additive(Vfx.Dot); marks.Add(mat);
            // The markers sit on a circle HorizRadius + 0.4 around the centre, 15° apart.
            var pos = new Vector3(v.DreamCenter.x + Mathf.Cos(i * Mathf.PI * 2 / Markers) * (v.HorizRadius + .4f), 0,
                                  v.DreamCenter.z + Mathf.Sin(i * Mathf.PI * 2 / Markers) * (v.HorizRadius + .4f));
            bool onFloor = PuzzleKit.FloorNear(v, pos, out var fl);
            // Raised 2 cm above the floor so the marker does not flicker into it.
            pos.y = (onFloor ? fl.y : PuzzleKit.Ground(v)) + .02f;
            // Kranzplatten flach auf dem Boden.
            var go = Quad("Kranz" + i, mat, pos, Quaternion.Euler(90, 0, 0), .13f);
            // Kein Boden gefunden: ausblenden.
            if (!onFloor) go.SetActive(false);
        }
        // The lamp starts at zero intensity, and Tick then drives it from progress.
        glow = PuzzleKit.Lamp(root.transform, new(v.DreamCenter.x, PuzzleKit.Ground(v) + 1, v.DreamCenter.z),
                              new(.6f, .3f, 1), 3, 0);
    }

    public override void Tick(bool active)
    {
        if (root == null) return;
        // Kranz: Anteil am Ziel der Tiefe, verteilt auf 24 Marken.
        float f = (float)v.Data.progress / ShadowRules.CallFullFor(v.Data.depth);
        // Progress past the target fills at most the 24 markers.
        int filled = Mathf.FloorToInt(f * Markers);
        for (int i = 0; i < marks.Count; i++)
            Vfx.Tint(marks[i], i < filled ? new(1.3f, .8f, 2.2f) : new(.18f, .07f, .3f));
        glow.intensity = f * 2.5f;

        var pl = PlayerAvatar.instance;
        // Unsent progress is dropped when inactive or when further than 7 m from the centre.
        if (!active || pl == null || (pl.transform.position - v.DreamCenter).magnitude > 7) { acc = 0; return; }
        float loud = Loudness();
        if (loud > .03f)
        {
            // Ab der Schwelle füllt die Lautstärke stetig, ab 0.12 mit voller Rate; darunter zählt nichts.
            float li = Mathf.Clamp01(loud / .12f); acc += Time.deltaTime * 220f * li;
            v.Kick(.25f + .5f * Mathf.Clamp01(loud / .15f));
            ringTimer -= Time.deltaTime;                  // Schallring um das Zentrum.
            if (ringTimer <= 0) { ringTimer = .35f; Vfx.Shockwave(new(v.DreamCenter.x, PuzzleKit.Ground(v) + .05f,
                v.DreamCenter.z), new(.6f, .3f, 1), 1.4f, .5f); }
        }
        sendTimer -= Time.deltaTime;
        if (sendTimer <= 0)
        {
            sendTimer = .25f;
            // Unter einer ganzen Einheit wird noch nicht gesendet.
            if (acc >= 1) { Send(ShadowObjects.ActStep, Mathf.RoundToInt(acc)); acc = 0; }
        }
    }
}
