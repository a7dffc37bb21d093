// Stand-in for the game's LevelGenerator: a new one per level (RunManager.ChangeLevel makes it). It builds the
// small example level — four 10 × 10 m modules on a grid (the start room is the Exit module with the truck and
// the extraction point), floors, walls with doorways, ceilings at 3 m, lamps, doors, room volumes, level
// points, valuable volumes with valuables (each at its volume's point) and two enemies — then sets the haul goal,
// brings the players to the start with a new avatar's stats and sets Generated.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    static readonly Vector3[] Centers = { new Vector3(0f, 0f, 0f), new Vector3(10f, 0f, 0f), new Vector3(10f, 0f, 10f), new Vector3(0f, 0f, 10f) };
    static readonly string[] Rooms = { "Start", "Hall", "Library", "Kitchen" };
    static readonly ValuableVolume.Type[] Volumes =
    {
        ValuableVolume.Type.Tiny, ValuableVolume.Type.Small, ValuableVolume.Type.Medium, ValuableVolume.Type.Big, ValuableVolume.Type.Wide,
        ValuableVolume.Type.Tall, ValuableVolume.Type.VeryTall, ValuableVolume.Type.Small, ValuableVolume.Type.Tiny,
    };
    Material floor, wall;

    void Awake() => Instance = this;

    IEnumerator Start()
    {
        var rd = gameObject.AddComponent<RoundDirector>();
        var ed = gameObject.AddComponent<EnemyDirector>();
        var vd = gameObject.AddComponent<ValuableDirector>();
        foreach (var p in Level.ValuablePresets)
            for (int t = 0; t < 7; t++) vd.List((ValuableVolume.Type)t).AddRange(new[] { p.tiny, p.small, p.medium, p.big, p.wide, p.tall, p.veryTall }[t]);
        floor = GameHost.Mat(new Color(0.35f, 0.3f, 0.25f));
        wall = GameHost.Mat(new Color(0.6f, 0.55f, 0.5f));
        var volumes = new List<ValuableVolume>();
        for (int i = 0; i < Centers.Length; i++) BuildModule(i, volumes);

        foreach (var v in volumes)
        {
            var list = vd.List(v.VolumeType);
            if (list.Count == 0) list = vd.tallValuables;
            var pr = list[Random.Range(0, list.Count)];
            GameHost.SpawnPrefab(pr.ResourcePath, v.transform.position, v.transform.rotation);
        }
        BuildEnemy(ed, "Hunter", EnemyParent.Difficulty.Medium, Centers[2] + new Vector3(2f, 0f, 2f), new Color(0.5f, 0.1f, 0.1f));
        BuildEnemy(ed, "Trudge", EnemyParent.Difficulty.Big, Centers[3] + new Vector3(2f, 0f, 2f), new Color(0.2f, 0.25f, 0.1f));

        var ep = GameHost.Part(null, "Extraction Point", Centers[0] + new Vector3(-3f, 0f, 3f));
        ep.AddComponent<PhotonView>();
        var ex = ep.AddComponent<ExtractionPoint>();
        ex.soundButton = new Sound(); ex.soundHaulIncrease = new Sound(); ex.soundHaulDecrease = new Sound(); ex.soundCancel = new Sound(); ex.soundSuccess = new Sound();
        ex.haulGoalScreen = GameHost.Part(ep.transform, "Haul Goal Screen", Vector3.up * 2f).AddComponent<TextMeshPro>();
        rd.extractionPointList.Add(ep);

        yield return null;   // the valuables roll their values in Start
        rd.haulGoalMax = Mathf.RoundToInt(FindObjectsOfType<ValuableObject>().Sum(v => v.dollarValueCurrent));
        rd.haulGoal = Mathf.RoundToInt(rd.haulGoalMax * 0.4f / 100f) * 100;
        ex.haulGoalScreen.text = "$" + rd.haulGoal;
        int n = 0;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p.isDisabled) p.Revive(false);
            BaseStats(p);
            GameHost.Goto(p, Centers[0] + new Vector3(1f + 0.8f * n++, 0f, -2f));
        }
        Generated = true;
    }

    // The game gives each level new avatars: the stats that upgrades change start again at a new avatar's values.
    static void BaseStats(PlayerAvatar p)
    {
        p.playerHealth.maxHealth = 100;
        p.playerHealth.health = Mathf.Min(p.playerHealth.health, 100);
        p.physGrabber.grabStrength = 1f;
        p.physGrabber.grabRange = 4f;
        p.tumble.tumbleLaunch = 0;
        var pc = p.GetComponent<PlayerController>();
        if (pc == null) return;
        pc.EnergyStart = pc.EnergyCurrent = 40f;
        pc.SprintSpeed = pc.playerOriginalSprintSpeed = 5f;
        pc.SprintSpeedUpgrades = 0f;
        pc.JumpExtra = 0;
    }

    void BuildModule(int i, List<ValuableVolume> volumes)
    {
        Vector3 c = Centers[i];
        var m = GameHost.Part(null, "Module - " + Rooms[i], c).AddComponent<Module>();
        if (i == 0) m.type = Module.Type.Exit;
        var t = m.transform;
        GameHost.Box(t, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f), floor);
        GameHost.Box(t, "Ceiling", new Vector3(0f, 3.1f, 0f), new Vector3(10f, 0.2f, 10f), wall);
        var rv = GameHost.Part(t, "Room Volume", Vector3.zero);
        rv.layer = 2;
        var box = rv.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(9.6f, 3f, 9.6f);
        var room = rv.AddComponent<RoomVolume>();
        room.Module = m;

        foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
        {
            Vector3 along = new Vector3(Mathf.Abs(d.z), 0f, Mathf.Abs(d.x)), th = new Vector3(Mathf.Abs(d.x), 0f, Mathf.Abs(d.z)) * 0.2f;
            if (!Centers.Any(o => (o - c - d * 10f).sqrMagnitude < 0.01f))
            {
                GameHost.Box(t, "Wall", d * 4.9f + Vector3.up * 1.5f, along * 10f + th + Vector3.up * 3f, wall);
                continue;
            }
            // doorway 1.4 m wide and 2.2 m high in the middle of the wall
            GameHost.Box(t, "Wall", d * 4.9f + along * 2.85f + Vector3.up * 1.5f, along * 4.3f + th + Vector3.up * 3f, wall);
            GameHost.Box(t, "Wall", d * 4.9f - along * 2.85f + Vector3.up * 1.5f, along * 4.3f + th + Vector3.up * 3f, wall);
            GameHost.Box(t, "Wall", d * 4.9f + Vector3.up * 2.6f, along * 1.4f + th + Vector3.up * 0.8f, wall);
            Point(t, room, d * 4.4f).ModuleConnect = true;
            if (d.x + d.z > 0f) BuildDoor(t, d * 5f - along * 0.7f, along);
        }
        foreach (float x in new[] { -2f, 2f })
        {
            var lamp = GameHost.Part(t, "Lamp", new Vector3(x, 2.8f, 0f));
            var l = lamp.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 8f;
            l.intensity = 1.2f;
            lamp.AddComponent<PropLight>();
        }
        foreach (var p in new[] { Vector3.zero, new Vector3(2.5f, 0f, -2.5f), new Vector3(-2.5f, 0f, 2.5f) })
            Point(t, room, p).inStartRoom = i == 0;
        if (i == 0)
        {
            var truck = Point(t, room, new Vector3(2f, 0f, -3f));
            truck.Truck = truck.inStartRoom = true;
            return;
        }
        for (int k = 0; k < 3; k++)
        {
            var v = GameHost.Part(t, "Valuable Volume", new Vector3(k == 1 ? 3.5f : -3.5f, 0f, k == 2 ? 3.5f : -3.5f)).AddComponent<ValuableVolume>();
            v.VolumeType = Volumes[(i - 1) * 3 + k];
            if (k != 1) volumes.Add(v);   // the game fills only part of its volumes: the second one stays empty
        }
    }

    LevelPoint Point(Transform module, RoomVolume room, Vector3 local)
    {
        var p = GameHost.Part(module, "Level Point", local).AddComponent<LevelPoint>();
        p.Room = room;
        LevelPathPoints.Add(p);
        return p;
    }

    // A door turning about its hinge at the doorway's edge; it starts open.
    void BuildDoor(Transform module, Vector3 pivot, Vector3 along)
    {
        var door = GameHost.Part(module, "Door", pivot);
        var panel = GameHost.Box(door.transform, "Door Panel", along * 0.7f + Vector3.up * 1.1f,
            along * 1.4f + new Vector3(along.z, 0f, along.x) * 0.08f + Vector3.up * 2.2f, wall);
        panel.layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
        panel.tag = "Phys Grab Object";
        panel.AddComponent<PhysGrabObjectCollider>();
        var rb = door.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.mass = 10f;
        door.AddComponent<PhotonView>();
        door.AddComponent<PhysGrabObject>();
        door.AddComponent<PhysGrabHinge>();
    }

    // EnemyParent → Enable → Body (rigidbody, Enemy and its parts) with torso, head, arms, center and hurt zone.
    void BuildEnemy(EnemyDirector ed, string name, EnemyParent.Difficulty difficulty, Vector3 at, Color color)
    {
        float h = difficulty == EnemyParent.Difficulty.Big ? 2.4f : 1.7f;
        var mat = GameHost.Mat(color);
        var root = GameHost.Part(null, "Enemy - " + name, at);
        root.AddComponent<PhotonView>();
        var ep = root.AddComponent<EnemyParent>();
        ep.enemyName = name;
        ep.difficulty = difficulty;
        ep.EnableObject = GameHost.Part(root.transform, "Enable", Vector3.zero);
        var body = GameHost.Part(ep.EnableObject.transform, "Body", Vector3.zero);
        var torso = GameHost.Box(body.transform, "Torso", Vector3.up * (h - 0.5f) / 2f, new Vector3(0.7f, h - 0.5f, 0.45f), mat);
        torso.layer = LayerMask.NameToLayer("Enemy");
        torso.AddComponent<PhysGrabObjectCollider>();
        foreach (var (part, pos, size, shape) in new[] {
            ("Head", Vector3.up * (h - 0.25f), Vector3.one * 0.5f, PrimitiveType.Sphere),
            ("Arm L", new Vector3(-0.5f, h * 0.45f, 0f), new Vector3(0.2f, h * 0.4f, 0.2f), PrimitiveType.Cube),
            ("Arm R", new Vector3(0.5f, h * 0.45f, 0f), new Vector3(0.2f, h * 0.4f, 0.2f), PrimitiveType.Cube) })
            DestroyImmediate(GameHost.Box(body.transform, part, pos, size, mat, shape).GetComponent<Collider>());
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 50f;
        rb.useGravity = false;   // stands where it was placed, yet pulls (AddForce) move it
        var erb = body.AddComponent<EnemyRigidbody>();
        erb.rb = rb;
        body.AddComponent<PhysGrabObject>().isEnemy = true;
        var en = body.AddComponent<Enemy>();
        ep.Enemy = en;
        en.EnemyParent = ep;
        en.Rigidbody = erb;
        en.CenterTransform = GameHost.Part(body.transform, "Center", Vector3.up * h / 2f).transform;
        en.HasHealth = en.HasJump = en.HasStateStunned = true;
        en.Health = body.AddComponent<EnemyHealth>();
        en.Jump = body.AddComponent<EnemyJump>();
        en.StateStunned = body.AddComponent<EnemyStateStunned>();
        en.StateSpawn = body.AddComponent<EnemyStateSpawn>();
        var hurt = GameHost.Part(body.transform, "Hurt Collider", Vector3.zero);
        hurt.layer = 2;
        var hb = hurt.AddComponent<BoxCollider>();
        hb.isTrigger = true;
        hb.center = Vector3.up * h / 2f;
        hb.size = new Vector3(1.6f, h, 1.6f);
        hurt.AddComponent<HurtCollider>().enemyHost = ep;
        ed.enemiesSpawned.Add(ep);
    }
}
