/*
 * Lets the boss hear and see from the pacted player's eye, and routes voice to the boss. Each
 * frame Update resets state when the client leaves the Photon room and drains or refills a shared
 * link charge. While listening or watching, it also points the audio listener target and an extra
 * camera at the pacted player's vision transform. Harmony patches make the local view query report
 * the watched eye and add the boss to other players' voice targets. They also give items that
 * BossShop marks as mafia items separate handling when their names are fetched or they are removed
 * from the stats.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel;

// Boss hört mit dem Ohr des Gepakten (und die Stimme geht an ihn).
internal class ListenController : MonoBehaviour
{
    /// <summary>
    /// Room status from the previous frame, so ResetAll runs once on leaving a room.
    /// </summary>
    private bool wasInRoom;
    /// <summary>
    /// Follow component whose targets were replaced, stored with its original targets below so they
    /// can be restored.
    /// </summary>
    private AudioListenerFollow patchedFollow;
    private Transform origPos;
    private Transform origRot;
    private Camera watchCam;
    private Transform watchEye;
    /// <summary>
    /// Set when light culling was moved to the watched eye, so it is later handed back to the local
    /// avatar.
    /// </summary>
    private bool lightCullSwapped;
    /// <summary>
    /// Static so that CameraViewPatch can read it without an instance.
    /// </summary>
    public static bool WatchActive;
    public static Vector3 WatchPosition;
    private PlayerAvatar hiddenAvatar;
    /// <summary>
    /// Avatar renderers that were enabled and have been switched off while the camera sits at that
    /// avatar's eye.
    /// </summary>
    private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
    private const float RechargeSeconds = 60f;
    private const float MinUseSeconds = 1f;
    /// <summary>
    /// Link charge from 0 to 1 that both links share. A full charge lasts ListenSeconds of use, and
    /// an empty one refills in 60 s.
    /// </summary>
    private static float charge = 1f;
    private bool insideShown;

    private void Update()
    {
        BossState state = BossState.Instance;
        bool inRoom = PhotonNetwork.InRoom;
        if (wasInRoom && !inRoom)
        {
            state.ResetAll();
        }
        wasInRoom = inRoom;
        TickLimits(state);
        // Both links need a known pacted actor, meaning an actor number of 0 or more.
        ApplyListener(state.LocalIsBoss && state.Listening && state.PactedActor >= 0);
        UpdateWatch(state.LocalIsBoss && state.Watching && state.PactedActor >= 0);
    }

    /// <summary>
    /// Switching listening on needs the Listen ability and no refusal from RefuseLink. It also
    /// needs at least one second of link time, unless watching is already running. A request is
    /// only sent when a pacted actor exists or listening is already on, so switching off passes
    /// those gates.
    /// </summary>
    internal static void ToggleListen()
    {
        BossState state = BossState.Instance;
        if (!state.LocalIsBoss)
        {
            return;
        }
        if (!state.Listening)
        {
            if (!BossShop.Instance.Has(Ability.Listen) || BossShop.Instance.RefuseLink())
            {
                return;
            }
        }
        if (!state.Listening && !state.Watching && LinkEmpty)
        {
            return;
        }
        if (state.Listening || state.PactedActor >= 0)
        {
            state.RequestListening(!state.Listening);
        }
    }

    /// <summary>
    /// Works the same way as ToggleListen, for the Watch ability and the watch camera.
    /// </summary>
    internal static void ToggleWatch()
    {
        BossState state = BossState.Instance;
        if (!state.LocalIsBoss)
        {
            return;
        }
        if (!state.Watching)
        {
            if (!BossShop.Instance.Has(Ability.Watch) || BossShop.Instance.RefuseLink())
            {
                return;
            }
        }
        if (!state.Watching && !state.Listening && LinkEmpty)
        {
            return;
        }
        if (state.Watching || state.PactedActor >= 0)
        {
            state.RequestWatching(!state.Watching);
        }
    }

    /// <summary>
    /// While active and the pacted eye is found, keeps a copy of the main camera, moves light
    /// culling to the eye and hides the avatar's renderers. Otherwise all of this is undone.
    /// LateUpdate moves the camera onto the eye.
    /// </summary>
    private void UpdateWatch(bool active)
    {
        Transform eye = null;
        if (active)
        {
            PlayerAvatar pacted = FindAvatar(BossState.Instance.PactedActor);
            if (pacted != null && pacted.PlayerVisionTarget != null)
            {
                eye = pacted.PlayerVisionTarget.VisionTransform;
            }
        }
        if (eye != null)
        {
            if (watchCam == null)
            {
                Camera main = Camera.main;
                if (main == null)
                {
                    return;
                }
                GameObject go = new GameObject("SelteRel_WatchCam");
                watchCam = go.AddComponent<Camera>();
                watchCam.CopyFrom(main);
                // The higher depth makes it render after the main camera, so its image covers the
                // screen.
                watchCam.depth = main.depth + 1f;
                // A camera that clears only depth or nothing would leave the main image visible,
                // so solid colour is forced.
                if (watchCam.clearFlags == CameraClearFlags.Depth || watchCam.clearFlags == CameraClearFlags.Nothing)
                {
                    watchCam.clearFlags = CameraClearFlags.SolidColor;
                }
                // Untagged, so Camera.main does not resolve to this camera.
                watchCam.tag = "Untagged";
                Plugin.Log.LogInfo("[SelteRel] Zuschau-Kamera aktiv");
            }
            watchEye = eye;
            LightManager lights = LightManager.instance;
            if (lights != null && lights.lightCullTarget != eye)
            {
                SemiFunc.LightManagerSetCullTargetTransform(eye);
                lightCullSwapped = true;
            }
            PlayerAvatar avatar = FindAvatar(BossState.Instance.PactedActor);
            // Renderers are collected again only when the watched avatar changes, and the previous
            // avatar is restored first.
            if (avatar != null && avatar != hiddenAvatar)
            {
                RestoreHiddenAvatar();
                hiddenAvatar = avatar;
                hiddenRenderers.Clear();
                foreach (Renderer renderer in avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.enabled)
                    {
                        hiddenRenderers.Add(renderer);
                    }
                }
            }
            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer)
                {
                    renderer.enabled = false;
                }
            }
        }
        else
        {
            if (watchCam != null)
            {
                Destroy(watchCam.gameObject);
                watchCam = null;
                Plugin.Log.LogInfo("[SelteRel] Zuschau-Kamera aus");
            }
            watchEye = null;
            RestoreHiddenAvatar();
            if (lightCullSwapped)
            {
                if (PlayerAvatar.instance != null)
                {
                    // Light culling goes back to the local avatar's transform.
                    SemiFunc.LightManagerSetCullTargetTransform(PlayerAvatar.instance.transform);
                }
                lightCullSwapped = false;
            }
        }
        // True only when a camera exists and an eye was found this frame.
        WatchActive = watchCam != null && watchEye != null;
        if (WatchActive)
        {
            WatchPosition = watchEye.position;
        }
    }

    private void OnDestroy()
    {
        RestoreHiddenAvatar();
    }

    private void RestoreHiddenAvatar()
    {
        foreach (Renderer renderer in hiddenRenderers)
        {
            if (renderer)
            {
                renderer.enabled = true;
            }
        }
        hiddenRenderers.Clear();
        hiddenAvatar = null;
    }

    /// <summary>
    /// Places the watch camera on the eye each frame and copies the main camera's clip planes,
    /// field of view and culling settings. Occlusion culling is switched off for this camera.
    /// </summary>
    private void LateUpdate()
    {
        TickInsideJob();
        if (watchCam != null && watchEye != null)
        {
            watchCam.transform.SetPositionAndRotation(watchEye.position, watchEye.rotation);
            Camera main = Camera.main;
            if (main != null)
            {
                watchCam.farClipPlane = main.farClipPlane;
                watchCam.nearClipPlane = main.nearClipPlane;
                watchCam.fieldOfView = main.fieldOfView;
                watchCam.cullingMask = main.cullingMask;
                watchCam.layerCullDistances = main.layerCullDistances;
                watchCam.layerCullSpherical = main.layerCullSpherical;
                watchCam.useOcclusionCulling = false;
            }
        }
    }

    /// <summary>
    /// For example, a charge of 0.5 with ListenSeconds at 30 leaves 15 s.
    /// </summary>
    internal static float LinkSecondsLeft => charge * BossState.Instance.ListenSeconds;

    /// <summary>
    /// Seconds until the charge is full again. A charge of 0.5 needs 30 s.
    /// </summary>
    internal static float LinkRecharge => (1f - charge) * RechargeSeconds;

    internal static bool LinkEmpty => LinkSecondsLeft < MinUseSeconds;

    /// <summary>
    /// Seconds until one second of use is available again. With ListenSeconds at 30, a charge of
    /// 1/30 ≈ 0.033 is needed, which takes about 2 s from empty.
    /// </summary>
    internal static float LinkWait => Mathf.Max(0f, MinUseSeconds / BossState.Instance.ListenSeconds - charge) * RechargeSeconds;

    /// <summary>
    /// Players who are not the boss are held at full charge. With no link in use the charge refills
    /// by 1/60 per unscaled second. Any use drains 1/ListenSeconds per second, and at zero both
    /// links are requested off.
    /// </summary>
    private void TickLimits(BossState s)
    {
        if (!s.LocalIsBoss)
        {
            charge = 1f;
            return;
        }
        if (!s.Listening && !s.Watching)
        {
            charge = Mathf.Min(1f, charge + Time.unscaledDeltaTime / RechargeSeconds);
            return;
        }
        charge = Mathf.Max(0f, charge - Time.unscaledDeltaTime / s.ListenSeconds);
        if (charge > 0f)
        {
            return;
        }
        if (s.Listening)
        {
            s.RequestListening(false);
        }
        if (s.Watching)
        {
            s.RequestWatching(false);
        }
    }

    private void TickInsideJob()
    {
        BossState state = BossState.Instance;
        // True for the pacted player while the boss is listening or watching.
        bool inside = state != null && (state.Listening || state.Watching) && state.LocalIsPacted;
        if (inside != insideShown)
        {
            insideShown = inside;
            // A brief glitch plays both on entering and on leaving.
            VanillaLook.GlitchTiny();
        }
        if (!inside)
        {
            return;
        }
        // Pulse between 0 and 1 at 3 radians per second, which is about 0.48 Hz.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
        GameObject owner = VanillaLook.Owner("InsideJob");
        // The tint is orange while watching and red while only listening.
        Color color = state.Watching ? new Color(0.65f, 0.3f, 0f) : new Color(0.6f, 0f, 0f);
        VanillaLook.Vignette(owner, color, 0.3f + 0.12f * pulse, 0.55f, 600, 4f, 3f);
        VanillaLook.Saturation(owner, -12f, 600, 3f, 2f);
    }

    /// <summary>
    /// Returns the first avatar whose Photon owner has the given actor number, or null if none
    /// matches.
    /// </summary>
    private PlayerAvatar FindAvatar(int actor)
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.Owner != null && player.photonView.Owner.ActorNumber == actor)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>
    /// Points the AudioListenerFollow targets at the pacted eye, saving the originals on the first
    /// redirect and restoring them once inactive. If the follow instance has changed, the saved
    /// targets belong to the old instance and are dropped without being restored.
    /// </summary>
    private void ApplyListener(bool active)
    {
        AudioListenerFollow follow = AudioListenerFollow.instance;
        if (patchedFollow != null && patchedFollow != follow)
        {
            patchedFollow = null;
            origPos = origRot = null;
        }
        Transform target = null;
        if (active && follow != null)
        {
            PlayerAvatar pacted = FindAvatar(BossState.Instance.PactedActor);
            if (pacted != null && pacted.PlayerVisionTarget != null)
            {
                target = pacted.PlayerVisionTarget.VisionTransform;
            }
        }
        if (target != null)
        {
            if (patchedFollow == null)
            {
                patchedFollow = follow;
                origPos = follow.TargetPositionTransform;
                origRot = follow.TargetRotationTransform;
                Plugin.Log.LogInfo("[SelteRel] Hoerpunkt -> Gepakter");
            }
            follow.TargetPositionTransform = target;
            follow.TargetRotationTransform = target;
            return;
        }
        if (patchedFollow != null)
        {
            patchedFollow.TargetPositionTransform = origPos;
            patchedFollow.TargetRotationTransform = origRot;
            patchedFollow = null;
            origPos = origRot = null;
            Plugin.Log.LogInfo("[SelteRel] Hoerpunkt zurueck beim Boss");
        }
    }
}

/// <summary>
/// While watching, the local view query returns true and reports the watched eye as the position.
/// It uses a visibility distance of 60 when none is positive.
/// </summary>
[HarmonyPatch(typeof(SemiFunc), "PlayerCameraLocalViewGet")]
internal static class CameraViewPatch
{
    private static void Postfix(ref Vector3 _position, ref float _visibilityDistance, ref bool __result)
    {
        if (!ListenController.WatchActive)
        {
            return;
        }
        _position = ListenController.WatchPosition;
        if (_visibilityDistance <= 0f)
        {
            _visibilityDistance = 60f;
        }
        __result = true;
    }
}

/// <summary>
/// On every client except the boss, adds the boss's actor number to the voice targets when
/// listening or the radio is on. This only happens while the boss is in the room.
/// </summary>
[HarmonyPatch(typeof(PlayerVoiceChat), "VoiceTargetPlayersResolve")]
internal static class VoiceTargetPatch
{
    private static void Prefix(HashSet<int> ___voiceTargetPunActors)
    {
        BossState state = BossState.Instance;
        if (!state.Listening && !BossShop.RadioOn || state.BossActor < 0 || !PhotonNetwork.InRoom)
        {
            return;
        }
        if (PhotonNetwork.LocalPlayer.ActorNumber == state.BossActor)
        {
            return;
        }
        if (PhotonNetwork.CurrentRoom.Players.ContainsKey(state.BossActor))
        {
            ___voiceTargetPunActors.Add(state.BossActor);
        }
    }
}

/// <summary>
/// For mafia items, calls ItemAdd with the same arguments and skips the original ItemFetchName.
/// </summary>
[HarmonyPatch(typeof(StatsManager), "ItemFetchName")]
internal static class MafiaItemNamePatch
{
    private static bool Prefix(StatsManager __instance, string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        if (BossShop.Instance == null || itemAttributes == null || !BossShop.Instance.IsMafia(itemAttributes.gameObject))
        {
            return true;
        }
        __instance.ItemAdd(itemName, itemAttributes, photonViewID);
        return false;
    }
}

/// <summary>
/// For mafia instances, removes only that entry from the dictionary that Acc.Get returns for
/// "item", and skips the original ItemRemove.
/// </summary>
[HarmonyPatch(typeof(StatsManager), "ItemRemove")]
internal static class MafiaItemRemovePatch
{
    private static bool Prefix(StatsManager __instance, string instanceName)
    {
        if (BossShop.Instance == null || string.IsNullOrEmpty(instanceName) || !BossShop.Instance.IsMafiaInstance(instanceName))
        {
            return true;
        }
        Acc.Get<IDictionary>(__instance, "item", null)?.Remove(instanceName);
        return false;
    }
}
