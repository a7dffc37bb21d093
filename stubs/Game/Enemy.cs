// Stand-in for the game's enemies: EnemyDirector (spawned list, investigate points), EnemyParent (spawn,
// despawn with the orb valuable on death, respawn timer), Enemy and its parts (health, rigidbody, jump,
// spawn and stun states). No path finding: an enemy targets a player within 6 m and holds still.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyState { Spawn, Roaming, Investigate, Targeting, Despawn }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public Vector3 investigatePosition;
    public float investigateRadius;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        investigatePosition = position;
        investigateRadius = radius;
        foreach (var ep in enemiesSpawned)
            if (ep != null && ep.Spawned && ep.Enemy.CurrentState != EnemyState.Targeting
                && Vector3.Distance(ep.Enemy.transform.position, position) <= radius)
            {
                ep.Enemy.CurrentState = EnemyState.Investigate;
                ep.Enemy.investigatePoint = position;
            }
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Small, Medium, Big }
    public string enemyName;
    public Difficulty difficulty;
    public bool Spawned = true;
    public GameObject EnableObject;
    public float DespawnedTimer;
    public Enemy Enemy;

    void Update() { if (!Spawned && DespawnedTimer > 0f && (DespawnedTimer -= Time.deltaTime) <= 0f) Spawn(); }

    // On a death the orb valuable drops at the enemy; a living enemy just goes away for a while.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        var h = Enemy.HasHealth ? Enemy.Health : null;
        if (Spawned && h != null && h.dead)
        {
            var am = AssetManager.instance;
            var orb = difficulty == Difficulty.Big ? am.enemyValuableBig : difficulty == Difficulty.Medium ? am.enemyValuableMedium : am.enemyValuableSmall;
            var at = Enemy.CustomValuableSpawnTransform != null ? Enemy.CustomValuableSpawnTransform : Enemy.CenterTransform;
            GameHost.SpawnPrefab("Valuables/" + orb.name, at.position, Quaternion.identity);
            h.spawnValuableCurrent++;
        }
        Spawned = false;
        DespawnedTimer = 120f;
        Enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
    }

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        if (Enemy.HasHealth) Enemy.Health.OnSpawn();
        Enemy.StateSpawn.OnSpawn.Invoke();
        Enemy.Spawn();
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public EnemyState CurrentState = EnemyState.Roaming;
    public float ChaseTimer, freezeTimer, disableChaseTimer;
    public Vector3 investigatePoint;
    public bool HasHealth, HasJump, HasStateStunned;
    public EnemyHealth Health;
    public EnemyJump Jump;
    public EnemyStateStunned StateStunned;
    public EnemyStateSpawn StateSpawn;

    public void Freeze(float _time) => freezeTimer = _time;
    public void DisableChase(float _time) => disableChaseTimer = _time;
    public void Spawn() => CurrentState = EnemyState.Spawn;

    public void EnemyTeleported(Vector3 _teleportPosition)
    {
        transform.position = _teleportPosition;
        if (Rigidbody != null && Rigidbody.rb != null) Rigidbody.rb.linearVelocity = Vector3.zero;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        disableChaseTimer -= dt;
        if ((freezeTimer -= dt) > 0f) return;
        bool near = false;
        if (disableChaseTimer <= 0f)
            foreach (var p in SemiFunc.PlayerGetList())
                near |= !p.isDisabled && Vector3.Distance(p.transform.position, transform.position) < 6f;
        // Enemy vision also asks the game where the local view is and how far it sees.
        if (disableChaseTimer <= 0f && SemiFunc.PlayerCameraLocalViewGet(out Vector3 view, out float seen))
            near |= Vector3.Distance(view, transform.position) < Mathf.Min(6f, seen);
        if (near) { CurrentState = EnemyState.Targeting; ChaseTimer += dt; }
        else if (CurrentState == EnemyState.Targeting || CurrentState == EnemyState.Spawn) { CurrentState = EnemyState.Roaming; ChaseTimer = 0f; }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100, spawnValuableCurrent;
    public bool dead, deadImpulse;

    public void OnSpawn() { healthCurrent = health; dead = deadImpulse = false; }

    public void Hurt(int _damage)
    {
        if (dead) return;
        healthCurrent -= _damage;
        if (healthCurrent > 0) return;
        dead = deadImpulse = true;
        GetComponent<Enemy>().EnemyParent.Despawn();
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    void Update() { var p = GetComponent<PhysGrabObject>(); grabbed = p != null && p.grabbed; }
}

public class EnemyJump : MonoBehaviour
{
    public float stuckTimer;
    public void StuckReset() => stuckTimer = 0f;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Spawn() => stunTimer = 0f;
}
