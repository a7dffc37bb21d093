// Stand-in host side of the game (players part): the lobby with its HUD and singletons, one avatar per
// Photon player, game input and the local player's actions. Not a game class; the example and tests drive it.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameHost
{
    public static PlayerAvatar Local;
    public static readonly SortedDictionary<int, PlayerAvatar> Players = new SortedDictionary<int, PlayerAvatar>();
    public static readonly List<string> Calls = new List<string>();   // one-shot effects the game was asked for (glitch, shake, menu sounds, sounds)

    public static PlayerAvatar Player(int actor) => Players.TryGetValue(actor, out var p) && p != null ? p : null;

    public static void StartLobby()
    {
        var sys = Root("Game Systems");
        var gd = sys.AddComponent<GameDirector>();
        foreach (var t in new[] { typeof(InputManager), typeof(MenuManager), typeof(ChatManager), typeof(GameplayManager), typeof(Inventory),
                     typeof(PostProcessing), typeof(CameraGlitch), typeof(CameraTopFade), typeof(CameraZoom), typeof(AudioManager) })
            sys.AddComponent(t);

        var rig = Root("Camera Rig");
        rig.AddComponent<CameraAim>();
        var cam = Child("Main Camera", rig, Vector3.zero);
        cam.tag = "MainCamera";
        gd.MainCamera = cam.AddComponent<Camera>();
        gd.CameraShake = cam.AddComponent<CameraShake>();
        var sc = Root("Spectate Camera").AddComponent<SpectateCamera>();
        sc.MainCamera = gd.MainCamera;
        sc.TopCamera = Child("Top Camera", cam, Vector3.zero).AddComponent<Camera>();
        var ear = Root("Audio Listener");
        ear.AddComponent<AudioListener>();
        var follow = ear.AddComponent<AudioListenerFollow>();
        follow.TargetPositionTransform = follow.TargetRotationTransform = cam.transform;
        AudioManager.instance.AudioListener = follow;

        var hud = Ui("HUD Canvas", null);
        hud.AddComponent<Canvas>();
        hud.AddComponent<HUDCanvas>();
        var energy = Ui("Energy", hud.transform);
        var et = energy.AddComponent<TextMeshProUGUI>();
        et.text = "40";
        et.fontSize = 30f;
        Ui("Energy Icon", energy.transform).AddComponent<Image>();
        energy.AddComponent<EnergyUI>();
        var money = Ui("Currency", hud.transform);
        money.AddComponent<TextMeshProUGUI>().fontSize = 30f;
        money.AddComponent<CurrencyUI>();
        var aim = Ui("Aim", hud.transform);
        aim.AddComponent<Image>();
        aim.AddComponent<Aim>();
        var wheel = Ui("Expression Wheel", hud.transform).AddComponent<PlayerExpressionWheel>();
        wheel.wheelRoot = (RectTransform)Ui("Wheel Root", wheel.transform).transform;
        var truck = Ui("Truck Screen", null).AddComponent<TruckScreenText>();
        truck.textMesh = truck.gameObject.AddComponent<TextMeshProUGUI>();

        Local = AddPlayer(PhotonNetwork.LocalPlayer.ActorNumber, PhotonNetwork.LocalPlayer.NickName);
        PlayerAvatar.instance = Local;
        PhysGrabber.instance = Local.physGrabber;
        var pc = Local.gameObject.AddComponent<PlayerController>();
        pc.playerAvatarScript = Local;
        pc.rb = Local.gameObject.AddComponent<Rigidbody>();
        pc.rb.isKinematic = true;
        pc.rb.useGravity = false;
        CameraAim.Instance.Follow();
    }

    public static PlayerAvatar AddPlayer(int actor, string nick)
    {
        Player owner = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out var pl) ? pl
            : actor == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : new Player(actor, nick);
        var go = Root("Player " + nick);
        var view = go.AddComponent<PhotonView>();
        view.Owner = owner;
        var a = go.AddComponent<PlayerAvatar>();
        a.photonView = view;
        a.playerName = nick;
        a.playerHealth = go.AddComponent<PlayerHealth>();
        a.playerHealth.playerAvatar = a;
        var eye = Child("Eye", go, Vector3.up * 1.5f);
        a.localCamera = eye.AddComponent<PlayerLocalCamera>();
        a.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        a.PlayerVisionTarget.VisionTransform = eye.transform;
        a.spectatePoint = Child("Spectate Point", go, new Vector3(0f, 2.5f, -2f)).transform;
        a.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        a.RoomVolumeCheck.playerAvatar = a;
        a.playerAvatarVisuals = Child("Visuals", go, Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.name = "Mesh";
        body.transform.SetParent(a.playerAvatarVisuals.transform, false);
        body.transform.localPosition = Vector3.up;
        a.playerAvatarVisuals.meshParent = body;
        var voice = Child("Voice", go, Vector3.up * 1.5f);
        a.voiceChat = voice.AddComponent<PlayerVoiceChat>();
        a.voiceChat.playerAvatar = a;
        a.voiceChat.audioSource = Child("Voice Source", voice, Vector3.zero).AddComponent<AudioSource>();
        a.voiceChat.ttsAudioSource = Child("TTS Source", voice, Vector3.zero).AddComponent<AudioSource>();
        a.tumble = Child("Tumble", go, Vector3.zero).AddComponent<PlayerTumble>();
        a.tumble.playerAvatar = a;
        a.physGrabber = go.AddComponent<PhysGrabber>();
        a.physGrabber.playerAvatar = a;
        a.playerExpression = go.AddComponent<PlayerExpression>();
        a.playerExpression.playerAvatar = a;
        Players[actor] = a;
        return a;
    }

    public static void RemovePlayer(int actor)
    {
        if (!Players.TryGetValue(actor, out var p)) return;
        Players.Remove(actor);
        if (p == null) return;
        if (p.playerDeathHead != null) Object.Destroy(p.playerDeathHead.gameObject);
        Object.Destroy(p.gameObject);
    }

    public static void ResetPlayers()
    {
        Players.Clear();
        Local = null;
        Calls.Clear();
        InputManager.ClearInput();
    }

    public static void SetInput(InputKey k, bool held)
    {
        if (held) InputManager.held.Add(k); else InputManager.held.Remove(k);
    }

    public static void TapInput(InputKey k)
    {
        InputManager.held.Add(k);
        InputManager.taps.Add(k);
    }

    public static void Goto(PlayerAvatar p, Vector3 pos)
    {
        p.transform.position = pos;
        var pc = p.GetComponent<PlayerController>();
        if (pc != null) pc.rb.position = pos;
        if (p == Local) CameraAim.Instance.Follow();
    }

    public static void Look(Vector3 target)
    {
        var aim = CameraAim.Instance;
        aim.Follow();
        aim.SetPlayerAim(Quaternion.LookRotation(target - aim.transform.position), true);
    }

    public static void Face(int expression, float weight)
    {
        var e = Local.playerExpression;
        e.faceWeights[expression] = weight;
        foreach (var t in e.inputToggleList)
            if (t.index == expression) t.active = weight > 0f;
    }

    public static void Voice(float loudness) => Local.voiceChat.clipLoudness = loudness;

    public static void Hurt(PlayerAvatar p, int damage) => p.playerHealth.Hurt(damage, false, -1, false);

    public static void Kill(PlayerAvatar p) => p.playerHealth.Hurt(Mathf.Max(1, p.playerHealth.health), true, -1, false);

    public static void Grab(GameObject target)
    {
        var pgo = target.GetComponentInParent<PhysGrabObject>() ?? target.GetComponentInChildren<PhysGrabObject>();
        var col = target.GetComponentInChildren<Collider>();
        if (pgo == null || col == null) return;
        SetInput(InputKey.Grab, true);
        Look(col.bounds.center);
        Vector3 from = CameraAim.Instance.transform.position;
        if (col.Raycast(new Ray(from, (col.bounds.center - from).normalized), out RaycastHit hit, 1000f))
            Local.physGrabber.StartGrabbingPhysObject(hit, pgo);
    }

    public static void Drop()
    {
        SetInput(InputKey.Grab, false);
        Local.physGrabber.ReleaseObject();
    }

    public static void Throw(float speed)
    {
        var g = Local.physGrabber;
        var pgo = g.Held;
        Drop();
        if (pgo != null && pgo.rb != null) pgo.rb.linearVelocity = CameraAim.Instance.transform.forward * speed;
    }

    // The local player puts an item into inventory slot `spot`, or takes the one in a slot out again.
    public static void Equip(ItemEquippable item, int spot) => item.RequestEquip(spot, PhotonNetwork.InRoom ? Local.photonView.ViewID : -1);

    public static ItemEquippable Unequip(int spot)
    {
        var item = Inventory.instance.spots[spot].CurrentItem;
        if (item != null) item.RequestUnequip();
        return item;
    }

    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    static GameObject Child(string name, GameObject parent, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false); else Object.DontDestroyOnLoad(go);
        return go;
    }
}

// Helper of the stand-in game (not a game class): override calls kept with their expiry time and arguments,
// so the game can honour them and the host can read them.
public class TimedOverrides
{
    public readonly Dictionary<string, float> Until = new Dictionary<string, float>();
    public readonly Dictionary<string, object[]> Args = new Dictionary<string, object[]>();
    public void Set(string name, float time, params object[] args) { Until[name] = Time.time + time; Args[name] = args; }
    public bool On(string name) => Until.TryGetValue(name, out var t) && t > Time.time;
    public T Arg<T>(string name, T fallback) => On(name) && Args[name].Length > 0 ? (T)Args[name][0] : fallback;
}
