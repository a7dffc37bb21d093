// Stand-in for the game's SemiFunc helpers (players part): game input, players, HUD, on-screen test, springs, network role.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public static partial class SemiFunc
{
    public static bool InputDown(InputKey key) => InputManager.down.Contains(key);
    public static bool InputHold(InputKey key) => InputManager.held.Contains(key);
    public static float InputMovementX() => (InputHold(InputKey.Right) ? 1f : 0f) - (InputHold(InputKey.Left) ? 1f : 0f);
    public static float InputMovementY() => (InputHold(InputKey.Forward) ? 1f : 0f) - (InputHold(InputKey.Back) ? 1f : 0f);
    public static float InputMouseX() => Mouse.current != null ? Mouse.current.delta.ReadValue().x * 0.1f : 0f;
    public static float InputMouseY() => Mouse.current != null ? Mouse.current.delta.ReadValue().y * 0.1f : 0f;

    public static List<PlayerAvatar> PlayerGetList() => GameHost.Players.Values.Where(p => p != null).ToList();
    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : "";

    public static void HUDSpectateSetName(string name) { if (HUDCanvas.instance != null) HUDCanvas.instance.spectateName = name; }
    public static void UIShowSpectate() { if (HUDCanvas.instance != null) HUDCanvas.instance.spectateShownFrame = Time.frameCount; }

    // Viewport test of the main camera, the margins widening the accepted area on each side.
    public static bool OnScreen(Vector3 position, float marginX, float marginY)
    {
        Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : Camera.main;
        if (cam == null) return false;
        Vector3 v = cam.WorldToViewportPoint(position);
        return v.z > 0f && v.x > -marginX && v.x < 1f + marginX && v.y > -marginY && v.y < 1f + marginY;
    }

    // Damped spring: speed is the angular frequency, damping the damping ratio.
    public static float SpringFloatGet(SpringFloat spring, float targetFloat, float deltaTime)
    {
        spring.springVelocity += ((targetFloat - spring.lastPosition) * spring.speed * spring.speed
            - 2f * spring.damping * spring.speed * spring.springVelocity) * deltaTime;
        spring.lastPosition += spring.springVelocity * deltaTime;
        return spring.lastPosition;
    }

    // Where the local player's view is and how far it sees; false while the local player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool PlayerCameraLocalViewGet(out Vector3 _position, out float _visibilityDistance)
    {
        Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
        PlayerAvatar me = PlayerAvatar.instance;
        bool alive = cam != null && me != null && !me.isDisabled;
        _position = cam != null ? cam.transform.position : Vector3.zero;
        _visibilityDistance = alive ? cam.farClipPlane : 0f;
        return alive;
    }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}
