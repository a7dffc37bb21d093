using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelteRel;

// Schatten 1 der Klügste: bis zu sieben Siegel mit Zeichen, nur eins meint dich richtig
class SealsPuzzle : ShadowPuzzle
{
    /// <summary>
    /// Upper bound of SlotsFor (4 + 3), so every per-slot array below holds the deepest layout.
    /// </summary>
    public const int MaxSlots = 7;

    static readonly Color Normal = new(2.2f, 0.45f, 0.15f);
    static readonly Color Cursed = new(2f, 0.32f, 0.5f);

    readonly GameObject[] seals = new GameObject[MaxSlots];
    readonly Material[] fronts = new Material[MaxSlots];
    readonly LineRenderer[] tethers = new LineRenderer[MaxSlots];
    readonly Vector3[] home = new Vector3[MaxSlots];
    readonly Vector3[] outward = new Vector3[MaxSlots];
    readonly float[] tear = new float[MaxSlots];
    Texture2D rune, runeMirror;
    int pendingSlot = -1;
    float pendingUntil;
    const float TearSeconds = 1.2f;
    const float Reach = 3.2f;                 // 3.2 m vor deinem Blick
    const float SealSize = 0.34f;             // Siegel-Scheibe, ein Seitenverhältnis für alle
    Vector3 anchor;                            // Mitte der Siegelzahl, Zug-Ziel der Fäden

    // steigt mit der Tiefe, das Auflösen wird länger
    public static int SlotsFor(int depth) => 4 + Mathf.Clamp(depth, 0, 3);  // 4..7
    /// <summary>
    /// Depends on the current depth, so it can change when the data changes; it never exceeds
    /// MaxSlots.
    /// </summary>
    int Slots => SlotsFor(v.Data.depth);

    // Ordnung ist gleich trotz Zufall: alle Spieler sehen dieselben Siegel
    protected override void Make()
    {
        // The seed comes only from shared data, so every client draws the same runes, angle and
        // layout. For example, id 2, kx 1, kz 3 gives 15838 + 31 + 3 = 15872.
        var rng = new System.Random(v.Data.id * 7919 + v.Data.kx * 31 + v.Data.kz);
        (rune, runeMirror) = Runes(rng);

        // Siegel-Mittelpunkt: auf Brusthöhe, das Ziehen um die Mitte stört dich nicht
        anchor = v.DreamCenter;
        float r = v.HorizRadius + 0.45f, floorY = PuzzleKit.Ground(v);
        float ceilY = PuzzleKit.CeilingAt(v, anchor);
        // At least chest height above the dream floor. The inner Max keeps the upper bound at or
        // above floorY + 0.5 when the ceiling is low.
        float y = Mathf.Clamp(Mathf.Max(anchor.y, v.DreamFloorY + 0.75f), floorY + 0.5f, Mathf.Max(floorY + 0.5f, ceilY - 0.4f));
        float angle = (float)rng.NextDouble() * 360f;
        var spots = SealSpots(r, y, floorY, ceilY, angle);

        var sealBack = ShadowArt.SpriteMat(Disc, new Color(0.03f, 0.01f, 0.02f, 1));
        var tetherMat = ShadowArt.SpriteMat(null, new Color(0.55f, 0.05f, 0.05f, 0.85f));
        for (int i = 0; i < Slots; i++)
        {
            var (pos, normal) = spots[i];
            outward[i] = normal;
            home[i] = pos;
            var sroot = new GameObject("Siegel" + i);
            sroot.transform.SetParent(root.transform, false);
            // Faces inward, toward the centre where the player stands.
            sroot.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(-normal));  // +Z zeigt zu dir
            fronts[i] = ShadowArt.SpriteMat(rune, Normal);
            Quad("Vorne", fronts[i], pos, sroot.transform.rotation, SealSize).transform.SetParent(sroot.transform, true);
            // The back is 4 mm behind and slightly smaller, so the front always wins the depth
            // test and no back rim shows.
            Quad("Hinten", sealBack, pos + normal * 0.004f, sroot.transform.rotation, SealSize * 0.96f)
                .transform.SetParent(sroot.transform, true);
            seals[i] = sroot;

            var tgo = new GameObject("Faden" + i);
            tgo.transform.SetParent(root.transform, false);
            var line = tgo.AddComponent<LineRenderer>();
            line.sharedMaterial = tetherMat;
            line.positionCount = 12;
            line.widthMultiplier = 0.014f;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tethers[i] = line;
        }
        // Passing the same data as old and new means no sparks fire for seals that are already
        // broken; it only sets visibility and the target rune.
        Apply(v.Data, v.Data);   // Ausstehende sind schon aufgelöst, Aushalten beginnt nicht von vorn
    }

    // Punkt im 3x3-Raster der Rune
    internal static Vector2 GridPoint(int i) => new((i % 3 - 1) * 0.42f, (i / 3 - 1) * 0.42f);

    // steigt mit der Tiefe eine Raumhöhe höher, jeder Platz hält Wand-Abstand
    List<(Vector3 pos, Vector3 normal)> SealSpots(float r, float y, float floorY, float ceilY, float baseAngle)
    {
        Vector3 c = new(anchor.x, y, anchor.z);
        var freeDirs = new List<Vector3>();
        // 24 steps of 15° make the full circle, starting at the seeded angle.
        for (int i = 0; i < 24; i++)   // 15°-Schritte, die Ecken-Schrägen übergehen wir
        {
            var dir = Quaternion.Euler(0, baseAngle + i * 15f, 0) * Vector3.forward;
            Vector3 x = c + dir * r;
            // Kept only if no wall lies within r + 0.25, the spot is inside the room, and there is
            // walkable floor just beyond it.
            if (!PuzzleKit.RoomRay(v.Room, c, dir, r + 0.25f, out _)
                && PuzzleKit.Inside(v.Room, x)
                && (PuzzleKit.Walkable(v, x + dir * 0.8f, out _) || PuzzleKit.Walkable(v, x + dir * 1.5f, out _)))
                freeDirs.Add(dir);
        }
        if (freeDirs.Count == 0)
        {
            // Wände und Vorsprünge verbauen den Kreis: gleichmäßig verteilen, das Rätsel lässt sich sonst gar nicht anstellen
            Plugin.Log.LogWarning($"[SelteRel][SCHATTEN] #{v.Data.id} Siegel: kein freier Platz, Rückfall");
            // Even spread of Slots directions, so freeDirs is never empty past this point.
            for (int i = 0; i < Slots; i++) freeDirs.Add(Quaternion.Euler(0, baseAngle + i * 360f / Slots, 0) * Vector3.forward);
        }
        // Mindestabstand je nach Blickstrahl-Breite, auch am Kreis-Vorsprung
        float sep = Mathf.Max(15f, Mathf.Rad2Deg * (0.272f + SealSize / 2f) / r);
        var dirs = new List<Vector3>();
        // Spreads the picks over the free list. With 24 free directions and 7 slots, the stride is
        // 3.43 and the indices are 0, 3, 6, 10, 13, 17, 20.
        float stride = (float)freeDirs.Count / Slots;
        for (int k = 0; k < Slots && dirs.Count < Slots; k++)
        {
            // Min guards against rounding past the end of the list.
            var d = freeDirs[Mathf.Min(freeDirs.Count - 1, Mathf.FloorToInt(k * stride))];
            if (dirs.All(p => Vector3.Angle(p, d) >= sep)) dirs.Add(d);
        }
        // Fills slots whose evenly spaced pick was too close to an earlier one.
        foreach (var d in freeDirs)   // zweiter Durchgang über alle freien Richtungen
        {
            if (dirs.Count >= Slots) break;
            if (dirs.All(p => Vector3.Angle(p, d) >= sep)) dirs.Add(d);
        }

        // fehlende Plätze in weiteren Reihen darüber und darunter
        var spots = dirs.Select(d => { Vector3 x = c + d * r; return (pos: x, normal: d); }).ToList();
        // Extra rows reuse the accepted directions, first ±0.42, then ±0.84. A row is skipped if
        // it would come too near the ceiling or the floor.
        foreach (float up in new[] { 0.42f, -0.42f, 0.84f, -0.84f })
        {
            if (spots.Count >= Slots) break;
            float ty = y + up;
            if (ty > ceilY - 0.25f || ty < floorY + 0.3f) continue;
            foreach (var d in dirs)
            {
                if (spots.Count >= Slots) break;
                spots.Add((new Vector3(c.x, ty, c.z) + d * r, d));
            }
        }
        // dirs always holds at least the first pick, so the modulo below never divides by zero.
        while (spots.Count < Slots)
        {
            // Rätsel lässt sich nicht ganz abschließen: lieber mehr Siegel je Platz, gestapelt, statt unlösbar
            Vector3 d = dirs[spots.Count % dirs.Count];
            spots.Add((c + d * r + Vector3.up * 0.05f * spots.Count, d));
        }
        return spots;
    }

    // Rune aus 3 oder 4 Strichen im 3x3-Raster und ihr Spiegelbild; spiegelgleiche Runen werden neu gewürfelt
    static (Texture2D front, Texture2D mirror) Runes(System.Random rng)
    {
        List<(int, int)> strokes = null;
        // If all 30 draws come out mirror-symmetric, the last draw is kept.
        for (int tries = 0; tries < 30; tries++)
        {
            strokes = new List<(int, int)>();
            int want = 3 + rng.Next(2);                       // 3 oder 4 Striche
            while (strokes.Count < want)
            {
                int a = rng.Next(9), b = rng.Next(9);
                if (a == b) continue;
                int ax = a % 3, ay = a / 3, bx = b % 3, by = b / 3;
                // Rejects only the strokes spanning the grid in both axes, such as 0–8 or 2–6.
                if (Mathf.Abs(ax - bx) > 1 && Mathf.Abs(ay - by) > 1) continue;   // keine Diagonale von Ecke zu Ecke
                // Order-free key, so a–b and b–a count as one stroke.
                var key = a < b ? (a, b) : (b, a);
                if (!strokes.Contains(key)) strokes.Add(key);
            }
            var mirrored = new HashSet<(int, int)>();   // Spiegelung querfeldein
            foreach (var (a, b) in strokes)
            {
                // Flips the column and keeps the row, so 0→2 and 5→3. ma and mb are the mirrored a
                // and b.
                int ma = 2 - a % 3 + a / 3 * 3, mb = 2 - b % 3 + b / 3 * 3;
                mirrored.Add(ma < mb ? (ma, mb) : (mb, ma));
            }
            if (!mirrored.SetEquals(strokes)) break;   // nicht spiegelgleich, taugt
        }
        Texture2D Paint(bool mirror) => ShadowPuzzle.Paint(128, (u, vv, r) =>
        {
            // Negating u is the same column flip, so the mirror texture matches the mirror test
            // above.
            var p = new Vector2(mirror ? -u : u, vv);
            float d = float.MaxValue;
            foreach (var (a, b) in strokes)
                d = Mathf.Min(d, ShadowPuzzle.SegDist(p, GridPoint(a), GridPoint(b)));
            // The line is fully opaque within 0.045 of a stroke and fades to zero at 0.07.
            float line = Mathf.Clamp01((0.07f - d) * 40f);
            float disc = Mathf.Clamp01((0.045f - Mathf.Abs(r - 0.86f)) * 40f);
            float inner = Mathf.Clamp01(1 - r) * 0.18f;   // Inneres dunkel
            return new Color(1, 1, 1, Mathf.Clamp01(Mathf.Max(line, disc) + inner) * (r < 1 ? 1 : 0));  // geschlossener Disc
        });
        return (Paint(false), Paint(true));
    }

    public override void Apply(ShadowData old, ShadowData now)
    {
        for (int i = 0; i < Slots; i++)
        {
            // progress is a bitmask: bit i set means seal i is broken.
            bool done = (now.progress >> i & 1) == 1;
            bool was = (old.progress >> i & 1) == 1;
            if (done && !was) Vfx.Sparks(home[i], new Color(1f, 0.35f, 0.1f), 30, 3f);   // Reißen an dir aufgelöst
            if (seals[i] != null) seals[i].SetActive(!done);
            if (tethers[i] != null) tethers[i].enabled = !done;
            if (fronts[i] != null)
            {
                // das gemeinte Siegel trägt die gespiegelte Rune, nur in Tiefe 0 zusätzlich verfärbt
                bool target = i == now.aux;
                fronts[i].mainTexture = target ? runeMirror : rune;
                fronts[i].color = target && now.depth < 1 ? Cursed : Normal;
            }
        }
        // Any state update ends a local wait, whether or not the host took the break.
        pendingSlot = -1;
    }

    public override void Tick(bool active)
    {
        if (root == null) return;
        float now = Time.time;

        // was du gerade ansiehst, und in welche Richtung
        int lookSlot = -1;
        float best = float.MaxValue;
        if (active)
            for (int i = 0; i < Slots; i++)
            {
                // A seal just broken locally can't be looked at again while the host answer is
                // pending.
                if (seals[i] == null || !seals[i].activeSelf || i == pendingSlot) continue;
                if (LookingAt(seals[i].transform.position, SealSize * 0.6f, Reach, out float d) && d < best)
                { best = d; lookSlot = i; }
            }

        bool shearing = active && InputFree
                     && lookSlot >= 0
                     && Mouse.current != null && Mouse.current.leftButton.isPressed;

        for (int i = 0; i < Slots; i++)
        {
            if (seals[i] == null) continue;
            if (shearing && i == lookSlot) tear[i] += Time.deltaTime / TearSeconds;
            else tear[i] = Mathf.MoveTowards(tear[i], 0f, Time.deltaTime * 2.5f);

            bool cursed = i == v.Data.aux;
            // Below depth 2 the target seal pulses out of phase with the others.
            float pulse = 1f + 0.06f * Mathf.Sin(now * 2.4f + (cursed && v.Data.depth < 2 ? 2.2f : 0f));
            seals[i].transform.localScale = Vector3.one * pulse;

            // Siegel fliegt nach außen und zittert, wenn du reißt
            Vector3 pos = home[i] + outward[i] * 0.22f * tear[i] + Random.insideUnitSphere * 0.012f * tear[i];
            seals[i].transform.position = pos;

            // Spannung: Bogen um die gemeinsame Mitte, innen fester
            var line = tethers[i];
            if (line != null && line.enabled)
            {
                int n = line.positionCount;
                for (int k = 0; k < n; k++)
                {
                    float t = k / (float)(n - 1);
                    Vector3 pt = Vector3.Lerp(anchor, pos, t);
                    // The sag is 0.06 at rest and flattens to zero as the seal tears, plus a small
                    // wobble.
                    pt += Vector3.up * Mathf.Sin(t * Mathf.PI) * (0.06f * (1f - tear[i]) + 0.015f * Mathf.Sin(now * 3f + i + t * 6f));
                    line.SetPosition(k, pt);
                }
                line.widthMultiplier = 0.014f * (1f - 0.5f * tear[i]);
            }

            // Breaks only while still looked at, so a tear that reached 1 just as the gaze moved
            // away decays instead.
            if (tear[i] >= 1f && i == lookSlot)
            {
                tear[i] = 0f;
                pendingSlot = i;
                // If no state update clears pendingSlot within 2 s, the seal comes back below.
                pendingUntil = Time.time + 2f;   // Rückfall, falls der Host es verschluckt
                seals[i].SetActive(false);
                if (tethers[i] != null) tethers[i].enabled = false;
                Vfx.Sparks(pos, new Color(1f, 0.35f, 0.1f), 20, 2.5f);
                Send(ShadowObjects.ActTear, i);   // Siegel gebrochen
            }
        }

        // Host hat es nicht durchgezogen: das Rätsel kommt wieder
        if (pendingSlot >= 0 && Time.time > pendingUntil)
        {
            // Shown again only if the host did not record it as broken.
            if ((v.Data.progress >> pendingSlot & 1) == 0)
            {
                seals[pendingSlot].SetActive(true);
                if (tethers[pendingSlot] != null) tethers[pendingSlot].enabled = true;
            }
            pendingSlot = -1;
        }
    }
}
