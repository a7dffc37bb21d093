/*
 * Builds and runs a self-contained oracle scene. Build lays out the starry dome, moon, water,
 * invisible boundary, stage architecture with its upside-down copy, curtains and subtitle under a
 * given parent, then composes the spoken lines and rolls an optional gift. Each frame Tick
 * advances one clock, t, which drives the curtain opening, line-by-line speech with typed
 * subtitles, the card offer and a final snap. One Pose is passed to both the figure and its
 * reflection. LateTick keeps the subtitle in front of the camera, Done turns true 1.3 seconds
 * after the snap begins, and Dispose removes the subtitle.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelteRel;

/// Die Orakel-Luftschicht. Eine Sternenkuppel über einer Wasserfläche, mittig eine Bühne hinter zwei Vorhängen, darauf
/// die Gestalt; im Wasser dieselbe Szene kopfüber. Ringsum stehen zwölf Stelen aus Obsidian mit Goldintarsien.
internal class OracleScene
{
    /// <summary>
    /// Walkable radius. The floor collider spans three times this value, the invisible rim stands
    /// just outside it at 38.5, the edge mist uses it, and ambient ripples land within 0.8 of it.
    /// </summary>
    const float Walk = 38f;       // Gehweite
    /// <summary>
    /// Dome radius. The sphere is scaled to twice it, star shells sit at 0.55, 0.75 and 0.93 of it,
    /// the moon sits at 0.8, shooting stars start at 0.7, and the probe box spans 2.2 of it.
    /// </summary>
    const float Dome = 160f;
    /// <summary>
    /// Distance from origin along fwd to the stage centre, where the figure and curtains are
    /// placed.
    /// </summary>
    const float OracleDistance = 19f;

    Transform root;
    Vector3 origin;
    Vector3 fwd;
    Vector3 right;
    OracleFigure figure;
    OracleFigure mirror;
    Transform curtainL, curtainR;
    Material curtainMat;
    TextMeshPro subtitle;
    ReflectionProbe probe;
    /// <summary>
    /// Each star layer's transform paired with its spin in degrees per second around world up,
    /// applied in Tick. A negative value turns the other way.
    /// </summary>
    readonly List<(Transform t, float spin)> starLayers = new();
    /// <summary>
    /// Seconds since the scene started. Every timing below compares against this clock rather than
    /// Time.time.
    /// </summary>
    float t;
    float nextShoot;
    float nextRipple;
    float stepTimer;
    Vector3 lastFeet;
    List<string> lines;
    /// <summary>
    /// Index of the current spoken line. It is -1 before the first line and reaches lines.Count
    /// once every line is spoken.
    /// </summary>
    int line = -1;
    float lineStart;
    float lineLength;
    /// <summary>
    /// Value of t when the snap began. A negative value means the snap has not begun; once it is
    /// set, no further lines advance.
    /// </summary>
    float snapAt = -1f;
    bool snapped;
    OracleOffer offer;
    /// <summary>
    /// 0 while the offer is not yet waiting, 1 while speech is paused for the player's choice, 2
    /// after a card was chosen.
    /// </summary>
    int offerState;
    float offerStart;
    /// <summary>
    /// The last composed line, held back in Build and appended again after the gift response.
    /// </summary>
    string farewell;
    OfferCard freeCard;
    OfferCard paidCard;
    public Vector3 Spawn { get; private set; }
    public bool Done { get; private set; }

    /// <summary>
    /// The curtains part between t 1.2 and 3.8. Speech starts at 4.6, 0.8 seconds after they are
    /// fully open.
    /// </summary>
    const float OpenStart = 1.2f;
    const float OpenEnd = 3.8f;
    const float TalkStart = 4.6f;

    public static OracleScene Build(Transform parent, Vector3 origin, Vector3 look)
    {
        // right = Cross(up, look) lies in the horizontal plane; for look (0,0,1) it is (1,0,0).
        // lastFeet starts at origin, so the first Ripples call measures from there.
        var o = new OracleScene { origin = origin, lastFeet = origin, fwd = look, right = Vector3.Cross(Vector3.up, look) };
        o.root = parent;
        o.BuildWorld();
        o.lines = OracleHints.Compose();
        o.offer = OracleGifts.Roll();
        // With an offer but no lines, the offer still runs once speech would begin, only without
        // an announcing line or a held-back farewell.
        if (o.offer != null && o.lines.Count > 0)
        {
            // Der Abschied spricht erst, wenn die Karte gewählt ist.
            o.farewell = o.lines[^1];
            // The final line is swapped out for an offer announcement. That announcement becomes
            // the last line, during which TickOffer shows the cards.
            o.lines.RemoveAt(o.lines.Count - 1);
            o.lines.Add(o.offer.paid != null
                ? L.T("Ich halte dir zwei Karten hin. Links ein Geschenk. Rechts ein größeres, doch es hat seinen Preis.",
                    "I hold out two cards. On the left, a gift. On the right, a greater one, but it has its price.")
                : L.T("Nimm, was ich dir reiche.", "Take what I offer you."));
        }
        // Spawn sits 0.1 above the water. The floor collider's top lies exactly at origin height.
        o.Spawn = origin + Vector3.up * 0.1f;
        return o;
    }

    void BuildWorld()
    {
        // Himmelskuppel mit Galaxie und drei Sterntiefen
        var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The primitive's collider is removed so nothing collides with the dome. The moon,
        // curtains, glyph quads and cards are handled the same way.
        UnityEngine.Object.Destroy(dome.GetComponent<Collider>());
        dome.name = "Galaxie";
        dome.transform.SetParent(root, false);
        dome.transform.position = origin;
        // The unit sphere primitive has radius 0.5, so a scale of 2 × Dome gives a dome of radius
        // Dome (160).
        dome.transform.localScale = Vector3.one * Dome * 2f;
        var domeMat = ShadowArt.SpriteMat(OracleArt.Nebula(), Color.white);
        // Die Galaxie muss hinter allem liegen, auch hinter den Wolken; der Tiefentest entscheidet sonst falsch.
        domeMat.renderQueue = 1000;
        var domeR = dome.GetComponent<MeshRenderer>();
        domeR.sharedMaterial = domeMat;
        domeR.shadowCastingMode = ShadowCastingMode.Off;
        domeR.receiveShadows = false;
        // Three shells with growing radius and count spin at 0.35, -0.2 and 0.1 degrees per
        // second, so the layers drift against each other.
        starLayers.Add((OracleArt.Stars(root, origin, Dome * 0.55f, 500, 0.25f, 0.7f), 0.35f));
        starLayers.Add((OracleArt.Stars(root, origin, Dome * 0.75f, 700, 0.35f, 1f), -0.2f));
        starLayers.Add((OracleArt.Stars(root, origin, Dome * 0.93f, 900, 0.45f, 1.4f), 0.1f));

        // Mond (hoch am Himmel, leicht verdreht)
        var moon = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.Destroy(moon.GetComponent<Collider>());
        moon.name = "Mond";
        moon.transform.SetParent(root, false);
        // The moon is turned 24° sideways from forward, placed 0.8 × 160 = 128 out and lifted 52
        // up.
        var moonPos = origin + Quaternion.Euler(0f, 24f, 0f) * fwd * Dome * 0.8f + Vector3.up * 52f;
        moon.transform.position = moonPos;
        // Its forward points away from the origin, so the quad's face is seen from the centre. It
        // is then rolled -18° around its own axis.
        moon.transform.rotation = Quaternion.LookRotation(moonPos - origin, Vector3.up) * Quaternion.Euler(0f, 0f, -18f);
        moon.transform.localScale = Vector3.one * 95f;
        var moonMat = ShadowArt.SpriteMat(OracleArt.Moon(), Color.white);
        // Queue 1001 draws the moon right after the dome at 1000.
        moonMat.renderQueue = 1001;
        var moonR = moon.GetComponent<MeshRenderer>();
        moonR.sharedMaterial = moonMat;
        moonR.shadowCastingMode = ShadowCastingMode.Off;

        // Die Wasserfläche, darunter der Boden als Kollider und ringsum ein unsichtbarer Rand aus 28 Segmenten,
        // damit niemand hinausläuft
        var water = new GameObject("Wasser");
        water.transform.SetParent(root, false);
        water.transform.position = origin;
        // The water disc's radius of 78 reaches well past the rim at 38.5, so water is visible
        // beyond the walkable area.
        water.AddComponent<MeshFilter>().sharedMesh = OracleArt.Disc(78f, 96);
        var waterR = water.AddComponent<MeshRenderer>();
        waterR.sharedMaterial = OracleArt.Water();
        waterR.shadowCastingMode = ShadowCastingMode.Off;
        var floor = new GameObject("Boden");
        floor.transform.SetParent(root, false);
        floor.transform.position = origin + Vector3.down * 0.5f;
        // The box is 1 thick and centred 0.5 below origin, so its top is flush with the water. It
        // measures 3 × 38 = 114 on each side.
        floor.AddComponent<BoxCollider>().size = new Vector3(Walk * 3f, 1f, Walk * 3f);
        for (int i = 0; i < 28; i++)
        {
            // Segments are spaced 2π/28 apart at radius 38.5. Each box is centred 5 up with height
            // 12, so it spans from 1 below the water to 11 above it.
            float a = i * Mathf.PI * 2f / 28f;
            var seg = new GameObject("Rand" + i);
            seg.transform.SetParent(root, false);
            seg.transform.position = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 38.5f + Vector3.up * 5f;
            // A yaw of -a turns each box's local z to (-sin a, 0, cos a), which is tangent to the
            // circle at that angle, so the long side follows the rim.
            seg.transform.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
            seg.AddComponent<BoxCollider>().size = new Vector3(1f, 12f, 9.127181f);
        }
        OracleArt.EdgeMist(root, origin, Walk);

        // Spiegelungssonde: rendert die Szene einmal und sammelt die Reflexionen, welche die Oberflächen tragen
        var probeGo = new GameObject("Spiegelung");
        probeGo.transform.SetParent(root, false);
        probeGo.transform.position = origin + Vector3.up * 2f;
        probe = probeGo.AddComponent<ReflectionProbe>();
        probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
        // The probe is realtime but only refreshes via script. Tick renders it exactly once, and
        // no time slicing means the whole cube renders in that call.
        probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
        probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.NoTimeSlicing;
        // A box of 2.2 × Dome encloses the entire dome, so every surface inside uses this probe.
        probe.size = Vector3.one * Dome * 2.2f;
        probe.resolution = 256;
        probe.importance = 100;
        probe.farClipPlane = Dome * 2.2f;
        probe.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.SolidColor;
        probe.backgroundColor = new Color(0.02f, 0.01f, 0.05f);

        // Die Gestalt im Lichtkegel
        var figPos = origin + fwd * OracleDistance;
        // The figure faces back toward the origin. The curtains use the same rotation.
        var face = Quaternion.LookRotation(-fwd);
        figure = OracleFigure.Build(root, figPos, face, false);

        // Spiegelbild unter der Wasserfläche
        var mirrorRoot = new GameObject("Spiegelbild").transform;
        mirrorRoot.SetParent(root, false);
        mirrorRoot.position = origin;
        // A y scale of -1 at origin mirrors every child across the water plane. That is why
        // children get offsets relative to origin: figPos - origin here, and plain local offsets
        // in Architecture.
        mirrorRoot.localScale = new Vector3(1f, -1f, 1f);
        mirror = OracleFigure.Build(mirrorRoot, figPos - origin, face, true);

        // Bauwerk: einmal echt, einmal im Spiegelbild
        var archRoot = new GameObject("Bauwerk").transform;
        archRoot.SetParent(root, false);
        archRoot.position = origin;
        // Architecture runs twice, once for the real copy and once under the mirrored root. Both
        // copies share the same static materials.
        Architecture(archRoot, false);
        var archMirror = new GameObject("Bauwerk_Spiegel").transform;
        archMirror.SetParent(mirrorRoot, false);
        Architecture(archMirror, true);

        // Vorhänge: zwei Stoffbahnen vor der Gestalt, links und rechts
        curtainMat = ShadowArt.SpriteMat(OracleArt.Curtain(), Color.white);
        // The curtains start 6.5 to either side of the figure and 8 up. Tick recomputes these
        // positions every frame while the curtains exist.
        curtainL = Curtain(figPos + right * -6.5f + Vector3.up * 8f, face);
        curtainR = Curtain(figPos + right * 6.5f + Vector3.up * 8f, face);

        // Untertitel
        subtitle = ShadowStyle.Label(root, "", origin, Quaternion.identity, new Vector2(1.5f, 0.22f), new Color(1f, 0.9f, 0.65f));
        subtitle.fontSizeMin = 0.2f;
        subtitle.fontSizeMax = 0.55f;
        subtitle.outlineWidth = 0.25f;
        subtitle.outlineColor = new Color32(10, 0, 25, 255);
        subtitle.enableWordWrapping = true;

        // Two lamps sit above the figure, one 5 toward the origin and one 4.5 behind it, and a
        // third hangs 6 above the scene centre.
        PuzzleKit.Lamp(root, figPos + Vector3.up * 9f - fwd * 5f, new Color(0.7f, 0.74f, 1f), 36f, 1.7f);
        PuzzleKit.Lamp(root, figPos + Vector3.up * 8f + fwd * 4.5f, new Color(1f, 0.8f, 0.55f), 16f, 2.6f);
        PuzzleKit.Lamp(root, origin + Vector3.up * 6f, new Color(0.45f, 0.5f, 0.9f), 25f, 0.6f);
        // The first shooting star appears at t 1.5.
        nextShoot = 1.5f;
    }

    /// <summary>
    /// Created lazily on the first Architecture call and then reused by later scenes and by both
    /// copies. Each is rebuilt only when it tests null.
    /// </summary>
    static Material obsidian, goldInlay, glyph;

    /// Der Kranz: 12 Stelen mit goldener Sichel, dazu Bühnenkante, Stufe und Goldringe auf der Bühne sowie drei
    /// flache Ringe im Boden.
    void Architecture(Transform parent, bool mirrored)
    {
        if (obsidian == null)
        {
            obsidian = ShadowStyle.Lit(new Color(0.022f, 0.022f, 0.035f), 0.93f, 0.35f);
        }
        if (goldInlay == null)
        {
            goldInlay = ShadowStyle.Lit(new Color(0.95f, 0.74f, 0.38f), 0.75f, 0.9f, new Color(0.7f, 0.48f, 0.18f));
        }
        if (glyph == null)
        {
            glyph = ShadowArt.SpriteMat(OracleArt.Crescent(), new Color(1f, 0.8f, 0.45f, 0.9f));
            glyph.renderQueue = 3050;
        }

        // A local offset, not a world position: both architecture roots sit at origin, so the same
        // offset serves the real copy and the mirrored copy.
        var stage = fwd * OracleDistance;
        // Bühnenkante, in einem Stück gedreht
        Piece(parent, OracleArt.Lathe(new Vector2[] { new(0f, 0.06f), new(7f, 0.06f), new(7.12f, 0f), new(7.12f, -0.8f) }, 72),
            obsidian, stage, Quaternion.identity, Vector3.one);
        // Stufe auf der Bühne
        Piece(parent, OracleArt.Lathe(new Vector2[] { new(0f, 0.18f), new(5.2f, 0.18f), new(5.32f, 0.1f), new(5.32f, -0.4f) }, 64),
            obsidian, stage, Quaternion.identity, Vector3.one);
        Piece(parent, MeshKit.Ring(6.45f, 6.6f, 0.02f, 72), goldInlay, stage + Vector3.up * 0.06f, Quaternion.identity, Vector3.one);
        Piece(parent, MeshKit.Ring(4.75f, 4.85f, 0.02f, 64), goldInlay, stage + Vector3.up * 0.18f, Quaternion.identity, Vector3.one);
        Piece(parent, MeshKit.Ring(3.1f, 3.16f, 0.02f, 64), goldInlay, stage + Vector3.up * 0.18f, Quaternion.identity, Vector3.one);
        for (int i = 0; i < 12; i++)
        {
            // Die Streben der Bühne, alle 30°
            float ang = i * 30f;
            var dir = Quaternion.Euler(0f, ang, 0f) * fwd;
            Piece(parent, MeshKit.BevelBox(new Vector3(0.06f, 0.02f, 1.6f), 0.005f), goldInlay,
                stage + dir * 3.95f + Vector3.up * 0.19f, Quaternion.LookRotation(dir), Vector3.one);
        }

        // Die Stelen im Kreis, alle 30°, um 15° versetzt
        for (int i = 0; i < 12; i++)
        {
            // The 15° offset places each stele between two strut directions, on a radius of 31,
            // inside the rim at 38.5.
            float ang = 15f + i * 30f;
            var dir = Quaternion.Euler(0f, ang, 0f) * fwd;
            // Höhe zwischen 10 und 15 m, leicht gekippt, mit goldener Sichel
            float h = 10f + 5f * Mathf.PerlinNoise(i * 0.77f, 3.1f);
            float tilt = (Mathf.PerlinNoise(i * 1.3f, 8.2f) - 0.5f) * 5f;
            // The centre sits at h/2 - 0.8, so each stele's foot sinks 0.8 below the water. For h
            // = 12 the centre is 5.2 up.
            var pos = dir * 31f + Vector3.up * (h * 0.5f - 0.8f);
            // Each stele's local z faces the centre. The inlay and glyph at local z 0.72 sit just
            // past the half-depth of 0.7, on the inward face.
            var rot = Quaternion.LookRotation(-dir) * Quaternion.Euler(0f, 0f, tilt);
            var stele = Piece(parent, MeshKit.BevelBox(new Vector3(2.6f, h, 1.4f), 0.14f), obsidian, pos, rot, Vector3.one);
            // The inlay strip is 0.62 of the height, lowered by 0.08 h. The glyph sits 0.36 h
            // above the stele centre, above the strip.
            Piece(stele, MeshKit.BevelBox(new Vector3(0.07f, h * 0.62f, 0.05f), 0.01f), goldInlay,
                new Vector3(0f, -h * 0.08f, 0.72f), Quaternion.identity, Vector3.one);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(stele, false);
            quad.transform.localPosition = new Vector3(0f, h * 0.36f, 0.72f);
            // The 180° turn makes the glyph quad's face readable from the scene centre.
            quad.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            quad.transform.localScale = Vector3.one * 1.1f;
            quad.GetComponent<MeshRenderer>().sharedMaterial = glyph;
            // Only the real steles block movement. The mirrored copy lies under the water and
            // stays without colliders.
            if (!mirrored) stele.gameObject.AddComponent<BoxCollider>().size = new Vector3(2.6f, h, 1.4f);
        }

        // Die drei flachen Ringe auf dem Weg zur Bühne
        for (int i = 0; i < 3; i++)
        {
            // The three ring pairs lie 4.5, 8.7 and 12.9 along fwd, with outer radii 1.5, 1.35 and
            // 1.2. Each inner ring is at 0.62 of its outer radius.
            var p = fwd * (4.5f + i * 4.2f) + Vector3.up * 0.02f;
            float r = 1.5f - i * 0.15f;
            Piece(parent, MeshKit.Ring(r, r + 0.05f, 0.01f, 48), goldInlay, p, Quaternion.identity, Vector3.one);
            Piece(parent, MeshKit.Ring(r * 0.62f, r * 0.62f + 0.03f, 0.01f, 40), goldInlay, p, Quaternion.identity, Vector3.one);
        }
    }

    /// <summary>
    /// Places a mesh with local position, rotation and scale under parent, casting no shadows. It
    /// returns the transform so further pieces can be nested, as with the stele inlay.
    /// </summary>
    static Transform Piece(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var go = new GameObject("Stein");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        return go.transform;
    }

    /// <summary>
    /// Both curtains share curtainMat, so the single alpha fade in Tick affects both at once.
    /// </summary>
    Transform Curtain(Vector3 pos, Quaternion rot)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(root, false);
        go.transform.SetPositionAndRotation(pos, rot * Quaternion.Euler(0f, 180f, 0f));
        go.transform.localScale = new Vector3(13f, 18f, 1f);
        go.GetComponent<MeshRenderer>().sharedMaterial = curtainMat;
        return go.transform;
    }

    public void Tick(PlayerAvatar me)
    {
        t += Time.deltaTime;
        // The probe renders once after 0.3 seconds, giving the scene time to be built. Clearing
        // the field then stops any further renders, while the probe object stays.
        if (t > 0.3f && probe != null)
        {
            probe.RenderProbe();   // einmalig nach dem Aufbau
            probe = null;
        }
        foreach (var (spinT, spin) in starLayers)
        {
            if (spinT != null) spinT.Rotate(Vector3.up, spin * Time.deltaTime, Space.World);
        }
        Shooting();
        Ripples(me);

        // Vorhänge schwingen auf
        float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(OpenStart, OpenEnd, t));
        if (curtainL != null)
        {
            var center = origin + fwd * OracleDistance + Vector3.up * 8f;
            curtainL.position = center - right * (6.5f + open * 14f);
            curtainR.position = center + right * (6.5f + open * 14f);
            curtainMat.color = new Color(1f, 1f, 1f, 1f - open);
            // The curtains are destroyed once fully open, and the null check then skips this block
            // for good. The material stays.
            if (open >= 1f)
            {
                UnityEngine.Object.Destroy(curtainL.gameObject);
                UnityEngine.Object.Destroy(curtainR.gameObject);
                curtainL = curtainR = null;
            }
        }

        var pose = new OracleFigure.Pose { time = t, open = open };
        // Grab holds until the curtains finish opening, then Snap once it has begun. The talking
        // branch and TickOffer may override this later in the frame.
        if (t < OpenEnd) pose.gesture = OracleFigure.Gesture.Grab; else if (snapAt >= 0f) pose.gesture = OracleFigure.Gesture.Snap;

        // Speech advances only after TalkStart, before the snap, and never while the offer waits
        // for a choice.
        if (t >= TalkStart && snapAt < 0f && offerState != 1)
        {
            // A new line starts on the first pass or when the current line's time is used up.
            // TickOffer forces this by setting lineLength to 0.
            if (line < 0 || t - lineStart >= lineLength)
            {
                line++;
                if (line >= lines.Count)
                {
                    // Running out of lines first opens the offer if one exists. A second run-out,
                    // after offerState is 2, or any run-out without an offer, starts the snap.
                    if (offer != null && offerState == 0)
                    {
                        offerState = 1;     // erst schweigen, Zeit nehmen, die Karten wirken lassen
                        offerStart = t;
                    }
                    else
                    {
                        snapAt = t;
                        subtitle.text = "";
                    }
                }
                else
                {
                    lineStart = t;
                    var msg = lines[line];
                    // Example: a 40-character line lasts max(3.2, 2.6 + 1.6) = 4.2 seconds. Short
                    // lines never last less than 3.2.
                    lineLength = Mathf.Max(3.2f, msg.Length * 0.065f + 1.6f);
                    // Voice length for that line: min(4.2 - 0.8, 40/26 + 0.4) ≈ 1.94 seconds,
                    // always ending at least 0.8 before the line does.
                    float vd = Mathf.Min(lineLength - 0.8f, msg.Length / 26f + 0.4f);
                    Synth.Play(Synth.OracleVoice(line * 31 + msg.Length, vd), Camera.main != null ? Camera.main.transform.position : origin, Plugin.OracleVolume.Value, false, 1f, 16f);
                    Plugin.Log.LogInfo("[SelteRel][ORAKEL] sagt: " + msg);
                }
            }
            if (line >= 0 && line < lines.Count)
            {
                // Untertitel buchstabenweise, Mund dabei
                var msg = lines[line];
                // Text is revealed at 26 characters per second; a 40-character line is fully shown
                // after about 1.54 seconds.
                int n = Mathf.Clamp(Mathf.FloorToInt((t - lineStart) * 26f), 0, msg.Length);
                subtitle.text = msg.Substring(0, n);
                // The mouth moves only while characters are still appearing.
                pose.talk = n < msg.Length ? 1f : 0f;
                // The last line uses Chin; the others alternate Outward on even indices and Chin
                // on odd ones.
                pose.gesture = (line == lines.Count - 1) ? OracleFigure.Gesture.Chin : (line % 2 == 0 ? OracleFigure.Gesture.Outward : OracleFigure.Gesture.Chin);
            }
        }

        // TickOffer runs after speech so it can override the gesture and rewrite lines and
        // subtitle in the same frame.
        if (offer != null) TickOffer(ref pose);

        if (snapAt >= 0f)
        {
            float s = t - snapAt;
            // The snap pose ramps over 0.7 seconds. Sparks, flash, sound and shake fire once at
            // 0.55 seconds, and Done is raised at 1.3.
            pose.snap = Mathf.Clamp01(s / 0.7f);
            if (!snapped && s >= 0.55f)
            {
                snapped = true;
                var ring = figure.RightHandPos;
                Vfx.Sparks(ring, new Color(1f, 0.9f, 0.6f), 60, 8f);
                Vfx.LightFlash(ring, new Color(1f, 0.85f, 0.6f), 30f, 8f, 0.5f);
                Synth.Play(Synth.Snap(), ring, 1f, false, 1f, 30f);
                VanillaLook.Shake(2f, 0.3f);
            }
            if (s >= 1.3f) Done = true;
        }

        // The reflection gets the identical pose, so it moves in lockstep under the water.
        figure.Tick(pose);
        mirror.Tick(pose);
    }

    // Die Gabe: zwei Karten schweben neben den Händen der Gestalt; bei freier Wahl zählt die Karte, die man ansieht.
    class OfferCard
    {
        /// <summary>
        /// Each card floats at one of the figure's hands until Take sends it into the camera or
        /// Fade shrinks it away, and Kill then removes it.
        /// </summary>
        Transform t;
        TextMeshPro label;
        Light light;
        Material mat;
        float side;
        float scale = 0.01f;
        /// <summary>
        /// -1 means inactive; setting 0 starts the matching animation. taken is checked first, so a
        /// taken card never fades.
        /// </summary>
        float taken = -1f, faded = -1f;
        Transform takeTo;

        public bool Paid { get; private set; }
        /// <summary>
        /// This is Vector3.zero once the card is killed.
        /// </summary>
        public Vector3 Center => t != null ? t.position : Vector3.zero;

        /// <summary>
        /// side is ±1 and picks the figure's hand. The label floats 1.75 above the card, and the
        /// light sits 0.8 on the camera side, because the card's forward points away from the
        /// camera.
        /// </summary>
        public static OfferCard Make(Transform root, OfferSide s, int art, bool paid, float side, OracleFigure fig)
        {
            var c = new OfferCard { side = side, Paid = paid };
            c.t = new GameObject(paid ? "Angebot_Preis" : "Angebot_Gratis").transform;
            c.t.SetParent(root, false);
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(c.t, false);
            go.transform.localScale = new Vector3(1.3f, 2.2f, 1f);
            c.mat = ShadowArt.SpriteMat(TarotArt.Front(art), new Color(1.15f, 1.1f, 1.2f));
            go.GetComponent<MeshRenderer>().sharedMaterial = c.mat;
            c.label = ShadowStyle.Label(c.t, paid ? s.Label + "\n" + s.PriceText : s.Label + "\n" + L.T("gratis", "free"),
                Vector3.zero, Quaternion.identity, new Vector2(3f, 1.1f), paid ? new Color(1f, 0.75f, 0.7f) : new Color(0.8f, 1f, 0.8f));
            c.label.enableWordWrapping = true;
            c.label.outlineWidth = 0.25f;
            c.label.outlineColor = new Color32(10, 0, 25, 255);
            c.label.transform.localPosition = new Vector3(0f, 1.75f, 0f);
            c.light = new GameObject("Licht").AddComponent<Light>();
            c.light.transform.SetParent(c.t, false);
            c.light.transform.localPosition = new Vector3(0f, 0f, -0.8f);
            c.light.type = LightType.Point;
            c.light.range = 5f;
            c.light.intensity = 1.5f;
            c.light.shadows = LightShadows.None;
            c.light.color = paid ? new Color(1f, 0.55f, 0.5f) : new Color(1f, 0.85f, 0.55f);
            // The sparks appear at the hand, 1.6 up, where the card will float.
            Vfx.Sparks(fig.HandPos(side) + Vector3.up * 1.6f, new Color(1f, 0.85f, 0.55f), 20, 2f);
            return c;
        }

        public void Take(Transform to) { taken = 0f; takeTo = to; }
        public void Fade() { faded = 0f; }

        /// <summary>
        /// Three modes, in order: flying into takeTo, fading out, or hovering at the hand. In every
        /// mode the card then turns toward the camera.
        /// </summary>
        public void Tick(OracleFigure fig, Camera cam, bool hover)
        {
            if (t == null) return;
            float dt = Time.deltaTime;
            if (taken >= 0f && takeTo != null)
            {
                taken += dt;
                float f = Mathf.Clamp01(taken / 1.1f);
                // 1 - exp(-4·dt) makes the pull toward the point 1.2 in front of takeTo
                // independent of frame rate.
                t.position = Vector3.Lerp(t.position, takeTo.position + takeTo.forward * 1.2f, 1f - Mathf.Exp(-4f * dt));
                // Squaring f keeps the card large at first: at half time the scale is 1 - 0.95 ×
                // 0.25 ≈ 0.76. It reaches 0.05 at 1.1 seconds, then sparks and the card is killed.
                t.localScale = Vector3.one * Mathf.Lerp(1f, 0.05f, f * f);
                if (f >= 1f) { Vfx.Sparks(t.position, new Color(1f, 0.85f, 0.55f), 40, 3f); Kill(); return; }
            }
            else if (faded >= 0f)
            {
                faded += dt;
                float f = Mathf.Clamp01(faded / 0.8f);
                // The fade shrinks the card linearly to nothing over 0.8 seconds.
                t.localScale = Vector3.one * (1f - f);
                if (f >= 1f) { Kill(); return; }
            }
            else
            {
                // scale starts at 0.01, so a new card grows into view, then eases toward 1.15
                // while looked at and 1 otherwise.
                scale = Mathf.Lerp(scale, hover ? 1.15f : 1f, 1f - Mathf.Exp(-6f * dt));
                t.localScale = Vector3.one * scale;
                // The card bobs 0.08 up and down. side shifts the phase, so the two cards do not
                // bob together.
                t.position = fig.HandPos(side) + Vector3.up * (1.6f + 0.08f * Mathf.Sin(Time.time * 1.3f + side));
                light.intensity = hover ? 3.5f : 1.5f;
            }
            if (cam != null)
            {
                var d = t.position - cam.transform.position;
                d.y = 0f;
                // The card turns only around the vertical axis, and skips turning when the camera
                // is within 0.1 horizontally, where the direction would be unstable.
                if (d.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(d.normalized);
            }
        }

        /// <summary>
        /// Destroys the material created in Make and the card object. The null check at the top of
        /// Tick then ends all further updates.
        /// </summary>
        void Kill()
        {
            if (mat != null) UnityEngine.Object.Destroy(mat);
            if (t != null) UnityEngine.Object.Destroy(t.gameObject);
            t = null;
        }
    }

    void TickOffer(ref OracleFigure.Pose pose)
    {
        // showing is true while the announcing line, the last one, is spoken and the offer has not
        // yet opened.
        bool showing = offerState == 0 && line == lines.Count - 1 && t >= TalkStart;
        // Before the offer appears this returns at once; after a choice it keeps running only to
        // animate the cards.
        if (!showing && offerState != 1 && freeCard == null) return;
        if (showing || offerState == 1) pose.gesture = OracleFigure.Gesture.Offer;

        var cam = Camera.main;
        if (freeCard == null && (showing || offerState == 1))
        {
            float side = 1f;
            // If the hand at side 1 lies to the camera's right, the free card takes side -1. The
            // paid card always gets the opposite side.
            if (cam != null && Vector3.Dot(figure.HandPos(1f) - cam.transform.position, cam.transform.right) > 0f) side = -1f;
            freeCard = OfferCard.Make(root, offer.free, 1, false, side, figure);
            if (offer.paid != null) paidCard = OfferCard.Make(root, offer.paid, 3, true, -side, figure);
        }

        OfferCard hover = null;
        if (offerState == 1 && cam != null)
        {
            // A card counts as looked at only within 11° of the view direction; of two such cards,
            // the one with the smaller angle wins.
            float best = 11f;
            foreach (var c in new[] { freeCard, paidCard })
            {
                if (c == null) continue;
                float ang = Vector3.Angle(cam.transform.forward, c.Center - cam.transform.position);
                if (ang < best) { best = ang; hover = c; }
            }
            float waited = t - offerStart;
            bool forced = offer.paid == null;
            // A gift with no paid option shows no prompt or countdown. Otherwise the text names
            // the looked-at card with its price or the free note.
            var text = forced ? "" : hover == null ? L.T("Schau eine Karte an und drücke die Interaktionstaste.", "Look at a card and press the interact key.")
                : hover.Paid ? offer.paid!.Label + "\n<color=#ff9a9a>" + offer.paid.PriceText + "</color>" : offer.free.Label + "\n<color=#bfffbf>" + L.T("gratis", "free") + "</color>";
            // Example: 4.2 seconds after the offer opened, CeilToInt(10.8) shows 11.
            subtitle.text = text + (forced ? "" : $"\n<size=70%>({Mathf.CeilToInt(15f - waited)})</size>");

            // A choice needs a paid option, a looked-at card and the interact press. A timeout of
            // 15 seconds, or 3.5 with a single gift, also decides.
            bool pick = !forced && hover != null && SemiFunc.InputDown(InputKey.Interact);
            if (pick || waited >= (forced ? 3.5f : 15f))
            {
                // A timeout always yields the free gift, because paid requires an actual pick of
                // the paid card.
                bool paid = pick && hover!.Paid;
                OracleGifts.Accept(offer, paid);
                (paid ? paidCard : freeCard)?.Take(cam.transform);
                (paid ? freeCard : paidCard)?.Fade();
                Synth.Play(Synth.Fracture(paid ? 2 : 1), cam.transform.position, 0.35f, false, 1.6f, 10f, false);
                offerState = 2;
                lines.Add(OracleGifts.Response(offer, paid));
                if (farewell != null) lines.Add(farewell);
                // Trace: with N lines and line at N, adding the response and farewell makes N + 2,
                // so line becomes N - 1. lineLength 0 then advances to the response next frame.
                line = lines.Count - (farewell != null ? 3 : 2);
                lineStart = t;
                lineLength = 0f;
                subtitle.text = "";
            }
        }

        foreach (var c in new[] { freeCard, paidCard })
        {
            // Only the hovered card gets hover, and only while the choice is still open.
            c?.Tick(figure, cam, c == hover && offerState == 1);
        }
    }

    public void LateTick()
    {
        var cam = Camera.main;
        if (cam == null || subtitle == null) return;
        // The label sits 1.1 ahead of and 0.36 below the camera, with the camera's rotation. It
        // runs after Tick, so it follows this frame's camera.
        subtitle.transform.SetPositionAndRotation(cam.transform.position + cam.transform.forward * 1.1f - cam.transform.up * 0.36f, cam.transform.rotation);
    }

    void Shooting()
    {
        if (t < nextShoot) return;
        // Shooting stars come every 1.5 to 4.5 seconds of scene time.
        nextShoot = t + UnityEngine.Random.Range(1.5f, 4.5f);
        // A negative pitch of 10° to 50° aims above the horizon in a random compass direction. The
        // start point lies 0.7 × 160 = 112 out.
        var dir = Quaternion.Euler(UnityEngine.Random.Range(-50f, -10f), UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        var start = origin + dir * Dome * 0.7f;
        // Crossing with a random vector gives a direction perpendicular to the line of sight from
        // the centre, at 60 to 110 speed, plus a downward pull of 15.
        var vel = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized * UnityEngine.Random.Range(60f, 110f) + Vector3.down * 15f;
        OracleArt.ShootingStar(root, start, vel);
    }

    void Ripples(PlayerAvatar me)
    {
        var feet = me.transform.position;
        // Feet are pinned to just above the water, so jumps and height changes add nothing to the
        // walked distance.
        feet.y = origin.y + 0.02f;
        float walked = (feet - lastFeet).magnitude;
        lastFeet = feet;
        stepTimer += walked;
        // Every 1.1 units walked spawns a ripple and a splash. The counter then resets to 0,
        // dropping any excess.
        if (stepTimer > 1.1f)
        {
            stepTimer = 0f;
            Vfx.Shockwave(feet, new Color(0.65f, 0.75f, 1f), 2.4f, 1.4f);
            Synth.Play(Synth.Splash(UnityEngine.Random.Range(0, 3)), feet, 0.25f, true, UnityEngine.Random.Range(0.9f, 1.1f), 10f);
        }
        if (t >= nextRipple)
        {
            nextRipple = t + UnityEngine.Random.Range(0.6f, 1.6f);
            // Ambient ripples appear every 0.6 to 1.6 seconds at random points within 0.8 × 38 =
            // 30.4 of the origin.
            var p = UnityEngine.Random.insideUnitCircle * Walk * 0.8f;
            Vfx.Shockwave(origin + new Vector3(p.x, 0.02f, p.y), new Color(0.5f, 0.55f, 1f), UnityEngine.Random.Range(1.5f, 4f), 2.2f);
        }
    }

    public void Dispose()
    {
        // Only the subtitle is destroyed here.
        if (subtitle != null) UnityEngine.Object.Destroy(subtitle.gameObject);
    }
}
