// Stand-in for the game's SpectateCamera: after the local player's death the main camera moves here; a state
// machine (death view, following another player, the own head) runs every frame until revive.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public enum State { StateDeath, StateNormal, Head }
    public static SpectateCamera instance;
    public Camera MainCamera, TopCamera;
    public bool spectating;
    public State currentState;
    public PlayerAvatar player, playerOverride;
    public bool stateImpulse, headOverride, headEnergyEnough = true;
    public float stateTimer, previousFarClipPlane = 70f, headEnergy = 1f;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDeath(Transform _spectatePoint)
    {
        previousFarClipPlane = MainCamera.farClipPlane;
        transform.SetPositionAndRotation(_spectatePoint.position, _spectatePoint.rotation);
        Mount(transform);
        spectating = true;
        UpdateState(State.StateDeath);
    }

    public void StopSpectate()
    {
        spectating = false;
        player = null;
        Mount(CameraAim.Instance.transform);
        MainCamera.farClipPlane = previousFarClipPlane;
    }

    void Mount(Transform parent)
    {
        MainCamera.transform.SetParent(parent, false);
        MainCamera.transform.localPosition = Vector3.zero;
        MainCamera.transform.localRotation = Quaternion.identity;
    }

    public bool CheckState(State _state) => currentState == _state;

    void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        headEnergy = Mathf.Clamp01(headEnergy + (spectating && currentState == State.Head ? -0.1f : 0.05f) * dt);
        headEnergyEnough = headEnergy >= 0.25f;
        if (!spectating) return;
        if (currentState == State.StateDeath) StateDeath();
        else if (currentState == State.StateNormal) StateNormal();
        else StateHead();
    }

    // Looks down at the body for three seconds, then follows the others.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateDeath()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 3f; }
        var me = PlayerAvatar.instance;
        transform.rotation = Quaternion.LookRotation(me.transform.position - transform.position);
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.StateNormal);
    }

    // Follows a living player from behind; Interact switches to the own head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateNormal()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 0.5f; player = null; }
        if (player == null || player.isDisabled)
        {
            player = playerOverride;
            foreach (var p in SemiFunc.PlayerGetList())
                if (player == null && !p.isDisabled) player = p;
            if (player != null && SemiFunc.IsMultiplayer()) SemiFunc.HUDSpectateSetName(player.playerName);
        }
        if (player != null)
        {
            Vector3 eye = player.transform.position + Vector3.up * 1.5f;
            transform.position = eye - player.transform.forward * 2f + Vector3.up * 0.5f;
            transform.rotation = Quaternion.LookRotation(eye - transform.position);
        }
        SemiFunc.UIShowSpectate();
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f && PlayerAvatar.instance.playerDeathHead != null && headEnergyEnough && SemiFunc.InputDown(InputKey.Interact))
            UpdateState(State.Head);
    }

    void StateHead()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 0.5f; }
        var head = PlayerAvatar.instance.playerDeathHead;
        stateTimer -= Time.deltaTime;
        if (head == null || headEnergy <= 0f || !headOverride && stateTimer <= 0f && SemiFunc.InputDown(InputKey.Interact))
        {
            if (head != null) head.SpectatedSet(false);
            UpdateState(State.StateNormal);
            return;
        }
        head.SpectatedSet(true);
        transform.position = head.transform.position + Vector3.up * 0.3f;
    }
}
