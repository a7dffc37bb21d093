// Stand-in for the game's grabbable physics objects: PhysGrabObject (+ collider marker, impact detector with
// break → BreakRPC → DestroyObject, hinge doors, cart), valuables (ValuableObject, ValuableDirector,
// ValuableDiscover + graphic), hurt zones (HurtCollider) and the explosion prefab's ParticlePrefabExplosion.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<Transform> colliders = new List<Transform>();
    public Vector3 centerPoint;
    public float massOriginal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public bool grabbed, heldByLocalPlayer, dead, isPlayer, isEnemy;
    float timerAlterMaterial;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null) massOriginal = rb.mass;
        colliders = GetComponentsInChildren<PhysGrabObjectCollider>(true).Select(c => c.transform).ToList();
        centerPoint = transform.position;
    }

    void Start() { if (RoundDirector.instance != null) RoundDirector.instance.physGrabObjects.Add(this); }

    void Update()
    {
        centerPoint = transform.position;
        OverrideTimersTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideTimersTick() { if (timerAlterMaterial > 0f) timerAlterMaterial -= Time.deltaTime; }

    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.SetPositionAndRotation(_position, _rotation);
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }

    public void DestroyPhysGrabObject()
    {
        dead = true;
        var a = GetComponent<ItemAttributes>();
        if (a != null && StatsManager.instance != null) StatsManager.instance.ItemRemove(a.instanceName);
        Destroy(gameObject);
    }

    void OnDestroy() { if (RoundDirector.instance != null) RoundDirector.instance.physGrabObjects.Remove(this); }
}

public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
}

public class PhysGrabCart : MonoBehaviour { }

// Impacts on a valuable take part of its value; below 15 % of the original it is destroyed.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable, isIndestructible;
    public float indestructibleSpawnTimer = 1f;

    void Update() { if (indestructibleSpawnTimer > 0f) indestructibleSpawnTimer -= Time.deltaTime; }

    void OnCollisionEnter(Collision collision)
    {
        var v = GetComponent<ValuableObject>();
        float speed = collision.relativeVelocity.magnitude;
        if (v == null || isIndestructible || indestructibleSpawnTimer > 0f || speed < 3f) return;
        int level = speed >= 8f ? 3 : speed >= 5f ? 2 : 1;
        Break(v.dollarValueOriginal * (level == 3 ? 0.5f : level == 2 ? 0.2f : 0.05f), transform.position, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel) => BreakRPC(valueLost, _contactPoint, breakLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel)
    {
        var v = GetComponent<ValuableObject>();
        if (v == null) return;
        v.dollarValueCurrent -= valueLost;
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(_contactPoint, 5f * breakLevel, false);
        if (v.dollarValueCurrent < v.dollarValueOriginal * 0.15f) DestroyObject(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool forced)
    {
        if (destroyDisable && !forced) return;
        GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
    }
}

// A door turning about its own Y axis: open at 90°, closed at 0°.
public class PhysGrabHinge : MonoBehaviour
{
    public bool closed, closing, broken, dead;
    public Vector3 restPosition;
    public Quaternion restRotation;
    public float closedForceTimer, closeDisableTimer, angle = 90f, target = 90f;

    void Awake() { restPosition = transform.position; restRotation = transform.rotation; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenImpulse() { target = 90f; closed = closing = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseImpulse(bool _heavy, bool _silent) { if (closeDisableTimer <= 0f) { target = 0f; closing = true; } }

    void Update()
    {
        float dt = Time.deltaTime;
        closeDisableTimer -= dt;
        if (closedForceTimer > 0f) { closedForceTimer -= dt; target = angle = 0f; }
        else if (!closing && target == 0f && angle > 0f) target = angle;
        angle = Mathf.MoveTowards(angle, target, 240f * dt);
        if (angle <= 0f) { closed = true; closing = false; }
        transform.SetPositionAndRotation(restPosition, restRotation * Quaternion.Euler(0f, angle, 0f));
    }
}

public class ValuableObject : MonoBehaviour
{
    public ValuePreset valuePreset;
    public ValuableVolume.Type volumeType;
    public int dollarValueOverride;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;

    void Start()
    {
        dollarValueOriginal = dollarValueOverride > 0 ? dollarValueOverride : Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<PrefabRef> tinyValuables = new List<PrefabRef>(), smallValuables = new List<PrefabRef>(), mediumValuables = new List<PrefabRef>(),
        bigValuables = new List<PrefabRef>(), wideValuables = new List<PrefabRef>(), tallValuables = new List<PrefabRef>(), veryTallValuables = new List<PrefabRef>();
    void Awake() => instance = this;

    public List<PrefabRef> List(ValuableVolume.Type t) => new[] { tinyValuables, smallValuables, mediumValuables, bigValuables, wideValuables, tallValuables, veryTallValuables }[(int)t];
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public GameObject graphicPrefab;
    void Awake() => instance = this;
}

// The frame drawn around a discovered valuable; goes away after waitTime.
public class ValuableDiscoverGraphic : MonoBehaviour
{
    public PhysGrabObject target;
    public float waitTime = 2f;
    public RectTransform topLeft, topRight, botLeft, botRight, middle;
    public Sound sound;

    void Update() { if ((waitTime -= Time.deltaTime) <= 0f || target == null) Destroy(gameObject); }
}

// A hurt zone: hurts players standing in it (1 s apart), and enemies/objects when it has damage or force for them.
public class HurtCollider : MonoBehaviour
{
    public EnemyParent enemyHost;
    public int playerDamage = 10, enemyDamage;
    public bool playerKill, enemyKill;
    public float playerHitForce, physHitForce, enemyHitForce;
    float cooldown;

    void Update()
    {
        var col = GetComponent<Collider>();
        if ((cooldown -= Time.deltaTime) > 0f || col == null || !col.enabled) return;
        Bounds b = col.bounds;
        foreach (var p in SemiFunc.PlayerGetList())
            if (!p.isDisabled && b.Contains(p.transform.position + Vector3.up * 0.5f)) { PlayerHurt(p); cooldown = 1f; }
        if (enemyDamage <= 0 && !enemyKill && physHitForce <= 0f) return;
        foreach (var c in Physics.OverlapSphere(b.center, b.extents.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            var ep = c.GetComponentInParent<EnemyParent>();
            var pgo = c.GetComponentInParent<PhysGrabObject>();
            if (ep != null && ep != enemyHost && ep.Enemy != null) { EnemyHurt(ep.Enemy); EnemyHurtRigidbody(ep.Enemy.Rigidbody); }
            else if (ep == null && pgo != null) PhysObjectHurt(pgo);
            cooldown = 1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        int index = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemyHost) : -1;
        int damage = playerKill ? 999 : playerDamage;
        // Another player's damage goes through HurtOther, the local player's through Hurt.
        if (_player == PlayerAvatar.instance) _player.playerHealth.Hurt(damage, false, index, false);
        else _player.playerHealth.HurtOther(damage, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (!_enemy.HasHealth || (enemyDamage <= 0 && !enemyKill)) return false;
        _enemy.Health.Hurt(enemyKill ? _enemy.Health.healthCurrent : enemyDamage);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody)
    {
        if (_enemyRigidbody != null && _enemyRigidbody.rb != null)
            _enemyRigidbody.rb.AddForce((_enemyRigidbody.transform.position - transform.position).normalized * enemyHitForce, ForceMode.Impulse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PhysObjectHurt(PhysGrabObject _physGrabObject)
    {
        if (_physGrabObject.rb == null || physHitForce <= 0f) return false;
        _physGrabObject.rb.AddForce((_physGrabObject.transform.position - transform.position).normalized * physHitForce, ForceMode.Impulse);
        return true;
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public bool onlyParticleEffect;
    public float forceMultiplier = 1f, explosionSize = 1f;
    public int explosionDamage = 50, explosionDamageEnemy = 100;
    public Gradient lightColorOverTime;
    public ParticleSystem particleFire, particleSmoke;
    public Light light;
}
