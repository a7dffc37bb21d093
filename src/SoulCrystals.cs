/*
 * Places up to three tinted soul crystals per level in random dream rooms, and turns enemy meshes
 * into grabbable pieces. Both are built from the game's power crystal item, with new visuals,
 * size, hitbox, name and icon. On the host, Update waits two seconds after a new level generator
 * appears and then places the crystals. Clients receive setup and piece events and retry them each
 * frame until the PhotonView exists or eight seconds pass. Breaking is routed to the host, which
 * maps the spot to the real world, picks a seed and broadcasts the effect. Crystal geometry is
 * read once from the most violet crystal prefab and cached in static fields.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// Seelenkristalle in der Traumwelt, bis zu 3 pro Level. Beim Zerbrechen wirkt jede
/// Kristallart auf ihre eigene Weise; der Host verteilt die Kristalle und meldet
/// Aufbau, Teile und Wirkungen an die anderen Spieler.
/// </summary>
internal class SoulCrystals : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Photon event codes. Setup and piece events go from the host to the other players, break
    /// requests go from a client to the master client, and effect events go from the host to the
    /// others.
    /// </summary>
    public const byte EvSetup = 190;
    public const byte EvBreak = 191;
    public const byte EvEffect = 192;
    public const byte EvPiece = 193;

    // (PhotonView-ID oder 0, Typ, Höhe, Timeout)
    private readonly List<(int, SoulType, float, float)> pending = new();
    /// <summary>
    /// Enemy pieces waiting to be rebuilt on a client. Each entry holds the piece view ID, the
    /// enemy view ID, the rank, the spawn point and an unscaled-time deadline. OnEvent fills the
    /// list and Update drains it.
    /// </summary>
    private readonly List<(int, int, int, Vector3, float)> pendingPieces = new();

    // Farbe je Kristallart.
    public static readonly Color[] Tints =
    {
        new(0.35f, 0.75f, 1f),   // Kette: eisblau
        new(1f, 0.42f, 0.05f),   // Splitter: gluehendes orange
        new(1f, 0.85f, 0.1f),    // Schatz: gold
        new(0.12f, 0f, 0.35f),   // Schwarzes Loch: fast schwarz
        new(1f, 0.15f, 0.7f),    // Unbekannt: magenta
        new(0.3f, 1f, 0.55f),    // Rueckspulen: sattgruen
        new(0.8f, 0.85f, 0.9f),  // Ruhe: kaltes weiss
        new(0.65f, 1f, 0.1f),    // Energie: gelbgruen
        new(0.1f, 0.9f, 0.9f),   // Tausch: azur
    };

    /// <summary>
    /// Base height in metres per type. Tints, Heights, Names, NamesDe and icons each have nine
    /// entries and are indexed by (int)SoulType, so the enum order must match every array.
    /// </summary>
    private static readonly float[] Heights = { 0.14f, 0.12f, 0.17f, 0.22f, 0.16f, 0.15f, 0.13f, 0.15f, 0.14f };
    public static readonly string[] Names =
    {
        "Chain Crystal", "Shatter Crystal", "Treasure Crystal", "Black Hole Crystal",
        "??? Crystal", "Rewind Crystal", "Silence Crystal", "Energy Crystal", "Switch Crystal",
    };
    private static readonly string[] NamesDe =
    {
        "Kettenkristall", "Splitterkristall", "Schatzkristall", "Schwarzes-Loch-Kristall",
        "???-Kristall", "Rückspulkristall", "Stillekristall", "Energiekristall", "Tauschkristall",
    };

    /// <summary>
    /// Per-type sprite cache, filled lazily by MakeIcon and shared by all instances.
    /// </summary>
    private static readonly Sprite[] icons = new Sprite[9];

    /// <summary>
    /// Set in Awake. RequestBreak reaches HostBreak only through this, so no break happens while no
    /// instance exists.
    /// </summary>
    internal static SoulCrystals Instance { get; private set; }

    /// <summary>
    /// Instance ID of the LevelGenerator that crystals were already placed for, which stops a
    /// second placement in the same level.
    /// </summary>
    private int spawnedFor;
    /// <summary>
    /// waitingFor and waitingSince track the two-second settle delay for a newly seen generator.
    /// </summary>
    private int waitingFor;
    private float waitingSince;
    /// <summary>
    /// Ensures the component list of the item is logged only once per SoulCrystals instance.
    /// </summary>
    private bool loggedParts;

    // Kristallform aus einer Vanilla-Vorlage, in der Kristallfarbe getoent.
    private static readonly List<(Mesh, Material[], Matrix4x4)> parts = new();
    /// <summary>
    /// Set at the start of EnsureParts, so the template scan runs only once even when it finds
    /// nothing. partsBounds is the box around all parts in template root space.
    /// </summary>
    private static bool partsReady;
    private static Bounds partsBounds;

    private void Awake()
    {
        Instance = this;
        // Registration is required for OnEvent to receive Photon events. OnDestroy undoes it.
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        // Clears the static reference only if it still points here, so a newer instance is not
        // cleared.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// True on the master client or in singleplayer.
    /// </summary>
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    private void Update()
    {
        // The loop walks backwards so that RemoveAt does not skip the entry that follows.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var (viewId, type, height, timeout) = pending[i];
            // An entry with view ID 0 is never looked up. It just waits until its deadline and is
            // dropped.
            var pv = viewId != 0 ? PhotonView.Find(viewId) : null;
            if (pv != null) { Apply(pv.gameObject, type, height); pending.RemoveAt(i); }
            else if (Time.unscaledTime > timeout) pending.RemoveAt(i);
        }

        // Piece entries need both views resolved. Until then they are kept, up to their deadline.
        for (int i = pendingPieces.Count - 1; i >= 0; i--)
        {
            var (viewId, enemyViewId, rank, at, timeout) = pendingPieces[i];
            var pv = PhotonView.Find(viewId);
            var epv = PhotonView.Find(enemyViewId);
            if (pv != null && epv != null)
            {
                SetupPiece(pv.gameObject, epv.GetComponent<EnemyParent>(), rank, at);
                pendingPieces.RemoveAt(i);
            }
            else if (Time.unscaledTime > timeout) pendingPieces.RemoveAt(i);
        }

        // Every client runs the pending queues above. Only the host places crystals, and only
        // inside a level once the dream world is ready and the generator has finished.
        if (!Host || !SemiFunc.RunIsLevel() || !DreamWorld.Ready) return;
        var gen = LevelGenerator.Instance;
        if (gen == null || !gen.Generated) return;

        // A new generator ID resets waitingSince. Crystals are placed once two seconds of unscaled
        // time have passed. spawnedFor then equals the ID, so nothing repeats until a different
        // generator instance appears.
        int genId = gen.GetInstanceID();
        if (genId == spawnedFor) return;
        if (genId != waitingFor) { waitingFor = genId; waitingSince = Time.unscaledTime; }
        if (Time.unscaledTime - waitingSince < 2f) return;
        spawnedFor = genId;

        PlaceInDreamRooms();
    }

    /// <summary>Kristalle auf die Ablageflaechen der Wertgegenstaende in zufaelligen Traumraeumen legen.</summary>
    private void PlaceInDreamRooms()
    {
        // The setting is clamped to 0..3. A value of 0 takes no rooms, and fewer crystals appear
        // when fewer rooms qualify.
        int count = Mathf.Clamp(Plugin.SoulPerLevel.Value, 0, 3);

        // Active valuable volumes are grouped by their parent Module. Volumes without a module are
        // ignored.
        var volumesByModule = new Dictionary<Module, List<ValuableVolume>>();
        foreach (var volume in FindObjectsOfType<ValuableVolume>())
        {
            var module = volume.GetComponentInParent<Module>();
            if (module == null || !volume.isActiveAndEnabled) continue;
            if (!volumesByModule.TryGetValue(module, out var list))
                volumesByModule[module] = list = new List<ValuableVolume>();
            list.Add(volume);
        }

        // A room qualifies if it has a module that is not an exit and that holds at least one
        // volume. Ordering by Random.value shuffles the rooms before Take picks the first count of
        // them.
        var rooms = DreamWorld.Rooms
            .Where(r => r.module != null && r.module.type != Module.Type.Exit
                        && volumesByModule.ContainsKey(r.module))
            .OrderBy(_ => Random.value)
            .Take(count)
            .ToList();

        // Only the first placed crystal can become Unknown, and only while a boss actor is set and
        // not defeated. Every other crystal comes from RandomType.
        bool firstUnknown = true;
        foreach (var room in rooms)
        {
            var volumes = volumesByModule[room.module];
            var spot = volumes[Random.Range(0, volumes.Count)];
            SoulType type = firstUnknown && BossState.Instance.BossActor >= 0
                            && !BossState.Instance.Defeated
                ? SoulType.Unknown : RandomType();
            firstUnknown = false;

            // The position is the chosen volume plus the room's offset, raised 0.4 m. SnapToFloor
            // then moves it down onto the surface.
            Vector3 at = spot.transform.position + room.offset + Vector3.up * 0.4f;
            var go = SpawnCrystal(at, type, true);
            Plugin.Log.LogInfo($"[SelteRel][SOUL] {type} liegt im Traumraum '{room.module.name}' ({(go != null ? "ok" : "Fehler")})");
        }
        Plugin.Log.LogInfo($"[SelteRel][SOUL] {rooms.Count} Kristalle in der Traumwelt verteilt");
    }

    private static SoulType RandomType()
    {
        // Unknown is left out, so random crystals are spread evenly over the other eight types.
        var all = new[] { SoulType.Chain, SoulType.Shatter, SoulType.Treasure, SoulType.BlackHole,
                          SoulType.Rewind, SoulType.Silence, SoulType.Energy, SoulType.Switch };
        return all[Random.Range(0, all.Length)];
    }

    // Vanilla-Item "Power Crystal" als Grundlage.
    internal static Item CrystalItem()
    {
        // Returns the first power_crystal item in the dictionary. It returns null when
        // StatsManager is missing or no such item exists, which aborts both crystal and piece
        // spawning.
        var sm = StatsManager.instance;
        if (sm == null) return null;
        foreach (var item in sm.itemDictionary.Values)
            if (item != null && item.itemType == SemiFunc.itemType.power_crystal)
                return item;
        return null;
    }

    internal GameObject SpawnForShop(Vector3 position, SoulType type)
        => SpawnCrystal(position, type, false);

    /// <summary>
    /// Uses Names when L.En is true, otherwise NamesDe.
    /// </summary>
    internal static string NameOf(SoulType type) => L.En ? Names[(int)type] : NamesDe[(int)type];

    private GameObject SpawnCrystal(Vector3 position, SoulType type, bool snapToFloor)
    {
        var item = CrystalItem();
        if (item == null) { Plugin.Log.LogWarning("[SelteRel][SOUL] kein Power-Crystal-Item gefunden"); return null; }

        // Example: a Chain crystal with base height 0.14 ends up between 0.119 and 0.161 m tall.
        float height = Heights[(int)type] * Random.Range(0.85f, 1.15f);

        GameObject go;
        // In a room the crystal is a Photon room object, so it exists on every client. Offline it
        // is a plain local instance.
        if (PhotonNetwork.InRoom)
        {
            go = PhotonNetwork.InstantiateRoomObject(
                item.prefab.ResourcePath, position, Quaternion.identity);
        }
        else
        {
            go = Object.Instantiate(item.prefab.Prefab, position, Quaternion.identity);
        }
        if (go == null) return null;

        // Apply runs before the snap, because SnapToFloor measures the colliders that Apply has
        // already resized and replaced.
        Apply(go, type, height);

        // Auf den Boden setzen, sonst schweben die Kristalle.
        if (snapToFloor) SnapToFloor(go, position);

        // The height is sent along so clients rebuild the same random size. Clients queue the
        // event because the view may arrive later than the event.
        if (PhotonNetwork.InRoom)
        {
            int viewId = go.GetComponent<PhotonView>().ViewID;
            PhotonNetwork.RaiseEvent(EvSetup, new object[] { viewId, (int)type, height },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        return go;
    }

    /// <summary>Unterkante der Collider auf den naechsten Boden setzen.</summary>
    private static void SnapToFloor(GameObject go, Vector3 from)
    {
        // The sync makes the raycast and the collider bounds see the freshly moved and scaled
        // object. The ray starts 1.2 m above the point and reaches 5 m down, so it finds floors up
        // to 3.8 m below the point. Triggers are ignored.
        Physics.SyncTransforms();
        if (!Physics.Raycast(from + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 5f, ~0, QueryTriggerInteraction.Ignore))
            return;

        var cols = go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
        // If there is no ray hit or no enabled solid collider, the object stays where it was
        // spawned.
        if (cols.Count == 0) return;
        Bounds b = cols[0].bounds;
        foreach (var c in cols) b.Encapsulate(c.bounds);

        // Example: floor at y 1.00 and collider bottom at 1.30 gives a delta of -0.28, leaving the
        // bottom 2 cm above the floor.
        Vector3 delta = Vector3.up * (hit.point.y + 0.02f - b.min.y);
        go.transform.position += delta;

        // Physik-Koerper mitziehen.
        var rb = go.GetComponent<Rigidbody>();
        // The Rigidbody is moved with the transform, and a non-kinematic body loses any velocity
        // it already had.
        if (rb != null) { rb.position = go.transform.position; if (!rb.isKinematic) rb.linearVelocity = Vector3.zero; }
        Physics.SyncTransforms();
    }

    private void Apply(GameObject go, SoulType type, float height)
    {
        // A SoulCrystal component marks an object as done, so a repeated setup for the same object
        // does nothing.
        if (go.GetComponent<SoulCrystal>() != null) return;
        go.AddComponent<SoulCrystal>().type = type;

        Color tint = Tints[(int)type];
        // Diagnose: welche Komponenten traegt das Spiel-Item
        if (!loggedParts)
        {
            loggedParts = true;
            Plugin.Log.LogInfo("[SelteRel][SOUL] Bauteile: " + string.Join(", ",
                go.GetComponents<Component>().Select(c => c.GetType().Name)));
        }

        // Current height is taken from enabled solid colliders, including inactive children. With
        // none, a 0.3 m cube at the object is used, and the height is never below 0.05 m.
        var colliders = go.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToList();
        Bounds b = colliders.Count > 0
            ? colliders[0].bounds
            : new Bounds(go.transform.position, Vector3.one * 0.3f);
        foreach (var c in colliders) b.Encapsulate(c.bounds);
        float cur = Mathf.Max(b.size.y, 0.05f);

        // Alte Geometrie ausblenden.
        var oldRenderers = go.GetComponentsInChildren<Renderer>(true)
                             .Where(r => !(r is ParticleSystemRenderer)).ToList();

        EnsureParts();
        // Custom geometry is used only when EnsureParts found template parts. Otherwise the
        // original item is recoloured.
        if (parts.Count > 0)
        {
            foreach (var r in oldRenderers) r.enabled = false;

            var visual = new GameObject("SeelenkristallOptik").transform;
            visual.SetParent(go.transform, false);
            visual.position = b.center;
            // The world height is divided by the lossy Y scale to get a local height. Example:
            // 0.30 m at scale 1.5 gives 0.2 local units, matching the old item before the later
            // rescale.
            BuildVisual(visual, tint, cur / Mathf.Max(go.transform.lossyScale.y, 0.01f));
        }
        else
        {
            // Fallback: Vanilla-Optik faerben.
            TintOld(go, tint);
        }

        // Eigenes Licht und Partikel im Kristallton.
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = tint;
        // An extra point light without shadows. It is dimmer for the black hole type.
        var lightGo = new GameObject("Schein");
        lightGo.transform.SetParent(go.transform, false);
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = tint;
        light.range = 1.4f;
        light.intensity = type == SoulType.BlackHole ? 0.5f : 1.1f;
        light.shadows = LightShadows.None;
        // After this step the object is scaled by height/cur, so a 0.30 m item aiming at 0.15 m
        // gets half its localScale. FitHitbox then measures the already scaled visual.
        Vfx.Motes(lightGo.transform, Color.Lerp(tint, Color.white, 0.2f), Mathf.Max(cur, 0.15f) * 0.6f);

        // Auf die gewuenschte Hoehe skalieren.
        go.transform.localScale *= height / cur;

        // Hitbox an die neue Kristallform anpassen.
        FitHitbox(go);

        // Eigener Name fürs Inventar.
        ApplyName(go, type);

        // Eigenes Inventar-Icon.
        var attrs = go.GetComponent<ItemAttributes>();
        // Icons come from the per-type cache, so every crystal of one type shares a sprite.
        if (attrs != null) attrs.icon = MakeIcon(type);

        // Nicht als Vanilla-Energiekristall zaehlen.
        var pgo = go.GetComponent<PhysGrabObject>();
        if (ItemManager.instance != null && pgo != null)
            ItemManager.instance.powerCrystals.Remove(pgo);

        // Zerbrechlich machen.
        var det = go.GetComponentInChildren<PhysGrabObjectImpactDetector>();
        if (det != null)
        {
            // Acc.Set clears the spawn protection timer and the indestructible flag, so impacts
            // can break the crystal right away.
            det.destroyDisable = false;
            Acc.Set(det, "indestructibleSpawnTimer", 0f);
            Acc.Set(det, "isIndestructible", false);
        }

        // An ItemEquippable is added only when the prefab has none. ObstructionLayers covers all
        // layers. The RPC cache is refreshed so the PhotonView also finds RPC methods on the newly
        // added component.
        if (go.GetComponent<ItemEquippable>() == null)
        {
            var eq = go.AddComponent<ItemEquippable>();
            eq.ItemIcon = MakeIcon(type);
            eq.ObstructionLayers = ~0;
            var view = go.GetComponent<PhotonView>();
            if (view != null) view.RefreshRpcMonoBehaviourCache();
        }

        Plugin.Log.LogInfo($"[SelteRel][SOUL] {Names[(int)type]}: Item {cur:0.00} m -> {height:0.00} m hoch");
    }

    /// <summary>Alte Collider durch eine BoxCollider ersetzen, die die Kristalloptik (ohne Huelle) umschliesst.</summary>
    private static void FitHitbox(GameObject go)
    {
        // Without a custom visual, the item keeps its original colliders.
        var visual = go.transform.Find("SeelenkristallOptik");
        if (visual == null) return;

        // The hull shells are skipped because they are slightly larger than the crystal. The box
        // wraps only the tinted parts.
        Bounds b = default; bool haveB = false;
        foreach (var src in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (src.name == "Huelle") continue;
            if (!haveB) { b = src.bounds; haveB = true; }
            else b.Encapsulate(src.bounds);
        }
        if (!haveB) return;

        var pgo = go.GetComponent<PhysGrabObject>();
        int layer = go.layer;
        // The layer of the old grab colliders is kept for the new hitbox. Colliders are disabled
        // before Destroy, because Destroy only takes effect at the end of the frame.
        foreach (var pgc in go.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            layer = pgc.gameObject.layer;
            Object.Destroy(pgc);
        }
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger) continue;
            c.enabled = false;
            Object.Destroy(c);
        }

        // A single box child replaces all solid colliders. It has the grab tag and collider ID 0.
        var hit = new GameObject("KristallHitbox");
        hit.tag = "Phys Grab Object";
        hit.layer = layer;
        hit.transform.SetParent(go.transform, false);
        hit.AddComponent<PhysGrabObjectCollider>().colliderID = 0;
        var box = hit.AddComponent<BoxCollider>();
        // World bounds already include the object's scale, and the child sits at identity, so
        // dividing by lossy scale gives local size. Example: 0.15 m world at scale 0.5 gives 0.3.
        var lossy = go.transform.lossyScale;
        box.center = go.transform.InverseTransformPoint(b.center);
        box.size = new Vector3(b.size.x / Mathf.Max(Mathf.Abs(lossy.x), 0.0001f),
                               b.size.y / Mathf.Max(Mathf.Abs(lossy.y), 0.0001f),
                               b.size.z / Mathf.Max(Mathf.Abs(lossy.z), 0.0001f));

        // The PhysGrabObject is left with only the new hitbox in its collider list.
        if (pgo != null) { pgo.colliders.Clear(); pgo.colliders.Add(hit.transform); }
        Physics.SyncTransforms();
    }

    /// <summary>Eigenen Namen ins ItemAttributes setzen; cachedItemName mitziehen.</summary>
    public static void ApplyName(GameObject go, SoulType type)
    {
        // The name is resolved through NameOf when this runs. Both members are set with Acc.Set.
        var attrs = go.GetComponent<ItemAttributes>();
        if (attrs == null) return;
        Acc.Set(attrs, "itemName", NameOf(type));
        Acc.Set(attrs, "cachedItemName", NameOf(type));
    }

    /// <summary>Eigenes Inventar-Icon je Kristallart (Kristallumriss in der Kristallfarbe).</summary>
    private static Sprite MakeIcon(SoulType type)
    {
        // Each type's sprite is built once and then reused.
        if (icons[(int)type] != null) return icons[(int)type];

        Color c = Tints[(int)type];
        // The black hole tint is close to black, so the icon uses a brighter violet instead.
        if (type == SoulType.BlackHole) c = new Color(0.45f, 0.2f, 0.9f);
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Bilinear };
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // Pixel centres are mapped to -1..1. Pixel 0 becomes -0.992 and pixel 127 becomes
            // 0.992.
            float px = (x + 0.5f) / 128f * 2 - 1, py = (y + 0.5f) / 128f * 2 - 1;
            // Kristallumriss: spitz oben und unten, gerade Flanken dazwischen.
            float halfWidth = py > 0.3f ? Mathf.InverseLerp(0.94f, 0.3f, py) * 0.58f : py > -0.45f ? 0.58f : Mathf.InverseLerp(-0.94f, -0.45f, py) * 0.58f;
            bool inside = py <= 0.94f && py >= -0.94f && Mathf.Abs(px) <= halfWidth;

            if (!inside) { tex.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }

            // The left facet gets 0.62, the right 1.0 and the middle 0.84. The upper tip region is
            // brightened by 0.16.
            float shade = px < -0.2f * halfWidth ? 0.62f : px > 0.25f * halfWidth ? 1f : 0.84f;
            if (py > 0.3f) shade += 0.16f;
            // edge is the distance to the nearest side or tip. Below 0.05 the pixel becomes a dark
            // outline at 35% of the tint.
            float edge = Mathf.Min(halfWidth - Mathf.Abs(px), 0.94f - Mathf.Abs(py));
            Color col = Color.Lerp(Color.white, c, 0.78f) * shade;
            if (edge < 0.05f) col = c * 0.35f;
            // Draws a thin, slightly slanted white highlight through the middle of the crystal.
            if (Mathf.Abs(px - (-0.05f + (py + 0.2f) * 0.1f)) < 0.03f && py > -0.3f && py < 0.5f)
                col = Color.white;
            col.a = 1f;
            tex.SetPixel(x, y, col);
        }
        // Uploads the pixels to the GPU. The sprite pivot is its centre.
        tex.Apply();
        return icons[(int)type] = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
    }

    // ---- Echte Kristallform ------------------------------------------------------

    /// <summary>Kristallteile aus der violettesten Vanilla-Kristallvorlage der Level-Presets
    /// nehmen. Leer, wenn es keinen passenden Kandidaten gibt.</summary>
    private static void EnsureParts()
    {
        if (partsReady) return;
        partsReady = true;

        // 1. Alle Kristall-Vorlagen aus den Valuable-Presets der Level sammeln.
        var candidates = new Dictionary<string, PrefabRef>();
        // Scans every level's valuable presets across all size lists. Prefabs whose name contains
        // "crystal" are keyed by name, so duplicates collapse and the last one wins.
        var rm = RunManager.instance;
        if (rm != null && rm.levels != null)
        {
            foreach (var lvl in rm.levels)
                if (lvl != null && lvl.ValuablePresets != null)
                    foreach (var vp in lvl.ValuablePresets)
                    {
                        if (vp == null) continue;
                        foreach (var lst in new[] { vp.tiny, vp.small, vp.medium, vp.big, vp.wide, vp.tall, vp.veryTall })
                        {
                            if (lst == null) continue;
                            foreach (var pref in lst)
                                if (pref != null && pref.IsValid() && pref.PrefabName.ToLowerInvariant().Contains("crystal"))
                                    candidates[pref.PrefabName] = pref;
                        }
                    }
        }

        // 2. Die Vorlage mit dem hoechsten Violett-Anteil waehlen.
        string bestName = null;
        // Starting at -1 lets even a score of 0 win. Names with "ball" or "glass" are skipped, and
        // ties keep the earlier candidate.
        float bestScore = -1f;
        var scores = new List<string>();
        foreach (var kv in candidates)
        {
            var low = kv.Key.ToLowerInvariant();
            if (low.Contains("ball") || low.Contains("glass")) continue; // nicht die Kugeln
            float s = Purple(kv.Value.Prefab);
            scores.Add($"{kv.Key}={s:0.00}");
            if (s > bestScore) { bestScore = s; bestName = kv.Key; }
        }
        Plugin.Log.LogInfo("[SelteRel][SOUL] Kristall-Vorlagen: " + (scores.Count > 0 ? string.Join(" | ", scores) : "keine"));
        // With no candidate, parts stays empty and Apply falls back to TintOld. Because partsReady
        // is already set, the scan is never retried.
        if (bestName == null) return;
        var best = candidates[bestName];

        // Nur Renderer mit MeshFilter uebernehmen.
        var root = best.Prefab.transform;
        bool haveB = false;
        foreach (var mr in best.Prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            // Leuchteffekte auslassen.
            var lowName = mr.name.ToLowerInvariant();
            if (lowName.Contains("glow") || lowName.Contains("light") || lowName.Contains("smoke")) continue;
            // Maps each part's mesh space into the template root's space, so parts keep their
            // layout whatever the prefab's own placement is.
            var m = root.worldToLocalMatrix * mr.transform.localToWorldMatrix;
            parts.Add((mf.sharedMesh, mr.sharedMaterials, m));
            // partsBounds grows over all eight transformed corners of every part. The first corner
            // starts the box.
            foreach (var corner in Corners(mf.sharedMesh.bounds))
            {
                Vector3 w = m.MultiplyPoint3x4(corner);
                if (!haveB) { partsBounds = new Bounds(w, Vector3.zero); haveB = true; }
                else partsBounds.Encapsulate(w);
            }
        }

        Plugin.Log.LogInfo($"[SelteRel][SOUL] Vorlage '{bestName}' (Purpur {bestScore:0.00}), {parts.Count} Teile, Größe {partsBounds.size}");
    }

    private static IEnumerable<Vector3> Corners(Bounds b)
    {
        // Bits 0, 1 and 2 of i choose the sign on x, y and z. Example: i = 5 gives (+x, -y, +z).
        for (int i = 0; i < 8; i++)
            yield return b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
    }

    private static float Purple(GameObject prefab)
    {
        // Returns the share of colour properties with hue between 0.7 and 0.9, among saturated,
        // non-dark colours. Example: 2 of 3 counted colours give 0.67.
        if (prefab == null) return 0;
        int violet = 0, all = 0;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                var sh = m.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    Color.RGBToHSV(m.GetColor(sh.GetPropertyName(i)), out float h, out float s, out float v);
                    // Greys and near-black colours are dropped from both counts. A prefab with
                    // none of the rest scores 0.
                    if (s < 0.25f || v < 0.1f) continue;
                    all++;
                    // Blaeuliches Violett (Hue 0.7-0.9).
                    if (h > 0.7f && h < 0.9f) violet++;
                }
            }
        return all == 0 ? 0f : (float)violet / all;
    }

    /// <summary>Kristallteile unter einem Parent nachbauen, auf height skalieren, mit
    /// getoenten Materialien und einer leuchtenden Huelle.</summary>
    private static void BuildVisual(Transform parent, Color tint, float height)
    {
        if (parts.Count == 0) return;
        // Example: a part height of 0.5 and a target of 0.2 give a factor of 0.4. The fit matrix
        // also recentres the parts on the parent origin, which Apply placed at the collider
        // centre.
        float factor = height / Mathf.Max(partsBounds.size.y, 0.01f);
        var fit = Matrix4x4.TRS(-partsBounds.center * factor, Quaternion.identity,
                                 Vector3.one * factor);

        foreach (var (mesh, mats, partMatrix) in parts)
        {
            // The combined matrix is split into translation, rotation and scale for the new child.
            Matrix4x4 combined = fit * partMatrix;
            var g = new GameObject("Kristallteil");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = combined.GetColumn(3);
            g.transform.localRotation = combined.rotation;
            g.transform.localScale = combined.lossyScale;

            var mf = g.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            // Each slot gets a tinted copy of its material. Null slots stay null.
            mr.sharedMaterials = mats.Select(src =>
            {
                if (src == null) return null;
                return TintMaterial(src, tint);
            }).ToArray();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Huelle: gleiches Mesh etwas groesser, unbeleuchtet in der Kristallfarbe.
            var hull = new GameObject("Huelle");
            hull.transform.SetParent(g.transform, false);
            hull.transform.localScale = Vector3.one * 1.02f;
            var hmf = hull.AddComponent<MeshFilter>();
            hmf.sharedMesh = mesh;
            var hmr = hull.AddComponent<MeshRenderer>();
            // The hull is the same mesh at 102% with an unlit, 45%-alpha tint material on every
            // submesh. If Unlit returns null, no hull material is assigned.
            var hm = SoulEffects.Unlit(new Color(tint.r, tint.g, tint.b, 0.45f));
            if (hm != null) hmr.sharedMaterials = Enumerable.Repeat(hm, Mathf.Max(1, mesh.subMeshCount)).ToArray();
            hmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>Material in die Kristallfarbe toenen: jede nicht schwarze Farbeigenschaft
    /// bekommt den Farbton des Tints, Saettigung und Helligkeit werden angepasst.</summary>
    private static Material TintMaterial(Material src, Color tint)
    {
        // The copy leaves the template's shared material unchanged.
        var m = new Material(src);
        Color.RGBToHSV(tint, out float th, out float ts, out float tv);
        var sh = m.shader;
        for (int i = 0; i < sh.GetPropertyCount(); i++)
        {
            if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
            var prop = sh.GetPropertyName(i);
            var col = m.GetColor(prop);
            Color.RGBToHSV(col, out float h, out float s, out float v);
            // Near-black colours (value under 0.03) keep their original value.
            if (v < 0.03f) continue;
            // Hue comes from the tint. Saturation is max(s, 0.6) × max(ts, 0.5). Value is scaled
            // by tv × 1.5, clamped to 0.35..1: an orange tint with tv 1 leaves the value as is,
            // while the black hole tint with tv 0.35 scales it by 0.525. Alpha is kept.
            var result = Color.HSVToRGB(th, Mathf.Max(s, 0.6f) * Mathf.Max(ts, 0.5f),
                                        Mathf.Max(v * Mathf.Clamp(tv * 1.5f, 0.35f, 1f), 0.05f), true);
            result.a = col.a;
            m.SetColor(prop, result);
        }
        return m;
    }

    /// <summary>Fallback: alle Materialien der Vanilla-Optik toenen.</summary>
    private static void TintOld(GameObject go, Color tint)
    {
        // Particle renderers are skipped. Each renderer gets tinted copies of its per-renderer
        // materials.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            r.materials = r.materials.Select(m => TintMaterial(m, tint)).ToArray();
        }
    }

    // ---- Gegnerteile -------------------------------------------------------------

    /// <summary>Die größten Teile (bis zu 8) eines Gegners, nach Mesh-Volumen.</summary>
    internal static List<Renderer> PartsOf(EnemyParent ep)
    {
        // Size is the volume of the unscaled mesh bounds. Renderers without a mesh are skipped.
        var all = new List<(Renderer r, float size)>();
        foreach (var r in ep.GetComponentsInChildren<Renderer>(true))
        {
            Bounds b;
            if (r is MeshRenderer)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                b = mf.sharedMesh.bounds;
            }
            else if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
                b = sk.sharedMesh.bounds;
            else continue;
            all.Add((r, b.size.x * b.size.y * b.size.z));
        }
        // Rank 0 is the largest part, and the index breaks ties. Spawning and setup each call this
        // list, so a rank names the same renderer only where the enemy hierarchy is the same.
        return all.Select((x, i) => (x.r, x.size, i))
                  .OrderByDescending(x => x.size).ThenBy(x => x.i)
                  .Take(8).Select(x => x.r).ToList();
    }

    /// <summary>Ein greifbares Teil eines Gegners als Item erzeugen.</summary>
    internal GameObject SpawnPiece(EnemyParent ep, int rank)
    {
        var parts = PartsOf(ep);
        var item = CrystalItem();
        // Example: an enemy with five meshes has no rank 5, so that call returns null.
        if (item == null || rank >= parts.Count) return null;
        // The piece spawns at the world centre of the part's bounds.
        Vector3 place = parts[rank].bounds.center;

        GameObject go = PhotonNetwork.InRoom
            ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, place, Quaternion.identity)
            : Object.Instantiate(item.prefab.Prefab, place, Quaternion.identity);
        if (go == null) return null;

        SetupPiece(go, ep, rank, place);

        if (PhotonNetwork.InRoom)
        {
            int pieceViewId = go.GetComponent<PhotonView>().ViewID;
            var enemyView = ep.GetComponent<PhotonView>();
            // 0 is sent when the enemy has no PhotonView.
            int enemyViewId = enemyView != null ? enemyView.ViewID : 0;
            PhotonNetwork.RaiseEvent(EvPiece,
                new object[] { pieceViewId, enemyViewId, rank, place.x, place.y, place.z },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        return go;
    }

    /// <summary>Item-Optik, Licht und Collider abschalten, das Gegner-Mesh als Optik einsetzen
    /// und eine passende Hitbox bauen.</summary>
    private static void SetupPiece(GameObject go, EnemyParent ep, int rank, Vector3 spawnAt)
    {
        // An existing SoulPiece makes a repeated setup a no-op. A rank past the part list also
        // returns without changes.
        if (go == null || ep == null || go.GetComponent<SoulPiece>() != null) return;
        var parts = PartsOf(ep);
        if (rank >= parts.Count) return;
        var renderer = parts[rank];

        var sp = go.AddComponent<SoulPiece>();
        sp.enemy = ep;

        // The item's own look is hidden and its lights switched off. All colliders are disabled,
        // but only the solid ones are destroyed.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            if (!(r is ParticleSystemRenderer)) r.enabled = false;
        foreach (var l in go.GetComponentsInChildren<Light>(true))
            l.enabled = false;
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            c.enabled = false;
            if (!c.isTrigger) Object.Destroy(c);
        }

        // Versatz des Teils relativ zum Spawnpunkt beibehalten.
        var block = new GameObject("Teil");
        block.transform.SetParent(go.transform, false);
        // Example: part pivot at y 1.0 and spawn point and item both at y 1.3 put the block at y
        // 1.0, where the part was.
        block.transform.position = go.transform.position + renderer.transform.position - spawnAt;
        block.transform.rotation = renderer.transform.rotation;

        Mesh mesh;
        Vector3 scale = Vector3.one;
        if (renderer is SkinnedMeshRenderer sk)
        {
            // A skinned mesh is baked in its current pose with scale included. The new Mesh is
            // stored on the SoulPiece, and the block scale stays one.
            mesh = new Mesh();
            sk.BakeMesh(mesh, true); // aktuelle Pose
            sp.mesh = mesh;
        }
        else
        {
            // A static mesh is shared, not copied, and carries the part's world scale.
            mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            scale = renderer.transform.lossyScale;
        }
        block.transform.localScale = scale;

        var mf = block.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = block.AddComponent<MeshRenderer>();
        mr.sharedMaterials = renderer.sharedMaterials;

        var pgo = go.GetComponent<PhysGrabObject>();
        int layer = go.layer;
        foreach (var pgc in go.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            layer = pgc.gameObject.layer;
            Object.Destroy(pgc);
        }
        var hit = new GameObject("TeilHitbox");
        hit.tag = "Phys Grab Object";
        hit.layer = layer;
        hit.transform.SetParent(go.transform, false);
        hit.AddComponent<PhysGrabObjectCollider>().colliderID = 0;
        var box = hit.AddComponent<BoxCollider>();
        if (pgo != null) { pgo.colliders.Clear(); pgo.colliders.Add(hit.transform); }
        // Groesse aus den skalierten Mesh-Bounds, mindestens 0.14 m je Achse.
        Vector3 sz = Vector3.Scale(mesh.bounds.size, scale);
        // Example: scaled bounds of 0.05 × 0.3 × 0.1 become 0.14 × 0.3 × 0.14.
        sz = Vector3.Max(new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z)), Vector3.one * 0.14f);
        // Mitte: Mesh-Mitte des Teils relativ zum Spawnpunkt.
        Vector3 worldAt = renderer.transform.TransformPoint(mesh.bounds.center);
        box.size = sz;
        // The box centre is the part's mesh centre, offset the same way as the block. It is
        // converted into the item's local space.
        box.center = go.transform.InverseTransformPoint(go.transform.position + (worldAt - spawnAt));
        Physics.SyncTransforms();

        var attrs = go.GetComponent<ItemAttributes>();
        if (attrs != null)
        {
            // The name is the enemy name plus a suffix picked by L.T.
            string nm = ep.enemyName + L.T(" (Teil)", " part");
            Acc.Set(attrs, "itemName", nm);
            Acc.Set(attrs, "cachedItemName", nm);
        }

        var pgrab = go.GetComponent<PhysGrabObject>();
        if (ItemManager.instance != null && pgrab != null)
            ItemManager.instance.powerCrystals.Remove(pgrab);

        ShatterEffect.IgnorePlayers(go);
    }

    // ---- Zerbrechen ------------------------------------------------------------

    public static void RequestBreak(SoulCrystal crystal)
    {
        var view = crystal.GetComponent<PhotonView>();
        // A client in a room only asks the master client, sending the view ID. Nothing happens
        // locally, and nothing is sent if there is no view. The host and singleplayer break
        // directly.
        if (PhotonNetwork.InRoom && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (view != null)
                PhotonNetwork.RaiseEvent(EvBreak, new object[] { view.ViewID },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            return;
        }
        Instance?.HostBreak(crystal);
    }

    private void HostBreak(SoulCrystal crystal)
    {
        // The broken flag stops a second request for the same crystal from playing a second
        // effect.
        if (crystal == null || crystal.broken) return;
        crystal.broken = true;

        Vector3 at = crystal.transform.position; // Ort des Zerbrechens
        // Wirkungsort in der echten Welt.
        Vector3 act = DreamWorld.ToReal(at);
        // The same seed goes to the local SoulEffects.Play and into the event, so every player
        // gets the same value.
        int seed = Random.Range(1, int.MaxValue);
        int actorA = -1, actorB = -1;
        // Only Switch crystals pick actors. The flag passed in is true when ToReal left the
        // position unchanged.
        if (crystal.type == SoulType.Switch) SwitchEffects.Pick(crystal, act == at, out actorA, out actorB);

        Plugin.Log.LogInfo($"[SelteRel][SOUL] zerbrochen: {crystal.type} bei {at}" +
            (act != at ? $" (wirkt in der echten Welt bei {act})" : ""));

        // Payload order: type, effect point xyz, seed, break point xyz, actorA, actorB. OnEvent
        // reads these indices.
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EvEffect,
                new object[] { (int)crystal.type, act.x, act.y, act.z, seed, at.x, at.y, at.z, actorA, actorB },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

        SoulSounds.Break(at);
        // Only the host reports a broken Unknown crystal inside the out-of-body area to BossState.
        if (crystal.type == SoulType.Unknown && OutOfBodyController.Contains(at))
            BossState.Instance.HostCrystalBroken();
        SoulEffects.Play(crystal.type, act, seed, at, actorA, actorB);

        // The PhysGrabObject handles removal when present. Otherwise the object is simply
        // destroyed.
        var pgo = crystal.GetComponent<PhysGrabObject>();
        if (pgo != null) pgo.DestroyPhysGrabObject();
        else Destroy(crystal.gameObject);
    }

    // ---- Events -----------------------------------------------------------------

    public void OnEvent(EventData e)
    {
        // Nur Meldungen vom Master-Client annehmen.
        bool fromHost = PhotonNetwork.MasterClient != null && e.Sender == PhotonNetwork.MasterClient.ActorNumber;

        // Setup events from the host are queued with an eight-second deadline. Update applies them
        // once the view exists.
        if (e.Code == EvSetup && fromHost)
        {
            var d = (object[])e.CustomData;
            pending.Add(((int)d[0], (SoulType)(int)d[1], (float)d[2], Time.unscaledTime + 8f));
        }
        else if (e.Code == EvBreak && PhotonNetwork.IsMasterClient)
        {
            var d = (object[])e.CustomData;
            var pv = PhotonView.Find((int)d[0]);
            if (pv != null) HostBreak(pv.GetComponent<SoulCrystal>());
        }
        else if (e.Code == EvPiece && fromHost)
        {
            var d = (object[])e.CustomData;
            // Piece events are queued the same way, since the piece and the enemy views may both
            // still be missing.
            pendingPieces.Add(((int)d[0], (int)d[1], (int)d[2], new Vector3((float)d[3], (float)d[4], (float)d[5]), Time.unscaledTime + 8f));
        }
        else if (e.Code == EvEffect && fromHost)
        {
            // The sound plays at the break point and the effect at the real-world point. Actor
            // numbers are read only from payloads longer than nine entries, otherwise -1 is used.
            var d = (object[])e.CustomData;
            var at = new Vector3((float)d[5], (float)d[6], (float)d[7]);
            SoulSounds.Break(at);
            SoulEffects.Play((SoulType)(int)d[0], new Vector3((float)d[1], (float)d[2], (float)d[3]),
                (int)d[4], at, d.Length > 9 ? (int)d[8] : -1, d.Length > 9 ? (int)d[9] : -1);
        }
    }
}
