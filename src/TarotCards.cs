/*
 * Turns power-crystal items into tarot cards of rank 1 to 3, which defeated enemies can drop and
 * players use to start the oracle. A Harmony patch on EnemyParent.Despawn notices when a despawn
 * produced a valuable and lets the host roll a drop. SpawnCard then instantiates the crystal
 * prefab, and Apply restyles and rewires it. An event sends the ViewID and rank to the other
 * clients, and they apply the same changes once that view exists locally. A TarotCard on the held
 * item watches the interact key, starts the oracle locally and asks the host to consume the card;
 * TarotArt paints and caches the textures.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelteRel;

/// <summary>
/// Tarotkarten: Kraftkristall-Basisitem mit drei Fronten (Rang 1-3, römisch
/// benannt) und einheitlicher Rückseite. Besiegte Gegner lassen mit etwas Glück
/// eine fallen — der Rang folgt allein der Gegnerklasse (klein 1, mittel 2,
/// groß 3). Benutzen = in der Hand halten und Aktionstaste: startet das Orakel,
/// die Karte wird dabei verbraucht.
/// </summary>
internal class TarotCards : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// One Photon event code carries every message here, and the first array element selects the
    /// message type.
    /// </summary>
    public const byte Ev = 174;
    internal const int MsgSetup = 0, MsgUse = 1, MsgGift = 2, MsgGoal = 3;

    /// <summary>
    /// Set in Awake and cleared only by the same instance, so TarotCard and the despawn patch reach
    /// the live component or null.
    /// </summary>
    internal static TarotCards Instance;
    private void Awake() { Instance = this; PhotonNetwork.AddCallbackTarget(this); }
    private void OnDestroy() { PhotonNetwork.RemoveCallbackTarget(this); if (Instance == this) Instance = null; }

    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Setup messages waiting for their PhotonView, each holding the view ID, the rank and an
    /// unscaled-time deadline after which it is dropped.
    /// </summary>
    private readonly List<(int, int, float)> pending = new();

    /// <summary>
    /// Indexed directly by rank, so index 0 is never shown.
    /// </summary>
    private static readonly string[] Numerals = { "", "I", "II", "III" };

    /// <summary>Höchstens zwei Karten pro Level; der Zähler läuft gegen den
    /// Levelstand — blieben zwei Level ohne Karte, ist die erste im nächsten
    /// garantiert. Nur der Master würfelt.</summary>
    private int levelId;
    /// <summary>
    /// Cards dropped in the current level, reset on each level change and checked against
    /// MaxPerLevel.
    /// </summary>
    private int dropped;
    /// <summary>
    /// levelsCompleted as seen at the last level change; a lower value later means a new run
    /// started.
    /// </summary>
    private int lastLevels = -1;
    private static int levelsWithout;

    /// <summary>
    /// Host only. It rolls against chance = min(0.45, TarotChance + 0.05 × the team's CardReader
    /// level), e.g. 0.2 with level 3 gives 0.35. Once levelsWithout reaches 2, the first roll of a
    /// level succeeds without dice.
    /// </summary>
    internal void HostEnemyDropped(EnemyParent ep, Vector3 at)
    {
        if (!Host || !Plugin.TarotEnabled.Value || dropped >= MaxPerLevel) return;
        float chance = Mathf.Min(0.45f, Plugin.TarotChance.Value + 0.05f *
            OracleGifts.TeamLevel(OracleUp.CardReader));
        bool lucky = levelsWithout >= 2 && dropped == 0;
        float roll = UnityEngine.Random.value;
        if (!lucky && roll >= chance) return;
        // Rank depends only on difficulty: Big gives 3, Medium 2, anything else 1.
        int rank = ep.difficulty == EnemyParent.Difficulty.Big ? 3
            : ep.difficulty == EnemyParent.Difficulty.Medium ? 2 : 1;
        dropped++;
        Plugin.Log.LogInfo($"[SelteRel][TAROT] {ep.enemyName} lässt eine Karte fallen: Rang {rank}" +
            (lucky ? " (Garantie)" : $" (Wurf {roll:0.00} < {chance:0.00})"));
        SpawnCard(at + Vector3.up * 0.3f, rank);
    }

    private const int MaxPerLevel = 2;

    private void Update()
    {
        // Runs backwards so RemoveAt skips nothing. Each setup is applied once its view exists
        // locally, or discarded after its deadline.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var p = pending[i];
            var pv = PhotonView.Find(p.Item1);
            if (pv != null) { Apply(pv.gameObject, p.Item2); pending.RemoveAt(i); }
            else if (Time.unscaledTime > p.Item3) pending.RemoveAt(i);
        }

        // Level bookkeeping and the test key only run inside a level.
        if (!SemiFunc.RunIsLevel()) return;
        var level = LevelGenerator.Instance;
        // The LevelGenerator's instance ID identifies the current level, with 0 standing for none.
        int lid = level != null ? level.GetInstanceID() : 0;
        // A drop in levelsCompleted means a new run, so the streak resets. Otherwise the level
        // just left resets the streak if it dropped a card, or adds one to it. The very first
        // level is skipped because levelId is still 0. After two card-less levels, levelsWithout
        // is 2.
        if (lid != levelId)
        {
            int levels = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            if (levels < lastLevels) levelsWithout = 0;
            else if (levelId != 0) levelsWithout = dropped > 0 ? 0 : levelsWithout + 1;
            lastLevels = levels;
            levelId = lid; dropped = 0;
        }

        var kb = Keyboard.current;
        bool typing = ChatManager.instance != null && !ChatManager.instance.StateIsInactive();
        // Test spawn runs only on the host, in test mode, and not while chat is open.
        if (Host && kb != null && !typing && Plugin.TestMode &&
            kb[Plugin.TarotTestKey.Value].wasPressedThisFrame && PlayerAvatar.instance != null)
        {
            var avatar = PlayerAvatar.instance;
            testRank = (testRank % 3) + 1; // 1, 2, 3 reihum — alle drei zum Prüfen
            SpawnCard(avatar.transform.position + avatar.transform.forward * 1.2f + Vector3.up, testRank);
        }
    }

    private int testRank;

    /// <summary>Host: eine Karte in die Welt legen (PhysGrabObject mit Netz-View).</summary>
    internal GameObject SpawnCard(Vector3 pos, int rank)
    {
        // The card reuses the power-crystal prefab. In a room it is a room object, owned by the
        // room rather than a player; offline it is a plain local instance.
        var crystal = SoulCrystals.CrystalItem();
        if (crystal == null) { Plugin.Log.LogWarning("[SelteRel][TAROT] kein Power-Crystal-Item gefunden"); return null; }
        var go = PhotonNetwork.InRoom
            ? PhotonNetwork.InstantiateRoomObject(crystal.prefab.ResourcePath, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f))
            : Instantiate(crystal.prefab.Prefab, pos, Quaternion.identity);
        if (go == null) return null;
        // The host applies the look right away; other clients apply it when MsgSetup reaches them.
        Apply(go, rank);
        var rb = go.GetComponent<Rigidbody>();
        // A random upward kick makes the card pop out at the drop point.
        if (rb != null) rb.AddForce(Vector3.up * 2f + UnityEngine.Random.insideUnitSphere, ForceMode.VelocityChange);
        // Only Others receive the setup, since the host has already applied it.
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(Ev, new object[] { MsgSetup, go.GetComponent<PhotonView>().ViewID, rank },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        return go;
    }

    internal static string RankName(int rank) => L.T("Tarotkarte ", "Tarot Card ") + Numerals[Mathf.Clamp(rank, 1, 3)];

    /// <summary>Optik + Benutzbarkeit auf dem Basiskristall-Körper, der Gameplay-Kern bleibt vanilla.</summary>
    private void Apply(GameObject go, int rank)
    {
        // An existing TarotCard means the object is already converted, so a repeated setup changes
        // nothing.
        if (go.GetComponent<TarotCard>() != null) return;
        var card = go.AddComponent<TarotCard>();
        card.rank = rank;

        // Die Kugel unsichtbar, dafür eine Karte samt kleinem Schein.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            if (r is not ParticleSystemRenderer) r.enabled = false;
        // Particle renderers were left enabled above, but their systems are switched off here by
        // deactivating their objects; all original lights go out too.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;

        var cols = go.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToList();
        // The visual center is the merged bounds of all enabled solid colliders, or the root
        // position when there are none.
        var center = cols.Count > 0 ? cols.Aggregate(cols[0].bounds, (b, c) => { b.Encapsulate(c.bounds); return b; }).center : go.transform.position;
        var holder = new GameObject("TarotOptik").transform;
        holder.SetParent(go.transform, false);
        holder.position = center;
        // Parentscale rausdividieren, sonst wird die tragbare Karte riesig.
        var gs = go.transform.lossyScale;
        // The 1e-4 floor avoids dividing by zero. A parent scale of 2 gives the holder 0.5, so the
        // card keeps its 0.16 × 0.27 size in world units.
        holder.localScale = new Vector3(1f / Mathf.Max(1e-4f, gs.x), 1f / Mathf.Max(1e-4f, gs.y), 1f / Mathf.Max(1e-4f, gs.z));

        // A thin gold-tinted cube forms the card body; its collider is removed so only the
        // FitHitbox box collides.
        var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(plate.GetComponent<Collider>());
        plate.transform.SetParent(holder, false);
        plate.transform.localScale = new Vector3(0.16f, 0.27f, 0.008f);
        plate.GetComponent<MeshRenderer>().sharedMaterial = ShadowStyle.Lit(new Color(0.85f, 0.65f, 0.30f), 0.6f, 0.8f);

        // Faces sit 0.0045 from the center, just outside the plate's half depth of 0.004, so they
        // show in front of it. The back is turned 180° to face the other way.
        Face(holder, TarotArt.Front(rank), new Vector3(0f, 0f, -0.0045f), Quaternion.identity, 0.16f, 0.27f);
        Face(holder, TarotArt.Back(), new Vector3(0f, 0f, 0.0045f), Quaternion.Euler(0f, 180f, 0f), 0.16f, 0.27f);

        var lightGo = new GameObject("Schein");
        lightGo.transform.SetParent(holder, false);
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.8f, 0.45f);
        // Higher ranks glow further and brighter: rank 1 gives range 1.5 and intensity 0.9, rank 3
        // gives 2.1 and 1.5.
        light.range = 1.2f + 0.3f * rank;
        light.intensity = 0.6f + 0.3f * rank;
        light.shadows = LightShadows.None;
        Vfx.Motes(light.transform, new Color(1f, 0.85f, 0.55f), 0.18f);

        // The box depth of 0.03 is thicker than the 0.008 plate, so the grab box is slightly
        // larger than the visible card.
        FitHitbox(go, holder, new Vector3(0.16f, 0.27f, 0.03f));

        var attrs = go.GetComponent<ItemAttributes>();
        if (attrs != null)
        {
            Acc.Set(attrs, "itemName", RankName(rank));
            Acc.Set(attrs, "cachedItemName", RankName(rank));
            attrs.icon = TarotArt.Icon(rank);
        }
        // Kein Kraftkristall mehr: aus der Kristallliste des ItemManagers nehmen.
        var pgoItem = go.GetComponent<PhysGrabObject>();
        if (ItemManager.instance != null && pgoItem != null) ItemManager.instance.powerCrystals.Remove(pgoItem);
        // Kein Zerbrechen beim Aufprall: unzerstörbar.
        var det = go.GetComponentInChildren<PhysGrabObjectImpactDetector>();
        if (det != null)
        {
            det.destroyDisable = true;
            Acc.Set(det, "isIndestructible", true);
        }

        // Tragbar: ItemEquippable nachrüsten (RPC-Cache der PhotonView auffrischen),
        // Aktionstaste zum Benutzen.
        var eq = go.GetComponent<ItemEquippable>();
        // Added only when missing, so a prefab that already has one keeps it.
        if (eq == null)
        {
            eq = go.AddComponent<ItemEquippable>();
            // A layer mask of −1 includes every layer.
            eq.ObstructionLayers = (LayerMask)(-1);
            var view = go.GetComponent<PhotonView>();
            if (view != null) view.RefreshRpcMonoBehaviourCache();
        }
        eq.ItemIcon = TarotArt.Icon(rank);
        Plugin.Log.LogInfo("[SelteRel][TAROT] " + RankName(rank) + " bereit");
    }

    /// <summary>
    /// Each face is a collider-less quad scaled to 97 % of the card, so the plate's gold edge shows
    /// around it. With the standard shader it gets gloss plus an emission map of the same texture,
    /// which keeps the art visible in the dark. Otherwise it uses Sprites/Default without those
    /// settings. Every call creates its own material.
    /// </summary>
    private static void Face(Transform parent, Texture2D tex, Vector3 pos, Quaternion rot, float w, float h)
    {
        var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.Destroy(q.GetComponent<Collider>());
        q.transform.SetParent(parent, false);
        q.transform.localPosition = pos;
        q.transform.localRotation = rot;
        q.transform.localScale = new Vector3(w * 0.97f, h * 0.97f, 1f);
        var mat = new Material(ShadowStyle.StandardShader != null ? ShadowStyle.StandardShader : Shader.Find("Sprites/Default")) { mainTexture = tex, name = "SelteRel_Tarot" };
        if (ShadowStyle.StandardShader != null)
        {
            mat.SetFloat("_Glossiness", 0.55f);
            mat.EnableKeyword("_EMISSION");
            mat.SetTexture("_EmissionMap", tex);
            mat.SetColor("_EmissionColor", new Color(0.35f, 0.32f, 0.38f));
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        q.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>
    /// Replaces all solid colliders with one box under the holder. The box takes the layer of the
    /// last removed PhysGrabObjectCollider, or the root's layer if there was none. Colliders are
    /// disabled before Destroy because Destroy takes effect only at the end of the frame. The grab
    /// object's collider list then holds only the new box, and SyncTransforms hands the new
    /// transforms to physics at once.
    /// </summary>
    private static void FitHitbox(GameObject go, Transform holder, Vector3 size)
    {
        var pgo = go.GetComponent<PhysGrabObject>();
        int layer = go.layer;
        foreach (var c in go.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            layer = c.gameObject.layer; Object.Destroy(c);
        }
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) { c.enabled = false; Object.Destroy(c); }
        var hb = new GameObject("TarotHitbox");
        hb.tag = "Phys Grab Object";
        hb.layer = layer;
        hb.transform.SetParent(holder, false);
        hb.AddComponent<PhysGrabObjectCollider>().colliderID = 0;
        hb.AddComponent<BoxCollider>().size = size;
        if (pgo != null) { pgo.colliders.Clear(); pgo.colliders.Add(hb.transform); }
        Physics.SyncTransforms();
    }

    /// <summary>
    /// The host or an offline player consumes directly. A client sends the card's ViewID to the
    /// master instead, and does nothing if the card has no view.
    /// </summary>
    internal void RequestUse(TarotCard card)
    {
        var pv = card.GetComponent<PhotonView>();
        if (!PhotonNetwork.InRoom || Host) HostUse(card);
        else if (pv != null)
            PhotonNetwork.RaiseEvent(Ev, new object[] { MsgUse, pv.ViewID },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    private static void HostUse(TarotCard card)
    {
        // consumed turns a second use request for the same card into a no-op.
        if (card == null || card.consumed) return;
        card.consumed = true;
        Plugin.Log.LogInfo("[SelteRel][TAROT] " + RankName(card.rank) + " benutzt");
        var pv = card.GetComponent<PhotonView>();
        // Clears this view's buffered RPCs before the object goes away.
        if (pv != null && PhotonNetwork.InRoom) PhotonNetwork.RemoveRPCs(pv);
        // Richtig weg — sonst bleibt die Kugel als unsichtbarer Griff liegen.
        var pgo = card.GetComponent<PhysGrabObject>();
        // DestroyPhysGrabObject does the removal when present; a plain Destroy is only the
        // fallback.
        if (pgo != null) { pgo.DestroyPhysGrabObject(); return; }
        Object.Destroy(card.gameObject);
    }

    public void OnEvent(EventData e)
    {
        // Ignores other event codes and any payload that isn't an array with at least two entries.
        if (e.Code != Ev || e.CustomData is not object[] d || d.Length < 2) return;
        // Setup is accepted only from the master client, while use, gift and goal requests run
        // only when this client is master.
        bool fromMaster = PhotonNetwork.MasterClient != null && e.Sender == PhotonNetwork.MasterClient.ActorNumber;
        switch ((int)d[0])
        {
            case MsgSetup:
                // Queued rather than applied, because the room object may not exist here yet;
                // Update applies it within 10 s.
                if (fromMaster) pending.Add(((int)d[1], (int)d[2], Time.unscaledTime + 10f));
                break;
            case MsgUse when PhotonNetwork.IsMasterClient:
                var pv = PhotonView.Find((int)d[1]);
                if (pv != null) HostUse(pv.GetComponent<TarotCard>());
                break;
            case MsgGift when PhotonNetwork.IsMasterClient:
                // Gift receives the whole payload array.
                OracleGifts.HostGift(d);
                break;
            case MsgGoal when PhotonNetwork.IsMasterClient:
                OracleGifts.HostGoal((int)d[1]);
                break;
        }
    }
}

/// <summary>Die Karte selbst: Rang; hält der lokale Spieler sie in der Hand und
/// drückt die Aktionstaste, startet das Orakel und die Karte wird verbraucht.</summary>
internal class TarotCard : MonoBehaviour
{
    public int rank = 1;
    internal bool consumed;
    private PhysGrabObject pgo;
    /// <summary>
    /// Seconds left before another press counts; it only counts down while the local player holds
    /// the card.
    /// </summary>
    private float cooldown;

    private void Start() => pgo = GetComponent<PhysGrabObject>();

    private void Update()
    {
        // Reacts only while the local player holds an unused card.
        if (pgo == null || consumed || !Acc.Get<bool>(pgo, "heldByLocalPlayer")) return;
        cooldown -= Time.deltaTime;
        var pc = PlayerController.instance;
        // Needs input enabled, the cooldown elapsed and the interact key pressed.
        if (pc == null || Acc.Get<float>(pc, "InputDisableTimer") > 0f || cooldown > 0f || !SemiFunc.InputDown(InputKey.Interact)) return;
        // The cooldown is set before the boss and oracle checks, so a refused press also waits one
        // second.
        cooldown = 1f;
        var state = BossState.Instance;
        // A boss player who is watching or listening can't use the card.
        if (state != null && state.LocalIsBoss && (state.Watching || state.Listening)) return;
        var oob = OutOfBodyController.Instance;
        // The card is spent only if the oracle actually started.
        if (oob == null || !oob.StartOracle(rank)) return;
        TarotCards.Instance?.RequestUse(this);
        // Marked consumed locally right away, so further presses do nothing while the host removes
        // it.
        consumed = true;
    }
}

/// <summary>Fängt den Beutefall besiegter Gegner ab: ist beim Despawn eine
/// Wertsache entstanden, darf der Host an derselben Stelle eine Karte würfeln.</summary>
[HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
internal static class TarotDropPatch
{
    /// <summary>
    /// Host only. It records spawnValuableCurrent before Despawn runs, and −1 tells Postfix to
    /// skip.
    /// </summary>
    private static void Prefix(EnemyParent __instance, out int __state)
    {
        __state = -1;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var hp = Health(__instance);
        if (hp != null) __state = Acc.Get<int>(hp, "spawnValuableCurrent");
    }

    /// <summary>
    /// A higher count after Despawn means the despawn produced a valuable, so the host may roll a
    /// card there. The drop point is the enemy's custom valuable spawn, else its center, else the
    /// parent's position. Exceptions are logged, not thrown, so the despawn itself goes on.
    /// </summary>
    private static void Postfix(EnemyParent __instance, int __state)
    {
        if (__state < 0) return;
        try
        {
            var hp = Health(__instance);
            if (hp == null || Acc.Get<int>(hp, "spawnValuableCurrent") <= __state) return;
            var enemy = Acc.Get<Enemy>(__instance, "Enemy");
            var at = enemy != null ? (enemy.CustomValuableSpawnTransform != null ? enemy.CustomValuableSpawnTransform : enemy.CenterTransform) : null;
            TarotCards.Instance?.HostEnemyDropped(__instance, at != null ? at.position : __instance.transform.position);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[SelteRel][TAROT] " + ex.Message); }
    }

    /// <summary>
    /// Returns null when there is no enemy or it has no health, which makes both patch methods do
    /// nothing.
    /// </summary>
    private static EnemyHealth Health(EnemyParent ep)
    {
        var enemy = Acc.Get<Enemy>(ep, "Enemy");
        return enemy != null && Acc.Get<bool>(enemy, "HasHealth") ? Acc.Get<EnemyHealth>(enemy, "Health") : null;
    }
}

/// <summary>Die drei Fronten (Rang 1-3) und die einheitliche Rückseite —
/// im Code gezeichnete Texturen.</summary>
internal static class TarotArt
{
    internal static readonly Color Gold = new(1f, 0.78f, 0.35f);
    /// <summary>
    /// Indexed by rank 1–3 with slot 0 unused. Each texture or sprite is built on first request and
    /// then reused.
    /// </summary>
    private static readonly Texture2D[] fronts = new Texture2D[4];
    private static readonly Sprite[] icons = new Sprite[4];
    private static Texture2D back;
    /// <summary>
    /// Texture size in pixels; Frame measures its border bands in these pixels.
    /// </summary>
    private const int Wd = 160, Ht = 270;

    /// <summary>
    /// Mixes a pixel position into a float fraction, giving repeatable per-pixel noise.
    /// </summary>
    private static float Hash(int x, int y)
    {
        unchecked { var h = x * 374761393 + y * 668265263; h = (h ^ (int)((uint)h >> 13)) * 1274126177; return (uint)(h ^ (int)((uint)h >> 16)) / 4.2949673e9f; }
    }

    private static Color Frame(float u, float v, Color inner)
    {
        // m is the distance to the nearest edge in pixels, e.g. x = 3 gives u·Wd = 3.5. The bands
        // are: under 5 px a shimmering gold border, then 5–7 px a darkened gap, then 7–8.5 px a
        // thin gold line, then the art.
        float m = Mathf.Min(Mathf.Min(u, 1 - u) * Wd, Mathf.Min(v, 1 - v) * Ht);
        if (m < 5f) return Gold * (0.75f + 0.25f * Mathf.Sin(u * 40 + v * 25f));
        if (m < 7f) return inner * 0.4f;
        if (m < 8.5f) return Gold * 0.9f;
        return inner;
    }

    /// <summary>Vorderseite: Nachthimmel mit Sternen, ein Auge mit Strahlenkranz,
    /// darunter der Rang als goldene Striche zwischen zwei Linien.</summary>
    public static Texture2D Front(int rank)
    {
        // Clamped so the cache index stays within 1–3.
        rank = Mathf.Clamp(rank, 1, 3);
        if (fronts[rank] != null) return fronts[rank]!;
        var px = new Color[Wd * Ht];
        for (int y = 0; y < Ht; y++)
        {
            for (int x = 0; x < Wd; x++)
            {
                float u = (x + 0.5f) / Wd, v = (y + 0.5f) / Ht;
                var c = Color.Lerp(new Color(0.05f, 0.02f, 0.14f), new Color(0.16f, 0.06f, 0.30f), v);
                // About 1.5 % of pixels pass the threshold and become stars, with brightness from
                // the hash with swapped coordinates.
                if (Hash(x, y) > 0.985f) c += new Color(0.7f, 0.7f, 0.9f) * Hash(y, x);
                // Auge.
                float half = (u - 0.5f) / 0.34f, thick = (v - 0.6f) / 0.11f;
                // The eye is almond-shaped: band = 1 − half² is 1 at u = 0.5 and 0 at u = 0.16 and
                // 0.84. A pixel is inside when |thick| < band, so the opening narrows toward the
                // corners.
                float band = 1f - half * half;
                // Horizontal offset is weighted by 2.9, which squeezes the round features
                // horizontally.
                float eyeDist = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) * 2.9f + (v - 0.6f) * (v - 0.6f));
                // Strahlenkranz um das Auge.
                float rays = Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.Atan2(v - 0.6f, (u - 0.5f) * 0.6f) * 6f)), 12f)
                    * Mathf.Clamp01(1f - eyeDist / 0.30f) * Mathf.Clamp01((eyeDist - 0.12f) / 0.03f);
                // |sin(6θ)|¹² yields twelve narrow spikes, shown only between eyeDist 0.12
                // (ramping in over 0.03) and 0.30.
                c += Gold * rays * 0.6f;
                if (band > 0f)
                {
                    // ring is the distance from the lid edge; within 0.12 of it the pixel becomes
                    // the gold outline.
                    float ring = Mathf.Abs(Mathf.Abs(thick) - band);
                    if (Mathf.Abs(thick) < band) c = Color.Lerp(new Color(0.9f, 0.88f, 0.8f), c, 0.15f);
                    if (ring < 0.12f && Mathf.Abs(thick) < band + 0.12f) c = Gold;
                }
                float dist = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) * 2.9f + (v - 0.6f) * (v - 0.6f));
                // The iris fills dist < 0.055 and brightens toward the middle; the pupil fills
                // dist < 0.018.
                if (dist < 0.055f) c = Color.Lerp(new Color(0.55f, 0.3f, 1f), new Color(1f, 0.95f, 1f), Mathf.Clamp01(1 - dist / 0.03f));
                if (dist < 0.018f) c = new Color(0.05f, 0f, 0.10f);
                // Rang-Striche darunter, in Gold.
                const float dashWd = 0.035f, gap = 0.075f;
                // The dashes are centered on u = 0.5. Rank 3 gives total = 0.105 + 0.08 = 0.185
                // and left = 0.4075, with 0.035-wide dashes starting at 0.4075, 0.4825 and 0.5575.
                float total = rank * dashWd + (rank - 1) * (gap - dashWd);
                float left = 0.5f - total / 2f;
                if (v > 0.12f && v < 0.24f)
                    for (int i = 0; i < rank; i++)
                    {
                        float dl = left + i * gap;
                        if (u > dl && u < dl + dashWd) c = Gold;
                    }
                // Goldlinien unter und über den Strichen.
                if (v > 0.115f && v < 0.13f || v > 0.23f && v < 0.245f)
                    if (u > left - 0.03f && u < left + total + 0.03f) c = Gold;
                // The color additions above also add alpha, so it is reset to 1.
                c.a = 1f;
                px[y * Wd + x] = Frame(u, v, c);
            }
        }
        // Mipmapped with trilinear filtering and clamped edges; Apply(true) uploads the pixels and
        // builds the mip levels.
        var t = new Texture2D(Wd, Ht, TextureFormat.RGBA32, true)
            { name = "SelteRel_TarotVorne" + rank, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels(px); t.Apply(true);
        return fronts[rank] = t;
    }

    /// <summary>Rückseite für alle: ein goldenes Lichtkreuz vor dem Nebelhimmel.</summary>
    public static Texture2D Back()
    {
        if (back != null) return back;
        var sky = OracleArt.Nebula();
        var px = new Color[Wd * Ht];
        for (int y = 0; y < Ht; y++)
        {
            for (int x = 0; x < Wd; x++)
            {
                float u = (x + 0.5f) / Wd, v = (y + 0.5f) / Ht;
                var c = sky.GetPixelBilinear(0.3f + u * 0.20f, 0.35f + v * 0.30f) * 1.6f;  // Ausschnitt aus dem Nebel, aufgehellt
                float ex = Mathf.Abs(u - 0.5f) * Wd, ey = Mathf.Abs(v - 0.5f) * Ht;          // Abstand zur Mitte in Pixeln
                // Two crossed glow arms, taking the brighter one. The first fades to 0 at 6 px
                // sideways or 37.5 px vertically, the second the other way round, forming a cross
                // centered on the card.
                float glow = Mathf.Max(Mathf.Clamp01(1f - (ex * 0.5f + ey * 0.08f) / 3f), Mathf.Clamp01(1f - (ex * 0.08f + ey * 0.5f) / 3f));
                c += Gold * glow;
                c.a = 1f;
                px[y * Wd + x] = Frame(u, v, c);
            }
        }
        var t = new Texture2D(Wd, Ht, TextureFormat.RGBA32, true)
            { name = "SelteRel_TarotHinten", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels(px); t.Apply(true);
        return back = t;
    }

    public static Sprite Icon(int rank)
    {
        rank = Mathf.Clamp(rank, 1, 3);
        if (icons[rank] != null) return icons[rank]!;
        // The sprite covers the whole front texture, with the pivot in the middle and 100 pixels
        // per unit.
        return icons[rank] = Sprite.Create(Front(rank), new Rect(0, 0, Wd, Ht), new Vector2(0.5f, 0.5f), 100f);
    }
}
