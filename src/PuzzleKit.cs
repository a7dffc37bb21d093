/*
 * Helpers for the shadow puzzles, built around a dream room whose colliders live under room.root.
 * RoomRay is the base query: FreeDir, FloorAt, Ground, CeilingAt, FloorNear and Walkable all use
 * it, and Spot and Slab build on Walkable to place furniture. Ground stores its result in
 * v.GroundY and later calls return it. The texture painters draw into PaintRect through a
 * per-pixel function and store results in a shared cache by name. The object helpers create
 * renderers under a parent, and DarkSpace and DarkUntil are static state that puzzles write and
 * Dark reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace SelteRel;

// Bausteine für Raumrätsel: Strahlen im Traumraum, Bodensuche, prozedurale Texturen und einfache Objekte.
internal static class PuzzleKit
{
    #region Licht und Tunnelblick (Auge)

    public static string DarkSpace = "";
    public static float DarkUntil;
    /// <summary>
    /// True only until DarkUntil and only while DarkSpace matches the current SpaceKey.
    /// </summary>
    public static bool Dark => Time.unscaledTime < DarkUntil && DarkSpace == OutOfBodyController.SpaceKey;

    #endregion

    #region Maus

    /// <summary>
    /// A click counts only when no chat manager exists or its state is inactive.
    /// </summary>
    public static bool Clicked => (ChatManager.instance == null || ChatManager.instance.StateIsInactive()) &&
                                  Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
    /// <summary>
    /// In a room the shared network clock wraps every 10000 s, which keeps the float small enough
    /// to stay precise.
    /// </summary>
    public static float Now => !PhotonNetwork.InRoom ? Time.time : (float)(PhotonNetwork.Time % 10000.0);

    #endregion

    #region Prozedurale Texturen

    // pixel(u,v) liefert die Farbe an Position aus [-1,1]²; mip-mapt nach oben weicht die Kante auf.
    public static Texture2D PaintRect(int w, int h, Func<float, float, Color> px)
    {
        Texture2D t = new(w, h, TextureFormat.RGBA32, mipChain: true)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
        Color[] cols = new Color[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            cols[y * w + x] = px((x + .5f) / w * 2 - 1, (y + .5f) / h * 2 - 1);
        t.SetPixels(cols);
        // Rebuilds the mip levels from the painted pixels, so trilinear filtering softens edges at
        // distance.
        t.Apply(updateMipmaps: true);
        return t;
    }

    /// <summary>
    /// Returns 1 inside radius r, 0 outside, with an edge ramp 1/sharp wide, which is about 0.033
    /// at the default.
    /// </summary>
    private static float Dot(float u, float w, float cx, float cy, float r, float sharp = 30f) =>
        Mathf.Clamp01((r - new Vector2(u - cx, w - cy).magnitude) * sharp);

    /// <summary>
    /// Shared by all painters and keyed by a short name per shape and count, so each texture is
    /// painted once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> cache = new();

    // w1 mittig, w2 diagonal, w4 die vier Ecken, w6 Mittelreihe dazu.
    public static Texture2D DieFace(int n) => cache.TryGetValue("w" + n, out var t) ? t : cache["w" + n] = PaintRect(64, 64, (u, w) =>
    {
        const float d = .5f;
        var spots = new List<Vector2>();
        // Odd counts add the center pip, so 3 is a diagonal plus the center and 5 is four corners
        // plus the center.
        if (n % 2 == 1) spots.Add(Vector2.zero);
        if (n >= 2) { spots.Add(new(-d, d)); spots.Add(new(d, -d)); }
        if (n >= 4) { spots.Add(new(d, d)); spots.Add(new(-d, -d)); }
        if (n == 6) { spots.Add(new(-d, 0)); spots.Add(new(d, 0)); }
        var on = 0f;
        foreach (var s in spots) on = Mathf.Max(on, Dot(u, w, s.x, s.y, .2f));
        return new(1, 1, 1, on);
    });

    // Spielkarte: dunkle Pappe, violetter Rand, n helle Augen in bis zu drei Spalten.
    public static Texture2D Card(int n) => cache.TryGetValue("k" + n, out var t) ? t : cache["k" + n] = PaintRect(96, 136, (u, w) =>
    {
        float edge = Mathf.Max(Mathf.Abs(u), Mathf.Abs(w));
        if (edge > .98f) return new(0, 0, 0, 0);
        Color ink = new(.07f, .04f, .1f, 1), frame = new(.5f, .25f, .8f, 1), sparkle = new(1, .85f, 1, 1);
        // Frame band rises from edge 0.86 and falls to zero by 0.95, and beyond 0.98 the card is
        // fully transparent.
        var mask = Mathf.Clamp01((edge - .86f) * 25) * Mathf.Clamp01((.95f - edge) * 25);
        var on = 0f;
        // Up to 5 pips use one column, up to 10 use two, and more use three.
        int cols = n <= 5 ? 1 : n <= 10 ? 2 : 3, left = n;
        for (int c = 0; c < cols; c++)
        {
            // Splits the remaining pips evenly from the left, so 7 becomes columns of 4 and 3.
            int colN = Mathf.CeilToInt((float)left / (cols - c)); left -= colN;
            float cx = cols == 1 ? 0 : Mathf.Lerp(-.45f, .45f, (float)c / (cols - 1));
            for (int i = 0; i < colN; i++)
            {
                float cy = colN == 1 ? 0 : Mathf.Lerp(.62f, -.62f, (float)i / (colN - 1));
                // Scaling the vertical offset by 1.42 offsets the 96×136 aspect so pips stay
                // round.
                on = Mathf.Max(on, Mathf.Clamp01((.13f - new Vector2(u - cx, (w - cy) * 1.42f).magnitude) * 30));
            }
        }
        return Color.Lerp(Color.Lerp(ink, frame, mask), sparkle, on);
    });

    // Pfeil nach oben oder unten im Ring, weiß auf transparent.
    public static Texture2D Arrow(bool up) => cache.TryGetValue(up ? "hoch" : "runter", out var t) ? t : cache[up ? "hoch" : "runter"] = PaintRect(64, 64, (u, w) =>
    {
        // Flipping w turns the up arrow into the down arrow.
        float a = up ? w : -w;
        // Head is a triangle from a = -0.05 to 0.75 whose half-width shrinks toward the tip, and
        // the tail is a 0.4-wide shaft below it.
        var bar = a > -.05f && a < .75f && Mathf.Abs(u) < (.75f - a) * .9f;
        var tail = a <= -.05f && a > -.75f && Mathf.Abs(u) < .2f;
        var ring = Mathf.Clamp01((.06f - Mathf.Abs(new Vector2(u, w).magnitude - .92f)) * 30);
        return new(1, 1, 1, (bar || tail) ? 1 : ring);
    });

    public static Texture2D Eye() => cache.TryGetValue("auge", out var t) ? t : cache["auge"] = PaintRect(96, 48, (u, w) =>
    {
        // Almond outline: the half-height is 0.95 at the middle and narrows to 0 at u = ±1.
        float a = .95f * Mathf.Pow(Mathf.Max(0, 1 - u * u), .8f);
        if (Mathf.Abs(w) > a) return new(0, 0, 0, 0);
        // Doubling u makes the iris round in the 2:1 texture, and it darkens from the rim color to
        // 40 % toward the center.
        float r = new Vector2(u * 2, w).magnitude;
        Color sclera = new(.75f, .68f, .6f, 1), rim = new(.8f, .12f, .08f, 1);
        Color ring = r < .85f ? Color.Lerp(rim, rim * .4f, r / .85f) : sclera;
        // Vertical black slit pupil that narrows toward the top and bottom.
        if (Mathf.Abs(u * 2) < .14f * (1 - Mathf.Abs(w)) && r < .85f) ring = Color.black;
        ring.a = Mathf.Clamp01((a - Mathf.Abs(w)) * 12);
        return ring;
    });

    // Dunkler Kern, weicher Violettring.
    public static Texture2D DarkSpark() => cache.TryGetValue("dunkel", out var t) ? t : cache["dunkel"] = PaintRect(64, 64, (u, w) =>
    {
        float r = new Vector2(u, w).magnitude;
        // Gaussian ring peaks at radius 0.55 with width 0.12, and alpha is 1 up to about 0.58 and
        // reaches 0 at 0.75.
        float ring = Mathf.Exp(-Mathf.Pow((r - .55f) / .12f, 2));
        Color c = Color.Lerp(new(0, 0, 0, 1), new(.5f, .15f, .8f, 1), ring);
        c.a = Mathf.Clamp01((.75f - r) * 6);
        return c;
    });

    #endregion

    #region Raum

    // Nächster Treffer an einem Collider unter room.root; Trigger zählen nicht.
    public static bool RoomRay(DreamRoom room, Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        float best = float.MaxValue;
        // RaycastAll returns hits in no particular order, so the loop keeps the shortest one
        // itself.
        foreach (var h in Physics.RaycastAll(from, dir, dist, -1, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || room.root == null || !h.collider.transform.IsChildOf(room.root) || h.distance >= best) continue;
            best = h.distance; hit = h; found = true;
        }
        return found;
    }

    // Freieste der acht Richtungen in Hüfthöhe; free ist ihr Abstand, minFree der kleinste (höchstens 4 m).
    public static Vector3 FreeDir(ShadowView v, out float free, out float minFree)
    {
        // Rays start 0.5 m above the floor and stop at 4 m, so an open direction reports 4.
        var from = new Vector3(v.DreamCenter.x, v.DreamFloorY + .5f, v.DreamCenter.z);
        Vector3 best = Vector3.forward;
        free = -1; minFree = 4;
        for (int i = 0; i < 8; i++)
        {
            var d = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
            float dist = RoomRay(v.Room, from, d, 4, out var h) ? h.distance : 4;
            minFree = Mathf.Min(minFree, dist);
            // The strict comparison keeps the first direction on ties, so it starts forward and
            // goes round in 45° steps.
            if (dist > free) { free = dist; best = d; }
        }
        return best;
    }

    /// <summary>
    /// Searches from 1 m above p to 2 m below it and falls back to DreamFloorY.
    /// </summary>
    public static float FloorAt(ShadowView v, Vector3 p) =>
        RoomRay(v.Room, p + Vector3.up, Vector3.down, 3, out var h) ? h.point.y : v.DreamFloorY;

    // Tiefster ebener Boden am Zentrum und rundum am Rand; einmal bestimmt, dann in v.GroundY gemerkt.
    public static float Ground(ShadowView v)
    {
        // NaN marks a height not yet measured, so setting GroundY to NaN forces a new measurement.
        if (!float.IsNaN(v.GroundY)) return v.GroundY;
        float low = float.MaxValue;
        for (int i = 0; i < 9; i++)
        {
            Vector3 off = i == 0 ? Vector3.zero : Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * (v.HorizRadius + .45f);
            var from = new Vector3(v.DreamCenter.x, v.DreamFloorY + .15f, v.DreamCenter.z) + off;
            // Samples the center and eight points just outside HorizRadius, looking 1.8 m down,
            // and counts only hits with normal.y > 0.7 as level.
            if (RoomRay(v.Room, from, Vector3.down, 1.8f, out var h) && h.normal.y > .7f) low = Mathf.Min(low, h.point.y);
        }
        return v.GroundY = low < float.MaxValue ? low : v.DreamFloorY;
    }

    // Liegt der Traumpunkt im Raum? Mit Volumen: höchstens 5 cm davon entfernt, sonst im geschrumpften Ersatzquader.
    public static bool Inside(DreamRoom room, Vector3 dreamPos)
    {
        // Converts dream coordinates to real room coordinates before testing volumes.
        var real = dreamPos - room.offset;
        if (room.volumes.Count > 0)
            return room.volumes.Any(c => c != null && (c.ClosestPoint(real) - real).sqrMagnitude < .05f * .05f);
        // Shrinking the size by 0.3 pulls each face in by 0.15 m.
        var b = room.fallback; b.Expand(-.3f);
        return b.Contains(real);
    }

    public static float CeilingAt(ShadowView v, Vector3 p)
    {
        var from = new Vector3(p.x, Mathf.Max(p.y, Ground(v) + .3f), p.z);
        // Starts at least 0.3 m above ground, and with no hit reports 4 m above that start.
        return RoomRay(v.Room, from, Vector3.up, 4, out var h) ? h.point.y : from.y + 4;
    }

    // Ebener Boden unter p, nahe der Grundhöhe und im Raum.
    public static bool FloorNear(ShadowView v, Vector3 p, out Vector3 floor)
    {
        floor = default;
        float g = Ground(v);
        // The ray runs from 1.9 m above ground to 0.7 m below it.
        if (!RoomRay(v.Room, new Vector3(p.x, g + 1.9f, p.z), Vector3.down, 2.6f, out var h)) return false;
        // Rejects slopes with normal.y < 0.75, floors more than 0.35 m from ground, and spots
        // whose point 0.4 m up lies outside the room.
        if (h.normal.y < .75f || Mathf.Abs(h.point.y - g) > .35f || !Inside(v.Room, h.point + Vector3.up * .4f)) return false;
        floor = h.point;
        return true;
    }

    // Boden, auf dem eine Spielerin stehen kann und von dem aus das Zentrum nicht verdeckt ist.
    public static bool Walkable(ShadowView v, Vector3 p, out Vector3 floor)
    {
        if (!FloorNear(v, p, out floor)) return false;
        // A 0.28 m capsule from 0.35 to 1.65 m above the floor must touch no room collider.
        foreach (var c in Physics.OverlapCapsule(floor + Vector3.up * .35f, floor + Vector3.up * 1.65f, .28f, -1, QueryTriggerInteraction.Ignore))
            if (c != null && v.Room.root != null && c.transform.IsChildOf(v.Room.root)) return false;
        var eye = floor + Vector3.up * 1.2f;
        var toCenter = new Vector3(v.DreamCenter.x, Ground(v) + 1.2f, v.DreamCenter.z) - eye;
        float dist = toCenter.magnitude;
        // Sight to the center at 1.2 m height fails only if blocked more than HorizRadius + 0.2 m
        // short of it, so objects near the center don't count, and the 0.05 m guard avoids
        // dividing by zero.
        return !(dist > .05f && RoomRay(v.Room, eye, toCenter / dist, dist, out var h) && h.distance < dist - v.HorizRadius - .2f);
    }

    // Begehbarer Platz in minR..maxR um das Zentrum; nah und nahe an prefer zuerst, extra darf ablehnen.
    public static bool Spot(ShadowView v, Vector3 prefer, float minR, float maxR, Func<Vector3, Vector3, bool> extra,
                            out Vector3 floor, out Vector3 dir)
    {
        floor = default; dir = prefer;
        var cands = new List<(float score, Vector3 d, float r)>();
        // Radii step by 0.2 m, and the extra 0.001 keeps maxR despite float drift.
        for (float r = minR; r <= maxR + .001f; r += .2f)
            for (int i = 0; i < 16; i++)
            {
                var d = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                // Score is the distance past minR plus 0.6 per 90° off prefer, so r = minR + 0.4
                // at 45° scores 0.7, tying with r = minR + 0.7 straight ahead.
                cands.Add((r - minR + Vector3.Angle(prefer, d) / 90f * .6f, d, r));
            }
        // Height is zero because FloorNear casts from its own height.
        var center = new Vector3(v.DreamCenter.x, 0, v.DreamCenter.z);
        foreach (var c in cands.OrderBy(x => x.score))
            if (Walkable(v, center + c.d * c.r, out var f) && (extra == null || extra(f, c.d)))
            { floor = f; dir = c.d; return true; }
        return false;
    }

    #endregion

    // Kleiner Tisch neben dem Zentrum; liefert die Höhe seiner Platte, auf der das Rätselstück sitzt.
    // dir zeigt vom Zentrum zum Tisch, right quer dazu.
    public static Vector3 Slab(ShadowView v, Transform parent, out Vector3 dir, out Vector3 right)
    {
        Vector3 prefer = FreeDir(v, out float free, out _);
        const float W = .9f, D = .45f;
        // Beyond the walkable check, a spot needs floor 0.42 m to each side for the 0.9 m top and
        // a walkable spot 0.8 m further out.
        if (!Spot(v, prefer, v.HorizRadius + D, v.HorizRadius + 2.4f,
                  (f, d) => { var o = Vector3.Cross(Vector3.up, d) * .42f;
                              return FloorNear(v, f + o, out _) && FloorNear(v, f - o, out _) && Walkable(v, f + d * .8f, out _); },
                  out var floor, out var boxDir)) { Plugin.Log.LogWarning($"[SelteRel][SCHATTEN] #{v.Data.id} kein freier " +
            "Boden für den Tisch, Rückfall"); boxDir = prefer; floor = new Vector3(v.DreamCenter.x, Ground(v), v.DreamCenter.z) +
            boxDir * (v.HorizRadius + Mathf.Clamp(free - v.HorizRadius - .9f, .45f, .9f)); floor.y = FloorAt(v, floor); }
        dir = boxDir;
        var mtl = ShadowStyle.Furnish(v.Room); right = Vector3.Cross(Vector3.up, -dir);
        var rot = Quaternion.LookRotation(-dir);
        // A 0.07 m top centered at 0.785 m puts its surface at 0.82 m, the height returned below.
        Primitive(parent, PrimitiveType.Cube, mtl, floor + Vector3.up * .785f, new(W, .07f, D)).transform.rotation = rot;
        Primitive(parent, PrimitiveType.Cube, ShadowStyle.Lit(new(.07f, .065f, .06f)), floor + Vector3.up * .745f,
                  new(W - .04f, .015f, D - .04f)).transform.rotation = rot;
        Primitive(parent, PrimitiveType.Cube, mtl, floor + Vector3.up * .37f, new(.12f, .74f, .12f)).transform.rotation = rot;
        Primitive(parent, PrimitiveType.Cube, ShadowStyle.Lit(new(.07f, .065f, .06f)), floor + Vector3.up * .02f,
                  new(.36f, .04f, .36f)).transform.rotation = rot;
        return floor + Vector3.up * .82f;
    }

    #region Objekte

    public static GameObject Make(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
    {
        var g = new GameObject("Teil");
        g.transform.SetParent(parent, false);
        g.transform.SetPositionAndRotation(pos, rot);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        // Mesh pieces cast no shadows, unlike Primitive.
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return g;
    }

    public static GameObject Primitive(Transform parent, PrimitiveType type, Material mat, Vector3 pos, Vector3 scale)
    {
        var g = GameObject.CreatePrimitive(type);
        // Removed immediately, so the pieces add no physics body even to queries later in the same
        // frame.
        UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.position = pos;
        g.transform.localScale = scale;
        var r = g.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return g;
    }

    // Punktlicht ohne Schatten als Kind von parent.
    public static Light Lamp(Transform parent, Vector3 pos, Color color, float range, float intensity)
    {
        var go = new GameObject("Licht");
        go.transform.SetParent(parent, false);
        go.transform.position = pos; var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.color = color; l.range = range; l.intensity = intensity;
        l.shadows = LightShadows.None; return l;
    }

    // Dreht das Quad zur Kamera.
    public static void Billboard(Transform t)
    {
        var c = Camera.main;
        // Points the forward axis away from the camera along the view line, and without a main
        // camera nothing changes.
        if (c != null) t.rotation = Quaternion.LookRotation(t.position - c.transform.position);
    }
    #endregion
}
