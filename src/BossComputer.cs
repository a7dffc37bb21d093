/*
 * Builds and runs an in-world terminal. Build creates the object, and Make assembles the boxes,
 * cabinets, lamps, screen text, scanline overlay, light, tray and a tilted desk with six keys,
 * recording each key in the buttons list. Each frame, Update casts a ray from the main camera
 * against only those key colliders and animates the keys. It turns a Use press on the aimed key
 * into Press and then calls Draw. Press changes the shared page, cursor, item and draft state
 * according to the local player's role. Draw renders that state into a text body, which Show types
 * out with sound and flicker.
 */
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// Der Supercomputer – ein dicker Klotz mit rot glühendem Bildschirm (3,2 × 1,78)
/// zwischen zwei Schränken mit Leuchten. Davor ein gekipptes Pult mit Tasten,
/// deren Beschriftung flach auf dem Pult liegt (DeskCenter auf y 0,95).
/// </summary>
internal class BossComputer : MonoBehaviour
{
    /// <summary>
    /// Tilt of the key desk in degrees around its local X axis; keys and labels are children of the
    /// desk, so they tilt with it.
    /// </summary>
    private const float DeskTilt = 20f;
    /// <summary>
    /// Pivot of the tilted desk in computer space; Key subtracts its z from each key position to
    /// turn computer coordinates into desk-local ones.
    /// </summary>
    static readonly Vector3 DeskCenter = new Vector3(0f, 0.95f, 1f);
    /// <summary>
    /// Height of a label above its key's rest point: 0.095 + 0.046 = 0.141, just above the key top
    /// at 0.095 + 0.035 = 0.13.
    /// </summary>
    static readonly Vector3 LabelLift = new Vector3(0f, 0.046f, 0f);
    Transform desk;
    TextMeshPro screen;
    Page page = Page.Main;
    int cursor, draft, item;
    readonly List<Button> buttons = new List<Button>();
    string lastBody = "";
    /// <summary>
    /// Sentinel that matches no real page, so the first Show always resets the typing and skips the
    /// new-page sound.
    /// </summary>
    Page lastPage = (Page)(-1);
    int lastItem = -1;
    Material baseMat;
    Material glassMat;
    Color glassGlow;
    Light screenLight;
    /// <summary>
    /// Number of characters typed out so far, fractional; Show advances it by 140 per unscaled
    /// second.
    /// </summary>
    float reveal;
    /// <summary>
    /// Characters typed since the last typing sound; a sound plays once this reaches 4.
    /// </summary>
    float typeTick;
    /// <summary>
    /// Shared by every computer instance; ScanlineMaterial builds it once and returns the cached
    /// one afterwards.
    /// </summary>
    static Material scanMat;

    /// <summary>Ein Rechteck in der Glasebene (lokal, einseitig).</summary>
    static Mesh Quad(float w, float h)
    {
        // Two triangles over a w × h rectangle centred on the origin, with UVs covering the full
        // texture. The mesh is single-sided, so the 180° Y rotation in Make decides which side is
        // visible.
        Mesh m = new Mesh { name = "SelteRel_Bildschirm" };
        m.vertices = new[]
        {
            new Vector3(-w / 2, -h / 2), new Vector3(w / 2, -h / 2),
            new Vector3(w / 2,  h / 2), new Vector3(-w / 2,  h / 2),
        };
        m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateNormals();
        return m;
    }

    /// <summary>Scanlinien (je zwei von vier Zeilen abgedunkelt),
    /// zu den Rändern hin dunkler – Röhrenmonitor-Effekt.</summary>
    static Material ScanlineMaterial()
    {
        // The texture and material are built only on the first call.
        if (scanMat != null) return scanMat;
        Texture2D tex = new Texture2D(64, 256, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        Color[] px = new Color[64 * 256];
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 64; x++)
            {
                // Maps the pixel to -1..1 on both axes, so the centre is 0 and the edges are ±1.
                float dx = x / 63f * 2 - 1,
                      dy = y / 255f * 2 - 1;
                // Rows 0 and 1 of every group of four get alpha 0.22, and rows 2 and 3 stay clear.
                float lines = (y % 4) < 2 ? 0.22f : 0f;
                // The sixth power keeps the centre clear and darkens only near the rim. At the
                // centre the vignette is 0; at the middle of a side it is 1.1, clamped to 1 and
                // scaled to 0.85; in a corner it is 2.2, clamped to 1.
                float vignette = Mathf.Clamp01(
                    (Mathf.Pow(Mathf.Abs(dx), 6) + Mathf.Pow(Mathf.Abs(dy), 6)) * 1.1f);
                px[y * 64 + x] = new Color(0, 0, 0,
                    Mathf.Clamp01(lines + vignette * 0.85f));
            }
        tex.SetPixels(px);
        tex.Apply();
        // Render queue 3100 sorts after Unity's default transparent queue of 3000, so the overlay
        // draws over the screen text.
        scanMat = new Material(Shader.Find("Sprites/Default"))
        {
            mainTexture = tex,
            renderQueue = 3100,
        };
        return scanMat;
    }

    static TruckScreenText Truck => TruckScreenText.instance;

    /// <summary>Schreibt einen Text auf den Bildschirm: tippt sich ein, mit Tippgeräusch,
    /// blinkendem Cursor und Monitor-Flackern (Perlin-Rauschen nach echter Uhr).</summary>
    void Show(string body)
    {
        // Typing restarts only when the page changes, when text appears after an empty body, or
        // when the handbook item changes. Other body changes, such as a new money value, keep the
        // current reveal, so a longer body simply continues typing.
        if (page != lastPage || (body.Length > 0 && lastBody.Length == 0) ||
            (page == Page.Book && item != lastItem))
        {
            lastItem = item;
            reveal = 0f;
            // No new-page sound on the very first display, while lastPage still holds the
            // sentinel.
            if (lastPage != (Page)(-1) && Truck != null && Truck.newPageSound != null)
                Truck.newPageSound.Play(screen.transform.position, 0.5f * Plugin.Vol);
            lastPage = page;
        }
        lastBody = body;
        int total = body.Length;
        float prev = reveal;
        // At 60 fps one frame adds about 140 / 60 ≈ 2.3 characters, so the typing sound fires
        // roughly every second frame until the text is complete.
        reveal = Mathf.Min(total, reveal + Time.unscaledDeltaTime * 140f);
        typeTick += reveal - prev;
        if (typeTick >= 4f && reveal < total)
        {
            typeTick = 0f;
            if (Truck != null && Truck.typingSound != null)
                Truck.typingSound.Play(screen.transform.position, 0.25f * Plugin.Vol);
        }
        bool done = reveal >= total;
        // The underscore cursor only blinks once all text is shown, half a second on and half a
        // second off.
        bool cursorOn = done && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
        screen.text = body + (cursorOn ? "_" : "");
        // A very large limit removes the cap once typing is done, including the appended cursor
        // character.
        screen.maxVisibleCharacters = done ? 99999 : Mathf.FloorToInt(reveal);
        // Monitor-Flackern: Glas, Licht und Schrift schwanken leicht, selten ein kurzer Einbruch.
        float flicker = 0.92f + 0.08f * Mathf.PerlinNoise(Time.unscaledTime * 9f, 0.37f)
            - (Random.value < 0.004f ? 0.25f : 0f);
        // Flicker normally moves between 0.92 and 1.0. In about 0.4 % of frames it drops by a
        // further 0.25, which briefly dims the glass glow, the light and the text alpha together.
        if (glassMat != null) glassMat.SetColor("_EmissionColor", glassGlow * (1.4f * flicker));
        if (screenLight != null) screenLight.intensity = 0.8f * flicker;
        var c = screen.color;
        c.a = 0.85f + 0.15f * flicker;
        screen.color = c;
    }

    /// <summary>Baut den Computer an der angegebenen Stelle.</summary>
    internal static void Build(Transform root, Vector3 origin, Material template, int solidLayer)
    {
        GameObject go = new GameObject("Supercomputer");
        go.transform.SetParent(root, false);
        go.transform.position = origin;
        // Make must run before the first Update, because Update and Draw rely on screen, desk and
        // buttons being filled in.
        go.AddComponent<BossComputer>().Make(template, solidLayer);
    }

    /// <summary>
    /// Every material derives from baseMat through Tint, so baseMat must be set first.
    /// </summary>
    void Make(Material template, int layer)
    {
        // Grundmaterial: die Vorlage ohne Textur.
        baseMat = template != null ? new Material(template) { mainTexture = null } : new Material(Shader.Find("Standard"));

        Material body = Tint(new Color(0.05f, 0.04f, 0.045f), Color.black);
        Material frame = Tint(new Color(0.13f, 0.11f, 0.12f), Color.black);
        Material glass = Tint(new Color(0.02f, 0.005f, 0.005f), new Color(0.06f, 0.006f, 0.004f));

        // Der Rahmen um den Bildschirm
        Box("Rahmen", new Vector3(0, 2.15f, 0.12f), new Vector3(3.5f, 2.05f, 0.18f), frame, layer, true);
        // Die Glasplatte selbst – dunkel, leicht glühend, ohne Collider.
        Box("Glas", new Vector3(0, 2.15f, 0.22f), new Vector3(3.2f, 1.78f, 0.03f), glass, layer, false);

        // One cabinet on each side of the screen, each carrying a 3 × 3 grid of lamps.
        foreach (float s in new[] { -2.05f, 2.05f })
        {
            Box("Schrank", new Vector3(s, 1.25f, 0.28f), new Vector3(0.5f, 2.5f, 0.5f), body, layer, true);
            // i % 3 picks the column offset (-0.12, 0 or 0.12) and i / 3 picks the row height
            // (1.6, 1.82 or 2.04). Even-numbered lamps glow red and odd-numbered ones orange. At z
            // 0.535 the lamps sit just in front of the cabinet face at 0.28 + 0.25.
            for (int i = 0; i < 9; i++)
                Box("Leuchte", new Vector3(s + ((i % 3) - 1) * 0.12f, 1.6f + (i / 3) * 0.22f, 0.535f),
                    new Vector3(0.035f, 0.035f, 0.01f),
                    Tint(Color.black, i % 2 == 0 ? new Color(1f, 0.1f, 0.05f) : new Color(1f, 0.5f, 0.05f)),
                    layer, false);
        }

        // Der Monitor-Text etwas vor der Glasplatte, damit er nicht in ihrer Ebene liegt.
        GameObject go = new GameObject("Text");
        go.transform.SetParent(transform, false);
        // The glass front lies at 0.22 + 0.015 = 0.235, the text at 0.245, and the scanline
        // overlay at 0.252, so the layers stack from back to front.
        go.transform.localPosition = new Vector3(0f, 2.15f, 0.245f);
        go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        screen = go.AddComponent<TextMeshPro>();
        SetFont(screen);
        screen.rectTransform.sizeDelta = new Vector2(3.0f, 1.65f);
        // Feste Schriftgröße, damit längerer Text nicht von selbst kleiner wird.
        screen.fontSize = 1.5f;
        screen.alignment = TextAlignmentOptions.TopLeft;
        screen.color = new Color(1f, 0.32f, 0.25f);
        screen.richText = true;

        // Davor liegt das Raster mit Scanlinien und dunklem Rand.
        glassMat = glass;
        // Stores the glass's base emission so that Show can scale it for flicker without
        // compounding from frame to frame.
        glassGlow = glass.GetColor("_EmissionColor");
        GameObject raster = new GameObject("Raster") { layer = layer };
        raster.transform.SetParent(transform, false);
        raster.transform.localPosition = new Vector3(0f, 2.15f, 0.252f);
        raster.transform.localRotation = Quaternion.Euler(0, 180, 0);
        raster.AddComponent<MeshFilter>().sharedMesh = Quad(3.2f, 1.78f);
        MeshRenderer scanRend = raster.AddComponent<MeshRenderer>();
        scanRend.sharedMaterial = ScanlineMaterial();
        scanRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        scanRend.receiveShadows = false;

        // Der Bildschirm strahlt in sein Zimmer.
        GameObject lightGo = new GameObject("Bildschirmlicht");
        lightGo.transform.SetParent(transform, false);
        // The light sits about a metre in front of the screen, near the desk, so it lights the
        // area in front rather than the glass itself.
        lightGo.transform.localPosition = new Vector3(0, 2.1f, 1.1f);
        screenLight = lightGo.AddComponent<Light>();
        screenLight.type = LightType.Point;
        screenLight.color = new Color(1f, 0.22f, 0.15f);
        screenLight.range = 4.5f;
        screenLight.intensity = 0.8f;
        screenLight.shadows = LightShadows.None;

        // Die Ablage: ein kleines Fach an der Ablagestelle.
        Vector3 tray = OutOfBodyController.TraySpot - transform.position;
        // The tray parts are positioned relative to the tray spot: a post reaching down from below
        // it, a shelf slightly below it, and rims at ±0.31, the outer edges of the 0.6-wide shelf.
        Box("Fachfuss", tray + new Vector3(0, -0.52f, 0), new Vector3(0.18f, 0.86f, 0.18f), body, layer, true);
        Box("Fach", tray + new Vector3(0, -0.04f, 0), new Vector3(0.6f, 0.08f, 0.5f), frame, layer, true);
        foreach (float s in new[] { -0.31f, 0.31f })
            Box("Fachrand", tray + new Vector3(s, 0.04f, 0), new Vector3(0.03f, 0.08f, 0.5f), body, layer, true);

        // Fuß des Pults
        Box("Fuss", new Vector3(0, 0.45f, 0.95f), new Vector3(0.5f, 0.9f, 0.35f), body, layer, true);

        // Das gekippte Pult mit den Tasten.
        desk = new GameObject("Pultplatte").transform;
        desk.SetParent(transform, false);
        desk.localPosition = DeskCenter;
        // The desk plate and all keys are parented to this transform, so the tilt applies to them
        // without any further rotation.
        desk.localRotation = Quaternion.Euler(DeskTilt, 0, 0);
        Box("Pult", Vector3.zero,
            new Vector3(1.5f, 0.12f, 0.62f), frame, layer, true, desk);

        // The x positions place the four arrow keys in a cross around x -0.40. Back and OK are
        // wider keys on the right side of the desk.
        Key(Action.Up, "^", new Vector3(-0.40f, 0f, 0.86f), 0.13f, layer);
        Key(Action.Down, "v", new Vector3(-0.40f, 0f, 1.16f), 0.13f, layer);
        Key(Action.Left, "<", new Vector3(-0.24f, 0f, 1.01f), 0.13f, layer);
        Key(Action.Right, ">", new Vector3(-0.56f, 0f, 1.01f), 0.13f, layer);
        Key(Action.Back, L.T("ZURÜCK", "BACK"), new Vector3(0.18f, 0f, 1.04f), 0.22f, layer);
        Key(Action.Confirm, "OK", new Vector3(0.52f, 0f, 1.04f), 0.22f, layer);
    }

    Material Tint(Color color, Color glow)
    {
        // Each call creates a new material instance, so changing one key's emission in Update
        // never affects another key.
        Material m = new Material(baseMat) { color = color };
        // Emission is only switched on for a non-black glow; the Button entry in Key reads this
        // keyword to decide its base glow.
        if (glow != Color.black) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", glow); }
        return m;
    }

    GameObject Box(string name, Vector3 local, Vector3 size, Material mat, int layer, bool solid, Transform parent = null)
    {
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent != null ? parent : transform, false);
        go.transform.localPosition = local;
        // The bevel is 22 % of the smallest side, but at most 0.03. A lamp of 0.035 gets about
        // 0.0077, while the 0.18-deep frame is capped at 0.03.
        float cap = Mathf.Min(0.03f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.22f);
        go.AddComponent<MeshFilter>().sharedMesh = MeshKit.BevelBox(size, cap);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        // Only solid boxes get a collider, with the full size. The glass and lamps have none, so
        // the key raycasts and the player are not blocked by them.
        if (solid) go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    //Eine Taste: Quader auf dem Pult + Beschriftung. Das Pult kippt, die
    //Beschriftung liegt flach auf seiner OBERSEITE – liest sich also
    //aus dem Stand, als stünde sie auf einer normalen Tischplatte.
    void Key(Action action, string label, Vector3 at, float width, int layer)
    {
        // OK is green, Back is red, and the arrow keys are grey. Each gets its own faint glow,
        // which Update brightens on aim and on press.
        Material mat = action == Action.Confirm ? Tint(new Color(0.1f, 0.4f, 0.12f), new Color(0.02f, 0.18f, 0.04f))
            : action == Action.Back ? Tint(new Color(0.45f, 0.07f, 0.05f), new Color(0.2f, 0.02f, 0.01f))
            : Tint(new Color(0.55f, 0.5f, 0.46f), new Color(0.08f, 0.06f, 0.05f));

        // Lokal auf der Pultfläche (y 0 = Mitte der Platte).
        Vector3 rest = new Vector3(at.x, 0.095f, at.z - DeskCenter.z);
        GameObject cap = Box("Knopf_" + action, rest, new Vector3(width, 0.07f, 0.13f), mat, layer,
            true, desk);

        GameObject lg = new GameObject("Beschriftung_" + action);
        lg.transform.SetParent(desk, false);       // Schild liegt MIT der Fläche flach
        lg.transform.localPosition = rest + LabelLift;
        // Points the label's forward axis down into the plate and its up axis toward -Z, so the
        // text lies flat on the key top.
        lg.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
        TextMeshPro t = lg.AddComponent<TextMeshPro>();
        SetFont(t);
        t.rectTransform.sizeDelta = new Vector2(width, 0.13f);
        // Labels longer than two characters, such as the Back text, use a smaller font so they fit
        // on the key.
        t.fontSize = label.Length > 2 ? 0.38f : 0.8f;
        t.fontStyle = FontStyles.Bold;
        t.alignment = TextAlignmentOptions.Center;
        t.color = Color.white;
        // A bare "<" would be read as the start of a rich-text tag, so it is wrapped in noparse.
        t.text = label == "<" ? "<noparse><</noparse>" : label;

        buttons.Add(new Button
        {
            action = action, hit = cap.GetComponent<Collider>(),
            cap = cap.transform, label = lg.transform, rest = rest,
            look = cap.GetComponent<Renderer>(), mat = mat,
            glow = mat.IsKeywordEnabled("_EMISSION") ? mat.GetColor("_EmissionColor") : Color.black,
        });
    }

    static void SetFont(TMP_Text t)
    {
        // Dieselbe Schrift wie die Anzeige im Truck.
        TextMeshProUGUI source = TruckScreenText.instance != null
            ? TruckScreenText.instance.textMesh : null;
        if (source != null && source.font != null) { t.font = source.font; return; }
        TextMeshProUGUI other = FindFirstObjectByType<TextMeshProUGUI>();
        if (other != null && other.font != null) t.font = other.font;
        if (t.font == null) Plugin.Log.LogWarning("[SelteRel][GELD] keine Schrift für den Computer gefunden");
    }

    enum Action { Up, Down, Left, Right, Back, Confirm }
    enum Page { Main, Pool, Share, Shop, Book }
    enum Role { Boss, Pacted, Stranger }

    class Button
    {
        public Action action;
        public Collider hit;
        public Transform cap, label;
        public Vector3 rest;
        /// <summary>
        /// Remaining press animation time in seconds; set to 0.15 on a press and counted down in
        /// Update.
        /// </summary>
        public float pressed;
        public Renderer look;
        public Material mat;
        public Color glow;
    }

    static Role MyRole()
    {
        BossState s = BossState.Instance;
        if (s.LocalIsBoss) return Role.Boss;
        if (s.LocalIsPacted) return Role.Pacted;
        return Role.Stranger;
    }

    /// <summary>
    /// The German strings serve as internal keys that Press compares against; this method only
    /// changes what is displayed.
    /// </summary>
    static string MenuName(string e)
    {
        switch (e)
        {
            case "Kasse": return L.T("Kasse", "Funds");
            case "Anteil Gepakter": return L.T("Anteil Gepakter", "Pact share");
            case "Handbuch": return L.T("Handbuch", "Handbook");
            default: return e;
        }
    }

    /// <summary>
    /// Only the boss gets the share entry, so the list has four items for the boss and three
    /// otherwise. Cursor values must be clamped whenever the role can change.
    /// </summary>
    static string[] Entries(Role role) => role == Role.Boss
        ? new[] { "Kasse", "Anteil Gepakter", "Shop", "Handbuch" }
        : new[] { "Kasse", "Shop", "Handbuch" };

    void Update()
    {
        // Welchen Knopf schaut der Blick gerade an? Unser eigener Strahl,
        // der nur gegen die Collider unserer Knöpfe geprüft wird.
        Camera cam = Camera.main;
        Button target = null;
        if (cam != null)
        {
            // The ray is tested against each key collider individually, never against the scene,
            // so other geometry between the camera and the desk does not stop the hit.
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            float nearest = 3.2f;
            foreach (Button b in buttons)
                if (b.hit != null && b.hit.Raycast(ray, out RaycastHit hit, nearest))
                {
                    // Shrinking the allowed distance to each hit keeps the closest key, up to 3.2
                    // units away.
                    nearest = hit.distance;
                    target = b;
                }
        }

        // Geöffneter Spielechat schluckt Tastatur UND Maus – während man tippt, drückt man keine Taste.
        bool typing = ChatManager.instance != null && !ChatManager.instance.StateIsInactive();
        if (target != null && !typing && !AbilityWheel.PointerBusy && SemiFunc.InputDown(InputKey.Use))
        {
            target.pressed = 0.15f;
            if (AssetManager.instance != null && AssetManager.instance.soundEquip != null)
                AssetManager.instance.soundEquip.Play(target.cap.position, Plugin.Vol);
            Press(target.action);
        }

        foreach (Button b in buttons)
        {
            // The countdown uses unscaled time, so the key animation also runs while game time is
            // slowed or paused.
            b.pressed = Mathf.Max(0f, b.pressed - Time.unscaledDeltaTime);
            // Die Taste sinkt ins Pult – die Beschriftung geht mit. Sie hängt am Pult
            // und nicht an der Taste, darum wird sie hier mitbewegt.
            Vector3 sink = Vector3.down * (b.pressed > 0 ? 0.035f : 0f);
            b.cap.localPosition = b.rest + sink;
            // The aimed key grows to 0.07 × 1.2142857 ≈ 0.085 in height, growing from its centre,
            // so its top rises by 0.0075. That is the extra lift given to its label below.
            b.cap.localScale = new Vector3(1f, b == target ? 1.2142857f : 1f, 1f);
            if (b.mat != null)
                b.mat.SetColor("_EmissionColor", b.glow * (1f + (b == target ? 1.5f : 0f) + b.pressed * 40f));
            b.label.localPosition = b.rest + sink
                + LabelLift + Vector3.up * (b == target ? 0.0075f : 0f) ;
        }

        // Drawing happens every frame, after input, so a press shows up on screen in the same
        // frame.
        Draw();
    }

    void Press(Action a)
    {
        Role role = MyRole();
        // Strangers cannot change anything; Draw shows them the denied screen.
        if (role == Role.Stranger) return;
        // Der Boss hat den Computer benutzt.
        if (role == Role.Boss) BossGuide.ComputerUsed = true;
        string[] entries = Entries(role);
        // The role can change between calls, for example from 4 entries to 3, so the cursor is
        // clamped before it is used as an index.
        cursor = Mathf.Clamp(cursor, 0, entries.Length - 1);

        if (page == Page.Main)
        {
            // Adding Length - 1 wraps upward without going negative. With 4 entries, cursor 0
            // becomes (0 + 3) % 4 = 3.
            if (a == Action.Up) cursor = (cursor + entries.Length - 1) % entries.Length;
            else if (a == Action.Down) cursor = (cursor + 1) % entries.Length;
            else if (a == Action.Confirm)
            {
                if (entries[cursor] == "Kasse") page = Page.Pool;
                else if (entries[cursor] == "Anteil Gepakter")
                {
                    // Den Entwurf beim Öffnen auf das eingestellte setzen, sonst fängt er von 0 an.
                    page = Page.Share;
                    // The draft starts from the saved share, so Back can discard edits and Confirm
                    // sends only the edited value.
                    draft = BossMoney.Instance.Share;
                }
                else if (entries[cursor] == "Shop") { page = Page.Shop; item = 0; }
                else if (entries[cursor] == "Handbuch") { page = Page.Book; item = 0; }
            }
        }
        else if (page == Page.Share && role == Role.Boss)
        {
            // Je Druck genau ein Schritt von 5 %.
            if (a == Action.Left || a == Action.Down) draft = Mathf.Max(0, draft - 5);
            else if (a == Action.Right || a == Action.Up) draft = Mathf.Min(100, draft + 5);
            else if (a == Action.Confirm) { BossMoney.Instance.RequestShare(draft); page = Page.Main; }
            else if (a == Action.Back) page = Page.Main;
        }
        else if (page == Page.Shop)
        {
            List<Offer> offers = BossShop.Instance.Offers;
            // Back is checked before the empty-list case, so it still leaves an empty shop.
            if (a == Action.Back) page = Page.Main;
            else if (offers.Count == 0) { /* leerer Shop – nur ZURÜCK wirkt */ }
            else if (a == Action.Up) item = (item + offers.Count - 1) % offers.Count;
            else if (a == Action.Down) item = (item + 1) % offers.Count;
            else if (a == Action.Confirm)
            {
                // Quittungston: Erfolg nur, wenn noch nicht gekauft und die Kasse reicht.
                Offer o = offers[Mathf.Min(item, offers.Count - 1)];
                // canBuy only selects which sound plays; the Buy call below runs for any offer
                // that is not yet bought.
                bool canBuy = !o.bought && BossMoney.Instance.MyPool >= o.price;
                TruckScreenText t = Truck;
                Sound ack = t == null ? null : (canBuy ? t.chatMessageResultSuccess : t.chatMessageResultFail);
                if (ack != null) ack.Play(screen.transform.position, 0.6f * Plugin.Vol);
                if (!o.bought) BossShop.Instance.Buy(o);
            }
        }
        else if (page == Page.Book)
        {
            // The page count depends on whether the boss version of the handbook is shown. Left
            // and Up go back, the other arrows and OK go forward, and both directions wrap.
            int n = BossBook.Count(role == Role.Boss);
            if (a == Action.Back) page = Page.Main;
            else if (a == Action.Left || a == Action.Up) item = (item + n - 1) % n;
            else if (a == Action.Right || a == Action.Down || a == Action.Confirm) item = (item + 1) % n;
        }
        else if (a == Action.Back) page = Page.Main;
    }

    /// <summary>Der gekaufte Besitz als kleiner Block unter der Kasse, leer wenn nichts da ist.</summary>
    static string OwnedList()
    {
        string owned = BossShop.Instance.Belongings();
        // The block is empty when nothing is owned, so the funds page shows no gap.
        return owned.Length > 0 ? "<size=55%>" + owned + "</size>\n" : "";
    }

    string ShopText(BossMoney money)
    {
        List<Offer> offers = BossShop.Instance.Offers;
        string s = L.T($"<size=75%>Shop – Kasse ${money.MyPool:N0}</size>\n", $"<size=75%>Shop – funds ${money.MyPool:N0}</size>\n");
        if (offers.Count == 0)
            return s + L.T("Nichts zu haben.\n<size=70%>ZURÜCK: Menü</size>", "Nothing for sale.\n<size=70%>BACK: menu</size>");
        // The offer list can shrink between frames, so the selection is clamped before each
        // redraw.
        item = Mathf.Clamp(item, 0, offers.Count - 1);
        for (int i = 0; i < offers.Count; i++)
        {
            Offer o = offers[i];
            string line = (i == item ? "> " : "   ") + BossShop.Title(o) +
                          (o.bought ? L.T("  gekauft", "  bought") : $"  ${o.price:N0}");
            // Offers that are already bought or cost more than the current funds are drawn in a
            // dim colour.
            s += "<size=75%>" + ((o.bought || money.MyPool < o.price)
                ? "<color=#7a3530>" + line + "</color>" : line) + "</size>\n";
        }
        return s + L.T("<size=60%>OK: kaufen   ZURÜCK: Menü</size>", "<size=60%>OK: buy   BACK: menu</size>");
    }

    void Draw()
    {
        BossMoney money = BossMoney.Instance;
        // Draw does nothing until both the screen and the money state exist; Show therefore does
        // not run and keeps its typing state.
        if (screen == null || money == null) return;

        Role role = MyRole();
        if (role == Role.Stranger)
        {
            // Resetting to the menu means a player who gains access later starts on the main menu.
            page = Page.Main;
            Show(L.T("\n<align=center><size=160%>ZUGRIFF VERWEIGERT</size></align>",
                           "\n<align=center><size=160%>ACCESS DENIED</size></align>"));
            return;
        }
        // A player who lost the boss role while editing the share is sent back to the menu.
        if (page == Page.Share && role != Role.Boss) page = Page.Main;

        // Every page starts with the same header and a small spacer line. The header stays fixed,
        // so only the page part decides whether Show restarts typing.
        string body = L.T("<b>MAFIA-NETZ</b>", "<b>MAFIA NET</b>") + "\n" + "<size=40%> </size>" + "\n";
        if (page == Page.Main)
        {
            string[] entries = Entries(role);
            cursor = Mathf.Clamp(cursor, 0, entries.Length - 1);
            for (int i = 0; i < entries.Length; i++)
                body += (i == cursor ? "> " : "   ") + MenuName(entries[i]) + "\n";
        }
        else if (page == Page.Pool)
            body += L.T("Deine Kasse", "Your funds") + $"\n<size=200%>${money.MyPool:N0}</size>\n" + OwnedList() +
                    L.T("<size=70%>ZURÜCK: Menü</size>", "<size=70%>BACK: menu</size>");
        else if (page == Page.Shop)
            body += ShopText(money);
        else if (page == Page.Book)
            body += BossBook.Page(role == Role.Boss, item);
        else
            body += L.T($"Anteil Gepakter: <size=170%>{draft} %</size>\nDu behältst {100 - draft} %" +
                     $"   <size=70%>(gespeichert: {money.Share} %)</size>\n" +
                     "<size=70%>Pfeile: 5 % ändern   OK: speichern   ZURÜCK: verwerfen</size>",
                     $"Pact share: <size=170%>{draft} %</size>\nYou keep {100 - draft} %" +
                     $"   <size=70%>(saved: {money.Share} %)</size>\n" +
                     "<size=70%>Arrows: change 5 %   OK: save   BACK: discard</size>");
        // Show compares this body and the page with their previous values to decide whether to
        // restart the typing.
        Show(body);
    }
}
