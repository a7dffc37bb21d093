// Stand-in for the game's PlayerHealth (damage, death at 0, heal, invincibility) and PlayerTumble (the
// player falling over and being pushed).
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None }
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;
    public readonly TimedOverrides overrides = new TimedOverrides();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool ignoreInvincible, int enemyIndex, bool hurtByHeal)
    {
        if (playerAvatar.isDisabled || damage <= 0 || overrides.On("Invincible") && !ignoreInvincible) return;
        health = Mathf.Max(0, health - damage);
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    // Damage dealt to this player by someone else's hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, int enemyIndex) => Hurt(damage, false, enemyIndex, false);

    public void Heal(int healAmount, bool effect)
    {
        if (!playerAvatar.isDisabled) health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void InvincibleSet(float time) => overrides.Set("Invincible", time);

    public void EyeMaterialOverride(EyeOverrideState state, float time, int priority) => overrides.Set("EyeMaterial", time, state, priority);
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public int tumbleLaunch;
    public Vector3 velocity;
    float timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        timer = 1f;
        if (!_isTumbling) velocity = Vector3.zero;
    }

    public void TumbleForce(Vector3 force) { if (isTumbling) velocity += force; }

    // While tumbling the body slides with its push, slowing down; it gets up after a second once nearly still.
    void Update()
    {
        if (!isTumbling) return;
        float dt = Time.deltaTime;
        playerAvatar.transform.position += velocity * dt;
        velocity = Vector3.MoveTowards(velocity, Vector3.zero, 15f * dt);
        timer -= dt;
        if (timer <= 0f && velocity.sqrMagnitude < 0.01f) TumbleSet(false, false);
    }
}
