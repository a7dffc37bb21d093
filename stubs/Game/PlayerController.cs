// Stand-in for the game's PlayerController: the local player's movement from game input, energy and the
// timed movement overrides the mod asks for.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float EnergyStart = 40f, EnergyCurrent = 40f;
    public float MoveSpeed = 2.5f, CrouchSpeed = 1f, SprintSpeed = 5f, SprintSpeedUpgrades, playerOriginalSprintSpeed = 5f;
    public int JumpExtra;
    public float InputDisableTimer;
    public readonly TimedOverrides overrides = new TimedOverrides();

    void Awake() => instance = this;

    public void Kinematic(float time) => overrides.Set("Kinematic", time);
    public void OverrideSpeed(float _speedMulti, float _time, float _sprintSpeed = -1f) => overrides.Set("Speed", _time, _speedMulti, _sprintSpeed);
    public void OverrideJumpCooldown(float _time) => overrides.Set("JumpCooldown", _time);
    public void OverrideLookSpeed(float _lookSpeed, float _speedIn, float _speedOut, float _time) => overrides.Set("LookSpeed", _time, _lookSpeed);
    public void OverrideAnimationSpeed(float _animSpeed, float _speedIn, float _speedOut, float _time) => overrides.Set("AnimationSpeed", _time, _animSpeed);
    public void SetCrawl() { playerAvatarScript.isCrawling = true; playerAvatarScript.isCrouching = true; }

    void Update()
    {
        float dt = Time.deltaTime;
        if (InputDisableTimer > 0f) InputDisableTimer -= dt;
        var a = playerAvatarScript;
        Vector3 v = Vector3.zero;
        if (!a.isDisabled && InputDisableTimer <= 0f && !a.tumble.isTumbling && !overrides.On("Kinematic"))
        {
            if (SemiFunc.InputDown(InputKey.Jump)) a.isCrawling = false;
            a.isCrouching = a.isCrawling || SemiFunc.InputHold(InputKey.Crouch);
            float speed = (a.isCrouching ? CrouchSpeed : MoveSpeed) * overrides.Arg("Speed", 1f);
            v = transform.rotation * new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY()) * speed;
        }
        rb.linearVelocity = v;
        transform.position += v * dt;
        rb.position = transform.position;
    }
}
