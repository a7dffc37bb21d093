// Stand-in for the game's camera and audio singletons: CameraAim (the local aim rig), CameraZoom, CameraTopFade,
// CameraGlitch, GameDirector with its CameraShake, PostProcessing overrides, AudioManager and AudioListenerFollow.
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimSpeed = 1f;
    bool overrideAimStop;
    float aimStopTimer, yaw, pitch;
    public readonly TimedOverrides overrides = new TimedOverrides();

    void Awake() => Instance = this;

    public float AimSpeedGet() => aimSpeed;
    public void OverrideAimStop() { overrideAimStop = true; aimStopTimer = 0.1f; }
    public void OverridePlayerAimDisable(bool _aimDisable) => overrides.Set("AimDisable", _aimDisable ? 0.1f : 0f);
    public void OverridePlayerAimDisableReset() => overrides.Set("AimDisable", 0f);

    public void SetPlayerAim(Quaternion _rotation, bool _setRotation)
    {
        yaw = _rotation.eulerAngles.y;
        pitch = Mathf.DeltaAngle(0f, _rotation.eulerAngles.x);
        if (_setRotation) Follow();
    }

    // The rig sits at the local player's eye, turned by aim; a living body turns with the yaw.
    public void Follow()
    {
        var me = PlayerAvatar.instance;
        if (me == null) return;
        transform.position = me.localCamera.transform.position;
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        if (!me.isDisabled) me.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    void LateUpdate()
    {
        if (aimStopTimer > 0f) aimStopTimer -= Time.deltaTime; else overrideAimStop = false;
        var me = PlayerAvatar.instance;
        if (!overrideAimStop && !overrides.On("AimDisable") && me != null && !me.isDisabled)
        {
            yaw = Mathf.Repeat(yaw + SemiFunc.InputMouseX() * aimSpeed, 360f);
            pitch = Mathf.Clamp(pitch - SemiFunc.InputMouseY() * aimSpeed, -85f, 85f);
        }
        Follow();
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;
    public readonly TimedOverrides overrides = new TimedOverrides();

    void Awake() => Instance = this;

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj) => overrides.Set("Zoom", time, zoom);

    void LateUpdate()
    {
        var cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
        if (cam != null) cam.fieldOfView = overrides.Arg("Zoom", playerZoomDefault);
    }
}

public class CameraTopFade : MonoBehaviour
{
    public static CameraTopFade Instance;
    public readonly TimedOverrides overrides = new TimedOverrides();
    void Awake() => Instance = this;
    public void Set(float amount, float time) => overrides.Set("Fade", time, amount);
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    void Awake() => Instance = this;
    public void PlayTiny() => GameHost.Calls.Add("CameraGlitch.PlayTiny");
    public void PlayShort() => GameHost.Calls.Add("CameraGlitch.PlayShort");
    public void PlayLong() => GameHost.Calls.Add("CameraGlitch.PlayLong");
}

public class CameraShake : MonoBehaviour
{
    public void Shake(float strength, float time) => GameHost.Calls.Add($"CameraShake.Shake({strength:0.##}, {time:0.##})");
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public Camera MainCamera;
    public CameraShake CameraShake;
    void Awake() => instance = this;
}

// Each effect keeps the strongest-priority request until it runs out.
public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public ColorGrading colorGrading = new ColorGrading();
    public readonly TimedOverrides overrides = new TimedOverrides();

    void Awake() => Instance = this;

    void Over(string effect, float time, int priority, params object[] values)
    {
        if (overrides.On(effect) && priority < (int)overrides.Args[effect][1]) return;
        overrides.Set(effect, time, values[0], priority, values);
    }

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject owner, int priority)
        => Over("Vignette", time, priority, intensity, color, smoothness, owner);
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject owner, int priority)
        => Over("Saturation", time, priority, amount, owner);
    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject owner, int priority)
        => Over("Contrast", time, priority, amount, owner);
    public void GrainIntensityOverride(float amount, float speedIn, float speedOut, float time, GameObject owner)
        => Over("Grain", time, 0, amount, owner);
    public void BloomOverride(float intensity, float threshold, float speedIn, float speedOut, float time, GameObject owner, int priority)
        => Over("Bloom", time, priority, intensity, threshold, owner);
    public void LensDistortionOverride(float amount, float speedIn, float speedOut, float time, GameObject owner)
        => Over("LensDistortion", time, 0, amount, owner);
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioListenerFollow AudioListener;
    void Awake() => instance = this;
}

public class AudioListenerFollow : MonoBehaviour
{
    public static AudioListenerFollow instance;
    public Transform TargetPositionTransform, TargetRotationTransform;
    void Awake() => instance = this;

    void LateUpdate()
    {
        if (TargetPositionTransform != null) transform.position = TargetPositionTransform.position;
        if (TargetRotationTransform != null) transform.rotation = TargetRotationTransform.rotation;
    }
}
