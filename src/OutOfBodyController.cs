using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelteRel;

// Außerkörperlich: der lokale Spieler verlässt seinen Körper und ist dann im roten Boss-Raum
// ("R"), in einem Traumraum ("D:x:z") oder beim Orakel ("O"). Der Körper bleibt für die anderen
// als schlafende Figur mit geschlossenen Augen zurück. Dazu baut die Klasse jede Traumkopie eines
// Moduls für DreamWorld und legt die feste Lage des roten Raums fest.
internal class OutOfBodyController : MonoBehaviour, IOnEventCallback
{
    public static OutOfBodyController Instance;

    // --- gemeinsamer Zustand ---
    public static bool Active, Busy, BlueActive, OracleActive, BossDoorLocked, GuestPulled, EyesForced, Placing;
    public static int BossGuest = -1;
    public static string SpaceKey = "";

    public static bool InOwnRoom => Active && SpaceKey == Red && BossState.Instance.LocalIsBoss;
    public static bool AltarPlaced => altarAt.HasValue;
    public static bool DragOffered => BossState.Instance.LocalIsBoss && BossShop.Instance != null && BossShop.Instance.Has(Ability.Drag);
    // Ganze Sekunden bis zum nächsten Reinziehen, aufgerundet (wie PactPowers.SwapWait).
    public static int DragWait => Mathf.Max(0, Mathf.CeilToInt(pullReady - Time.unscaledTime));

    // Feste Lage des roten Raums, auf allen Clients gleich: weit weg von Level, Traumraster und Orakel.
    // RoomCenter ist die Oberkante des Bodens, TraySpot die Oberkante der Ablage.
    public static readonly Vector3 RoomCenter = new Vector3(-1500f, 300f, -1500f);
    public static readonly Vector3 TraySpot = RoomCenter + new Vector3(-1.3f, 0.95f, -4.0f);
    static readonly Vector3 RoomSpawn = RoomCenter + new Vector3(0f, 0.05f, 3.2f);
    static readonly Vector3 OracleOrigin = new Vector3(-3000f, 300f, -3000f);

    const string Red = "R", Oracle = "O";
    const byte EventRoom = 188;   // Raumbefehle und Gaststatus, Feld 0 = Nachrichtentyp
    const byte EventBody = 189;   // Körper weg {x,y,z} / zurück {}
    const byte MsgPull = 0, MsgFetch = 1, MsgGuest = 2, MsgAltar = 3;
    const float FadeSeconds = 0.3f, PullCooldown = 60f;
    const float DoorWidth = 1.4f, DoorHeight = 2.4f;

    static float pullReady;
    static Vector3? altarAt;          // Altar relativ zu RoomCenter, null = keiner
    static int altarBoss = -1;
    static GameObject preview;
    static DreamRoom shown;
    static readonly Dictionary<int, GameObject> replicas = new Dictionary<int, GameObject>();
    static readonly List<Mesh> baked = new List<Mesh>();
    static int eyesCache = -1, eyesCount = -1;
    static string eyesKeys;

    GameObject areaRoot;              // roter Raum oder Orakel
    Altar altar;
    OracleScene scene;
    readonly List<Light> lamps = new List<Light>();
    Vector3 bodySpot, doorSpot;
    Quaternion bodyAim = Quaternion.identity;
    float fade, roomSince, outSince, denyAt;
    int levelId;
    bool saved, savedFog;
    float savedFar, savedFogStart;

    void Awake()
    {
        Instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    void OnDestroy() => PhotonNetwork.RemoveCallbackTarget(this);

    // ----------------------------------------------------------------
    // Frame
    // ----------------------------------------------------------------

    void Update()
    {
        var bs = BossState.Instance;
        LevelGenerator lg = LevelGenerator.Instance;
        int id = SemiFunc.RunIsLevel() && lg != null ? lg.GetInstanceID() : 0;
        // Neues Level oder kein Level: alles fallen lassen, ohne Teleport (das Spiel setzt neu).
        if (id != levelId) { levelId = id; ResetAll(); }
        // Auch den Ambient-Loop beenden, den ein Platztausch in der echten Welt startet.
        if (SpaceKey != Red) Sounds.Leave();
        // Neuer Boss: der Altar des alten gilt nicht mehr.
        if (bs.BossActor != altarBoss) { altarBoss = bs.BossActor; altarAt = null; BuildAltar(); }
        if (BossGuest >= 0 && SoulPlayers.AvatarOf(BossGuest) == null) BossGuest = -1;

        PlayerAvatar me = PlayerAvatar.instance;
        if (id == 0 || me == null) return;
        var kb = Keyboard.current;
        if (kb != null && Poltergeist.InputFree())
        {
            if (!Active && kb[Plugin.OutOfBodyKey.Value].wasPressedThisFrame) RequestRoom();
            if (kb[Plugin.RedRoomLockKey.Value].wasPressedThisFrame) RequestDoor();
        }
        if (Placing) TickPlacing();
        if (Busy) return;
        if (SpaceKey == Red) TickRoom(me, bs);
        else if (BlueActive) TickDream(me);
        else if (OracleActive && scene != null)
        {
            scene.Tick(me);
            if (scene.Done) Back(bodySpot);
        }
    }

    void LateUpdate()
    {
        if (OracleActive && scene != null) scene.LateTick();
        if (SpaceKey == Red)
        {
            // 1 = Standard dunkel, höher = heller
            float b = Mathf.Max(0f, Plugin.OutOfBodyBrightness.Value);
            for (int i = 0; i < lamps.Count; i++)
                if (lamps[i] != null) lamps[i].intensity = 1.4f * RoomFractures.LightFactor(i) * b;
            if (b > 1f) VanillaLook.Filter(new Color(b, b, b), 1f);
        }
        if (fade > 0f) VanillaLook.Filter(Color.black, fade);
    }

    static bool Alive(PlayerAvatar p) => p != null && !Acc.Get(p, "isDisabled", false);

    static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

    // ----------------------------------------------------------------
    // Übergänge: abblenden, springen, Zustand im selben Frame setzen, aufblenden
    // ----------------------------------------------------------------

    void Enter(Vector3 spawn, string key, Action arrived)
    {
        Busy = true;
        StartCoroutine(Travel(spawn, true, () =>
        {
            SpaceKey = key;
            Active = true;
            arrived();
        }));
    }

    void Back(Vector3 to)
    {
        Busy = true;
        StartCoroutine(Travel(to, false, Clear));
    }

    IEnumerator Travel(Vector3 to, bool enter, Action done)
    {
        for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / FadeSeconds) { fade = t; yield return null; }
        fade = 1f;
        PlayerAvatar me = PlayerAvatar.instance;
        if (me != null)
        {
            if (enter)
            {
                // Körper merken: Stelle, Blick, und der Rückkehrpunkt vor der Stelle (Tür-Variante)
                bodySpot = me.transform.position;
                if (CameraAim.Instance != null) bodyAim = CameraAim.Instance.transform.localRotation;
                Transform view = Camera.main != null ? Camera.main.transform : me.transform;
                Vector3 ahead = bodySpot + Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized;
                doorSpot = Physics.Raycast(ahead + Vector3.up, Vector3.down, out RaycastHit hit, 2.5f, -1, QueryTriggerInteraction.Ignore)
                    ? hit.point + Vector3.up * 0.05f : bodySpot;
                Send(EventBody, new object[] { bodySpot.x, bodySpot.y, bodySpot.z }, ReceiverGroup.Others);
            }
            else
            {
                Send(EventBody, new object[0], ReceiverGroup.Others);
            }
            Teleport(me, to);
            if (!enter && CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(bodyAim, true);
        }
        done();
        yield return new WaitForSecondsRealtime(0.2f);
        for (float t = 1f; t > 0f; t -= Time.unscaledDeltaTime / FadeSeconds) { fade = t; yield return null; }
        fade = 0f;
        Busy = false;
    }

    // Zurück in der echten Welt: alle Bereichsflaggen fallen im selben Frame.
    void Clear()
    {
        if (GuestPulled) Send(EventRoom, new object[] { MsgGuest, LocalActor, false }, ReceiverGroup.All);
        if (scene != null) scene.Dispose();
        scene = null;
        if (areaRoot != null) Destroy(areaRoot);
        areaRoot = null;
        altar = null;
        lamps.Clear();
        if (BlueActive) DreamWorld.HideAll();
        shown = null;
        Restore();
        StopPlacing();
        Active = BlueActive = OracleActive = GuestPulled = BossDoorLocked = false;
        SpaceKey = "";
    }

    void ResetAll()
    {
        StopAllCoroutines();
        Busy = false;
        fade = 0f;
        Clear();
        BossGuest = -1;
    }

    // Kamera und Nebel für Traum/Orakel merken und zurücksetzen
    void Save()
    {
        if (saved) return;
        saved = true;
        savedFog = RenderSettings.fog;
        savedFogStart = RenderSettings.fogStartDistance;
        savedFar = Camera.main != null ? Camera.main.farClipPlane : 70f;
    }

    void Restore()
    {
        if (!saved) return;
        saved = false;
        RenderSettings.fog = savedFog;
        RenderSettings.fogStartDistance = savedFogStart;
        if (Camera.main != null) Camera.main.farClipPlane = savedFar;
    }

    // Bewegt nur den lokalen Spieler, sofort; Blickrichtung bleibt.
    public static void Teleport(PlayerAvatar a, Vector3 pos)
    {
        if (a == null || a != PlayerAvatar.instance) return;
        if (PhysGrabber.instance != null) PhysGrabber.instance.OverrideGrabDisable(0.3f);
        PlayerController pc = PlayerController.instance;
        if (pc != null)
        {
            pc.transform.position = pos;
            if (pc.rb != null) { pc.rb.position = pos; pc.rb.linearVelocity = Vector3.zero; }
        }
        a.transform.position = pos;
        Physics.SyncTransforms();
        PlayerLocalCamera cam = GhostCameraExt.LocalCamera(a);
        if (cam != null) cam.Teleported();
    }

    static void Send(byte code, object[] data, ReceiverGroup to) => Raise(code, data, new RaiseEventOptions { Receivers = to });

    static void SendTo(PlayerAvatar target, object[] data)
    {
        int actor = SoulPlayers.ActorOf(target);
        if (actor >= 0) Raise(EventRoom, data, new RaiseEventOptions { TargetActors = new[] { actor } });
    }

    static void Raise(byte code, object[] data, RaiseEventOptions o)
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(code, data, o, SendOptions.SendReliable);
    }

    // ----------------------------------------------------------------
    // Der rote Raum
    // ----------------------------------------------------------------

    // Taste B / Rad: Boss und Gepakter öffnen den Raum. Hinaus geht es nur durch die Tür.
    public static void RequestRoom()
    {
        var bs = BossState.Instance;
        PlayerAvatar me = PlayerAvatar.instance;
        if (Instance == null || !SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated
            || !Alive(me) || Poltergeist.DebugActive || Active || Busy || bs.BossActor < 0 || bs.Defeated) return;
        if (bs.LocalIsBoss ? bs.Watching || bs.Listening : !bs.LocalIsPacted) return;
        // Abgeschlossen: der Gepakte kommt nicht hinein.
        if (!bs.LocalIsBoss && VoiceRooms.DoorLocked(SoulPlayers.AvatarOf(bs.BossActor))) { Deny(me.transform.position); return; }
        Instance.EnterRoom();
    }

    void EnterRoom()
    {
        Plugin.Log.LogInfo("[SelteRel][OOB] roter Raum" + (GuestPulled ? " (als Gast)" : ""));
        Enter(RoomSpawn, Red, () =>
        {
            BuildRoom();
            Sounds.Enter();
            roomSince = Time.unscaledTime;
            outSince = -1f;
            // Blick zur Rückwand mit dem Computer
            if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(Vector3.back), true);
            if (GuestPulled) Send(EventRoom, new object[] { MsgGuest, LocalActor, true }, ReceiverGroup.All);
        });
    }

    void LeaveRoom(bool door)
    {
        Back(door && Plugin.OutOfBodyReturnAtDoor.Value ? doorSpot : bodySpot);
    }

    // Taste K / Rad: Tür abschließen oder öffnen (nur Boss, nur drinnen). VoiceRooms veröffentlicht bp_lock.
    public static void RequestDoor()
    {
        if (!InOwnRoom) return;
        BossDoorLocked = !BossDoorLocked;
        Synth.Play(Synth.Click(), RoomCenter + new Vector3(0f, 1.2f, 5f), 0.6f, false, BossDoorLocked ? 0.7f : 1f, 16f, false);
    }

    static void Deny(Vector3 at) => Synth.Play(Synth.Knock(0), at, 0.4f, false, 1f, 16f, false);

    void TickRoom(PlayerAvatar me, BossState bs)
    {
        Vector3 rel = me.transform.position - RoomCenter;
        float now = Time.unscaledTime;
        // Kein Boss mehr oder Zeit abgelaufen: alle hinaus (nach dem Halt des dritten Bruchs).
        if (now >= RoomFractures.HoldUntil && (bs.BossActor < 0 || bs.Defeated
            || bs.RoomSeconds > 0f && now - roomSince > bs.RoomSeconds))
        {
            LeaveRoom(false);
            return;
        }
        // An der Tür: hinaus, außer sie ist abgeschlossen und man ist nicht der Boss.
        if (rel.z > 4.4f && Mathf.Abs(rel.x) < DoorWidth * 0.6f && rel.y < DoorHeight)
        {
            if (bs.LocalIsBoss || !VoiceRooms.DoorLocked(SoulPlayers.AvatarOf(bs.BossActor))) { LeaveRoom(true); return; }
            if (now > denyAt) { denyAt = now + 1.5f; Deny(me.transform.position); }
        }
        // Herausgefallen: nach 1 s zurück an den Eingang
        if (Contains(me.transform.position)) outSince = -1f;
        else if (outSince < 0f) outSince = now;
        else if (now - outSince > 1f) { outSince = -1f; Teleport(me, RoomSpawn); }
    }

    public static bool Contains(Vector3 p)
    {
        Vector3 d = p - RoomCenter;
        return Mathf.Abs(d.x) <= 5.4f && Mathf.Abs(d.z) <= 5.4f && d.y >= -0.6f && d.y <= 4.5f;
    }

    // Sichtbarer Raum; die unsichtbare Hülle (Boden, drei Wände, Ablage) baut BossShop für alle.
    void BuildRoom()
    {
        Vector3 c = RoomCenter;
        var bs = BossState.Instance;
        areaRoot = new GameObject("SelteRel_RoterRaum");
        areaRoot.transform.position = c;
        Transform t = areaRoot.transform;
        Material wall = Outline.Solid(new Color(0.2f, 0.015f, 0.02f), 2);
        Material dark = Outline.Solid(new Color(0.08f, 0.005f, 0.01f), 2);
        Block(t, c + new Vector3(0f, -0.05f, 0f), new Vector3(10.8f, 0.1f, 10.8f), dark, false);
        Block(t, c + new Vector3(0f, 4.05f, 0f), new Vector3(10.8f, 0.1f, 10.8f), wall, true);
        Block(t, c + new Vector3(0f, 2f, -5.1f), new Vector3(10.8f, 4f, 0.2f), wall, false);
        Block(t, c + new Vector3(5.1f, 2f, 0f), new Vector3(0.2f, 4f, 10.8f), wall, false);
        Block(t, c + new Vector3(-5.1f, 2f, 0f), new Vector3(0.2f, 4f, 10.8f), wall, false);
        // Türwand an der offenen Seite (+z): links, rechts, Sturz und das Türblatt
        float side = (5.4f - DoorWidth / 2f);
        Block(t, c + new Vector3(-(DoorWidth / 2f + side / 2f), 2f, 5.2f), new Vector3(side, 4f, 0.4f), wall, true);
        Block(t, c + new Vector3(DoorWidth / 2f + side / 2f, 2f, 5.2f), new Vector3(side, 4f, 0.4f), wall, true);
        Block(t, c + new Vector3(0f, (4f + DoorHeight) / 2f, 5.2f), new Vector3(DoorWidth, 4f - DoorHeight, 0.4f), wall, true);
        Block(t, c + new Vector3(0f, DoorHeight / 2f, 5.1f), new Vector3(DoorWidth - 0.1f, DoorHeight, 0.1f), dark, true).name = "Tuer";
        BossComputer.Build(t, c + new Vector3(0f, 0f, -5f), null, 0);
        RoomFractures.Build(t, c, 5f, 4f, DoorWidth, DoorHeight, bs.CrystalBreaks, bs.BossActor);
        for (int i = 0; i < 3; i++)
            lamps.Add(PuzzleKit.Lamp(t, c + new Vector3(-3f + 3f * i, 3.6f, 0.5f), new Color(1f, 0.18f, 0.12f), 9f, 1.4f));
        BuildAltar();
    }

    static GameObject Block(Transform parent, Vector3 pos, Vector3 size, Material mat, bool solid)
    {
        GameObject g = PuzzleKit.Primitive(parent, PrimitiveType.Cube, mat, pos, size);
        if (solid) g.AddComponent<BoxCollider>().size = Vector3.one;
        return g;
    }

    // --- Altar ---

    void BuildAltar()
    {
        if (altar != null) Destroy(altar.gameObject);
        altar = null;
        if (areaRoot != null && SpaceKey == Red && altarAt.HasValue)
            altar = Altar.Build(areaRoot.transform, RoomCenter + altarAt.Value, null, 0);
    }

    public static void StartPlacing()
    {
        if (!InOwnRoom || Instance == null || Instance.areaRoot == null) return;
        StopPlacing();
        Placing = true;
        preview = PuzzleKit.Make(Instance.areaRoot.transform, MeshKit.Ring(0.55f, 0.8f, 0.03f, 32),
            Outline.Solid(new Color(1f, 0.25f, 0.1f), 2), RoomCenter, Quaternion.identity);
    }

    public static void StopPlacing()
    {
        Placing = false;
        if (preview != null) Destroy(preview);
        preview = null;
    }

    public static void RemoveAltar()
    {
        StopPlacing();
        SetAltar(null);
    }

    static void SetAltar(Vector3? at)
    {
        altarAt = at;
        if (Instance != null) Instance.BuildAltar();
        Send(EventRoom, new object[] { MsgAltar, at.HasValue, at.HasValue ? at.Value.x : 0f, at.HasValue ? at.Value.z : 0f }, ReceiverGroup.Others);
    }

    // Vorschau folgt dem Blick auf den Boden; Linksklick stellt auf, Rechtsklick bricht ab.
    void TickPlacing()
    {
        var mouse = Mouse.current;
        Camera cam = Camera.main;
        if (!InOwnRoom || preview == null || cam == null || mouse != null && mouse.rightButton.wasPressedThisFrame) { StopPlacing(); return; }
        Vector3 o = cam.transform.position, f = cam.transform.forward;
        Vector3 p = f.y < -0.05f ? o + f * ((RoomCenter.y - o.y) / f.y) : o + Vector3.ProjectOnPlane(f, Vector3.up).normalized * 2f;
        Vector3 rel = p - RoomCenter;
        rel = new Vector3(Mathf.Clamp(rel.x, -4.1f, 4.1f), 0f, Mathf.Clamp(rel.z, -4.1f, 4.1f));
        // Nicht vor den Computer und nicht in den Türweg
        if (rel.z < -3f && Mathf.Abs(rel.x) < 2.4f) rel.z = -3f;
        if (rel.z > 3.6f && Mathf.Abs(rel.x) < 1.2f) rel.z = 3.6f;
        preview.transform.position = RoomCenter + rel + Vector3.up * 0.02f;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame && !AbilityWheel.PointerBusy)
        {
            StopPlacing();
            SetAltar(rel);
        }
    }

    // --- Gäste: reinziehen (Fremde) und holen (Gepakter) ---

    public static bool CanPull(PlayerAvatar p)
    {
        var owner = p != null && p.photonView != null ? p.photonView.Owner : null;
        return InOwnRoom && DragOffered && BossGuest < 0 && DragWait <= 0 && owner != null && p != PlayerAvatar.instance
            && Alive(p) && !Poltergeist.IsGhost(p) && VoiceRooms.SpaceOf(p).Length == 0
            && SoulPlayers.ActorOf(p) != BossState.Instance.PactedActor && owner.CustomProperties.ContainsKey(Plugin.ModProp);
    }

    public void PullIn(PlayerAvatar target)
    {
        if (!CanPull(target)) return;
        pullReady = Time.unscaledTime + PullCooldown;
        SendTo(target, new object[] { MsgPull });
    }

    public void FetchPact(PlayerAvatar target)
    {
        if (target != null) SendTo(target, new object[] { MsgFetch });
    }

    // Auf dem Client des Gastes: der Boss holt ihn in seinen Raum.
    void Pulled(int sender, bool fetch)
    {
        var bs = BossState.Instance;
        PlayerAvatar me = PlayerAvatar.instance;
        bool ok = sender == bs.BossActor && !bs.LocalIsBoss && (!fetch || bs.LocalIsPacted) && SemiFunc.RunIsLevel()
            && Alive(me) && !Poltergeist.IsGhost(me) && !Poltergeist.DebugActive && !Active && !Busy;
        if (!ok)
        {
            // Wer schon Gast ist, bleibt es: keine Absage, die seinen Platz leert.
            if (!GuestPulled) Send(EventRoom, new object[] { MsgGuest, LocalActor, false }, ReceiverGroup.All);
            return;
        }
        GuestPulled = true;
        EnterRoom();
    }

    public void OnEvent(EventData e)
    {
        if (e.Code == EventBody) { Body(e.Sender, e.CustomData as object[]); return; }
        if (e.Code != EventRoom || !(e.CustomData is object[] d) || d.Length == 0) return;
        var bs = BossState.Instance;
        switch ((byte)d[0])
        {
            case MsgPull:
            case MsgFetch:
                Pulled(e.Sender, (byte)d[0] == MsgFetch);
                break;
            case MsgGuest:
                int actor = (int)d[1];
                if (e.Sender != actor) break;
                if ((bool)d[2]) BossGuest = actor;
                else if (BossGuest == actor) BossGuest = -1;
                else if (bs.LocalIsBoss) pullReady = 0f;   // abgelehnt: Abklingzeit zurück
                break;
            case MsgAltar:
                if (e.Sender != bs.BossActor) break;
                altarAt = (bool)d[1] ? new Vector3((float)d[2], 0f, (float)d[3]) : (Vector3?)null;
                BuildAltar();
                break;
        }
    }

    // --- Schlafende Figuren der anderen ---

    void Body(int actor, object[] d)
    {
        if (replicas.TryGetValue(actor, out GameObject old) && old != null) Destroy(old);
        replicas.Remove(actor);
        PlayerAvatar a = SoulPlayers.AvatarOf(actor);
        if (d == null || d.Length < 3 || a == null) return;
        Vector3 spot = new Vector3((float)d[0], (float)d[1], (float)d[2]);
        var root = new GameObject("SelteRel_Schlaefer_" + actor);
        replicas[actor] = root;
        var map = new Dictionary<Transform, Transform>();
        // Die Augen sind zu, solange kopiert wird.
        using (Figures.CloseEyes(a))
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>())
                if (Compat.Copyable(r) && !Compat.IsPhantom(r))
                    CopyRenderer(r, Figures.RootOf(r), root.transform, spot - a.transform.position, map);
    }

    public static void ForgetReplicas()
    {
        foreach (GameObject g in replicas.Values) if (g != null) Destroy(g);
        replicas.Clear();
        foreach (Mesh m in baked) if (m != null) Destroy(m);
        baked.Clear();
        // Die Traumwelt wird abgebaut: wer gerade träumt, wird wie beim Levelwechsel zurückgesetzt.
        if (BlueActive && Instance != null) Instance.ResetAll();
        shown = null;
    }

    // Kopiert einen Renderer an seine Weltlage plus offset; gehäutete Meshes werden in der Pose eingebacken.
    static Renderer CopyRenderer(Renderer r, Transform top, Transform parent, Vector3 offset, Dictionary<Transform, Transform> map)
    {
        Mesh mesh;
        Transform t;
        if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
        {
            mesh = new Mesh();
            sk.BakeMesh(mesh, true);
            baked.Add(mesh);
            t = new GameObject(r.name).transform;
            t.SetParent(parent, false);
            t.SetPositionAndRotation(r.transform.position + offset, r.transform.rotation);
        }
        else if (r is MeshRenderer && r.GetComponent<MeshFilter>() is MeshFilter mf && mf != null && mf.sharedMesh != null)
        {
            mesh = mf.sharedMesh;
            t = Figures.Chain(r.transform, top, parent, offset, map);
        }
        else return null;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var copy = t.gameObject.AddComponent<MeshRenderer>();
        copy.sharedMaterials = r.sharedMaterials;
        copy.shadowCastingMode = r.shadowCastingMode;
        return copy;
    }

    // ----------------------------------------------------------------
    // Augen zu
    // ----------------------------------------------------------------

    // Index der Augen-zu-Mimik: fest eingestellt oder per Schlüsselwort im Namen; -1 = keine.
    public static int EyesClosedIndex(PlayerAvatar a)
    {
        var list = a != null && a.playerExpression != null ? a.playerExpression.expressions : null;
        if (list == null) return -1;
        int fixedIndex = Plugin.OutOfBodyEyesIndex.Value;
        if (fixedIndex >= 0 && fixedIndex < list.Count) return fixedIndex;
        string keys = Plugin.OutOfBodyEyesKeywords.Value ?? "";
        if (keys == eyesKeys && list.Count == eyesCount) return eyesCache;
        eyesKeys = keys;
        eyesCount = list.Count;
        eyesCache = -1;
        string[] words = keys.Split(',').Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).ToArray();
        int best = 0;
        for (int i = 0; i < list.Count; i++)
        {
            string name = (Acc.Get<string>(list[i], "name", null) ?? "").ToLowerInvariant();
            // Einmal pro Sitzung alle Namen ins Log, damit man den Index einstellen kann.
            if (!Plugin.OutOfBodyLoggedNames) Plugin.Log.LogInfo("[SelteRel][EXPR] " + i + ": " + name);
            int hits = words.Count(w => name.Contains(w));
            // Index 0 ist die neutrale Mimik; bei Gleichstand gewinnt der erste.
            if (i >= 1 && hits > best) { best = hits; eyesCache = i; }
        }
        Plugin.OutOfBodyLoggedNames = true;
        return eyesCache;
    }

    // ----------------------------------------------------------------
    // Traum
    // ----------------------------------------------------------------

    bool CanLeaveBody(PlayerAvatar me) => SemiFunc.RunIsLevel() && Alive(me) && !Poltergeist.DebugActive && !Active && !Busy;

    public void StartDream()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (!DreamWorld.Ready || !CanLeaveBody(me)) return;
        DreamRoom room = null;
        var rooms = me.RoomVolumeCheck != null ? me.RoomVolumeCheck.CurrentRooms : null;
        if (rooms != null)
            foreach (RoomVolume v in rooms)
                if (room == null && v != null && v.Module != null) room = DreamWorld.Get(v.Module);
        if (room == null) room = DreamWorld.Rooms.FirstOrDefault(r => r.fallback.Contains(me.transform.position));
        if (room != null) EnterDream(room, me.transform.position);
    }

    public bool StartDreamAt(Vector3 p, Module anchor)
    {
        DreamRoom room = anchor != null ? DreamWorld.Get(anchor) : null;
        if (!DreamWorld.Ready || room == null || !CanLeaveBody(PlayerAvatar.instance)) return false;
        EnterDream(room, p);
        return true;
    }

    static string KeyOf(DreamRoom r) =>
        "D:" + Mathf.RoundToInt(r.module.transform.position.x) + ":" + Mathf.RoundToInt(r.module.transform.position.z);

    void EnterDream(DreamRoom room, Vector3 real)
    {
        Plugin.Log.LogInfo("[SelteRel][DREAM] Traum in " + KeyOf(room));
        Enter(real + room.offset + Vector3.up * 0.05f, KeyOf(room), () =>
        {
            BlueActive = true;
            shown = room;
            outSince = -1f;
            Save();
            DreamWorld.Show(room);
        });
    }

    public void WakeUp()
    {
        if (!BlueActive || Busy) return;
        Plugin.Log.LogInfo("[SelteRel][DREAM] aufwachen");
        Back(bodySpot);
    }

    // Je Frame im Traum: sichtbarer Raum und Schlüssel folgen dem Spieler, Licht und Nebel dem Nachtmahr.
    void TickDream(PlayerAvatar me)
    {
        Vector3 pos = me.transform.position;
        DreamRoom at = DreamWorld.RoomAt(pos);
        if (at != null && at != shown && at.module != null)
        {
            shown = at;
            SpaceKey = KeyOf(at);
            DreamWorld.Show(at);
        }
        // Aus dem Raum gefallen oder außerhalb jedes Raums: nach 1 s aufwachen
        bool lost = at == null || shown == null || pos.y < shown.fallback.min.y + shown.offset.y - 4f;
        if (!lost) outSince = -1f;
        else if (outSince < 0f) outSince = Time.unscaledTime;
        else if (Time.unscaledTime - outSince > 1f) { WakeUp(); return; }
        if (shown == null) return;
        float dim = PuzzleKit.Dark ? 0.1f : 1f;
        for (int i = 0; i < shown.lights.Count && i < shown.intensity.Count; i++)
            if (shown.lights[i] != null)
                shown.lights[i].intensity = shown.intensity[i] * Nightmare.LightFactor(shown.lights[i].transform.position, i) * dim;
        // Der Nebel beginnt näher, je näher der Nachtmahr ist.
        RenderSettings.fogStartDistance = savedFogStart * Nightmare.FogFactor;
    }

    // Traumkopie eines Moduls: Renderer und Lichter versteckt (DreamWorld.Show schaltet sie), Kollision aktiv.
    public static DreamRoom BuildForDream(Module m, Transform worldRoot, Vector3 offset, RoomVolume[] volumes)
    {
        var room = new DreamRoom { module = m, offset = offset };
        var go = new GameObject("Traumraum");
        go.transform.SetParent(worldRoot, false);
        room.root = go.transform;
        try
        {
            var map = new Dictionary<Transform, Transform>();
            bool any = false;
            Bounds b = new Bounds(m.transform.position, new Vector3(10f, 4f, 10f));
            foreach (Renderer r in m.GetComponentsInChildren<Renderer>())
            {
                if (!Compat.Copyable(r) || Figures.RootOf(r) != null || Dynamic(r)) continue;
                Renderer copy = CopyRenderer(r, m.transform, room.root, offset, map);
                if (copy == null) continue;
                copy.enabled = false;
                room.renderers.Add(copy);
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            foreach (Collider c in m.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || Dynamic(c)) continue;
                if (c is MeshCollider mc && mc.sharedMesh != null)
                    CollisionCopy.Add(Figures.Chain(c.transform, m.transform, room.root, offset, map).gameObject, mc);
                else if (c is BoxCollider bc)
                {
                    var box = Figures.Chain(c.transform, m.transform, room.root, offset, map).gameObject.AddComponent<BoxCollider>();
                    box.center = bc.center;
                    box.size = bc.size;
                    box.sharedMaterial = bc.sharedMaterial;
                }
                else
                {
                    // andere Formen: Quader in Weltgröße
                    var g = new GameObject(c.name + "_col");
                    g.layer = c.gameObject.layer;
                    g.transform.SetParent(room.root, false);
                    g.transform.position = c.bounds.center + offset;
                    g.AddComponent<BoxCollider>().size = c.bounds.size;
                }
            }
            CollisionCopy.Verify(room.root, offset);
            foreach (Light l in m.GetComponentsInChildren<Light>())
            {
                if (!l.enabled || Dynamic(l)) continue;
                var copy = Figures.Chain(l.transform, m.transform, room.root, offset, map).gameObject.AddComponent<Light>();
                copy.type = l.type;
                copy.color = l.color;
                copy.range = l.range;
                copy.intensity = l.intensity;
                copy.shadows = LightShadows.None;
                copy.enabled = false;
                room.lights.Add(copy);
                room.intensity.Add(l.intensity);
            }
            foreach (RoomVolume v in volumes)
                if (v != null && v.Module == m) room.volumes.AddRange(v.GetComponentsInChildren<Collider>());
            // Ausdehnung in echten Koordinaten: Renderer, sonst Raumvolumen, sonst 10x4x10
            if (!any)
                foreach (Collider c in room.volumes)
                    if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
            room.fallback = b;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[SelteRel][DREAM] Raumkopie unvollständig: " + ex.Message);
        }
        return room;
    }

    // Bewegliches (Wertsachen, Türen), Spieler und fremde Trugbilder werden nicht kopiert.
    static bool Dynamic(Component c) => c.GetComponentInParent<PhysGrabObject>() != null || Compat.IsPhantom(c);

    // ----------------------------------------------------------------
    // Orakel
    // ----------------------------------------------------------------

    public bool StartOracle(int rank = 0)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        // Erst wenn die Gabe des letzten Besuchs übergeben ist, sonst löscht das neue Angebot sie.
        if (!CanLeaveBody(me) || OracleGifts.GiftDue) return false;
        OracleGifts.VisitRank = Mathf.Clamp(rank, 0, 3);
        Transform view = Camera.main != null ? Camera.main.transform : me.transform;
        Vector3 look = Vector3.ProjectOnPlane(view.forward, Vector3.up);
        look = look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward;
        areaRoot = new GameObject("SelteRel_Orakel");
        scene = OracleScene.Build(areaRoot.transform, OracleOrigin, look);
        Plugin.Log.LogInfo("[SelteRel][ORAKEL] Besuch, Rang " + OracleGifts.VisitRank);
        Enter(scene.Spawn, Oracle, () =>
        {
            OracleActive = true;
            // Kuppel, Sterne und Mond liegen 88-160 m weit: weiter sehen, kein Nebel
            Save();
            RenderSettings.fog = false;
            if (Camera.main != null) Camera.main.farClipPlane = Mathf.Max(350f, savedFar);
            if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(look), true);
        });
        return true;
    }
}
