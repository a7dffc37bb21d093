/*
 * Builds a ring of eye quads on the room's surfaces and lets the player shoot them one click at a
 * time. Make seeds a random generator from the shadow's data, casts rays from a point 1.4 m above
 * ground at the center, and places Count eyes. Apply maps each eye to one bit of progress and
 * hides eyes whose bit is set. Tick darkens the space, blinks eyes and, on a click, sends the
 * index of the aimed eye.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SelteRel;

// Die Augen: echte und falsche Augen an den Raumflächen; wer eines anvisiert und klickt, meldet es.
internal class EyesPuzzle : ShadowPuzzle
{
    /// <summary>
    /// Count must stay at or below Max, because every per-eye array is sized by it.
    /// </summary>
    const int Max = 14;
    readonly GameObject[] eyes = new GameObject[Max];
    readonly float[] nextBlink = new float[Max], blinkUntil = new float[Max];
    float waitUntil;
    int Real => ShadowRules.EyesReal(v.Data.depth);
    int Count => Real + ShadowRules.EyesFake(v.Data.depth);

    protected override void Make()
    {
        // The same aux and id always give the same random sequence, so the same data repeats the
        // same layout.
        var rnd = new System.Random(v.Data.aux * 13 + v.Data.id);
        var mat = ShadowArt.SpriteMat(PuzzleKit.Eye(), new(1.4f, 1.3f, 1.2f));
        float ground = PuzzleKit.Ground(v);
        var center = new Vector3(v.DreamCenter.x, ground + 1.4f, v.DreamCenter.z);
        var seen = new System.Collections.Generic.List<Vector3>();
        for (int i = 0; i < Count; i++)
        {
            // If all 60 tries fail, the eye falls back to 2 m forward of the center, facing the
            // default direction.
            var pos = center + Vector3.forward * 2f; var rot = Quaternion.identity;
            // Von der Mitte rundum Strahlen an die Raumflächen werfen, 7 m Reichweite.
            for (int tries = 0; tries < 60; tries++)
            {
                float yaw = (float)rnd.NextDouble() * 360;
                // Pitch runs from -40 to +20 degrees, which aims between 40° upward and 20°
                // downward.
                var dir = Quaternion.Euler(-((float)rnd.NextDouble() * 60 - 20), yaw, 0) * Vector3.forward;
                if (!PuzzleKit.RoomRay(v.Room, center, dir, 7, out var hit) || hit.distance < 1.3f) continue;
                var p = hit.point + hit.normal * .02f;
                // A point is kept only between 0.35 and 2.6 m above ground, with the spot 0.3 m
                // out from the surface inside the room, and at least 0.6 m from every eye already
                // placed.
                if (p.y < ground + .35f || p.y > ground + 2.6f || !PuzzleKit.Inside(v.Room, p + hit.normal * .3f) ||
                    seen.Any(u => (u - p).sqrMagnitude < .6f * .6f)) continue;
                // The quad's forward points into the surface it sits on.
                pos = p; rot = Quaternion.LookRotation(-hit.normal); break;
            }
            // Fallback positions are recorded too, so later eyes keep their distance from them.
            seen.Add(pos);
            // A 0.2 by 0.1 scale keeps the 2:1 shape of the 96×48 eye texture.
            var go = Quad("Auge" + i, mat, pos, rot, 1); go.transform.localScale = new(.2f, .1f, 1); eyes[i] = go;
            // Staggers each eye's first blink over the first 4 s.
            nextBlink[i] = Time.time + (float)rnd.NextDouble() * 4;
        }
        Apply(v.Data, v.Data);
    }

    // Echte Augen belegen die Bits ab 0 von progress, falsche die Bits ab 8; ein gesetztes Bit blendet das Auge aus.
    public override void Apply(ShadowData old, ShadowData now)
    {
        for (int i = 0; i < Count; i++)
        {
            // With Real = 3, eyes 0–2 use bits 0–2 and eyes 3 and 4 use bits 8 and 9.
            int bit = i < Real ? i : 8 + i - Real;
            bool seenNow = (now.progress >> bit & 1) == 1, seenOld = (old.progress >> bit & 1) == 1;
            // Sparks fire only when a bit goes from 0 to 1, so the Apply(v.Data, v.Data) call in
            // Make only hides already-set eyes.
            if (seenNow && !seenOld && eyes[i] != null)
                Vfx.Sparks(eyes[i].transform.position, i < Real ? new(1, .85f, .7f) : new(1, .1f, .2f), 18, 1.8f);   // weiß echt, rot sonst.
            if (eyes[i] != null) eyes[i].SetActive(!seenNow);
        }
    }

    public override void Tick(bool active)
    {
        if (root == null) return;
        // Aktiv: den Raum dieses Schattens kurz abdunkeln.
        if (active) { PuzzleKit.DarkSpace = v.Data.Key; PuzzleKit.DarkUntil = Time.unscaledTime + .25f; }
        for (int i = 0; i < Count; i++)
        {
            var eye = eyes[i]; bool real = i < Real;
            if (eye == null || !eye.activeSelf) continue;
            // Only real eyes turn to the camera, and fake eyes keep facing their wall.
            if (real) PuzzleKit.Billboard(eye.transform);
            // Falsche Augen blinzeln erst ab Tiefe 2.
            if (!real && v.Data.depth < 2) continue;
            // A blink lasts 0.13 s, and the next one starts 2 to 5 s later.
            if (Time.time > nextBlink[i]) { blinkUntil[i] = Time.time + .13f; nextBlink[i] = Time.time + UnityEngine.Random.Range(2f, 5f); }
            eye.transform.localScale = new(.2f, Time.time < blinkUntil[i] ? .012f : .1f, 1);
        }
        // After a pick, clicks are ignored for 0.4 s.
        if (!active || Time.time < waitUntil || !PuzzleKit.Clicked) return;
        int pick = -1; float best = float.MaxValue;
        // Das anvisierte Auge, das der Blickmitte am nächsten liegt.
        for (int i = 0; i < Count; i++) if (eyes[i] != null && eyes[i].activeSelf && LookingAt(eyes[i].transform.position, .14f, 9f, out float d) && d < best) { best = d; pick = i; }
        if (pick < 0) return;
        waitUntil = Time.time + .4f;
        // The eye index is sent rather than its progress bit.
        Send(ShadowObjects.ActPick, pick);
    }
}
