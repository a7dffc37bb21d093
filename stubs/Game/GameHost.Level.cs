// Stand-in host side of the game (level part, not a game class): the run's managers and assets (valuable, orb,
// item and effect prefabs registered with Resources, the levels, the item dictionary), level changes, enemy
// deaths, the test reset and small building helpers for LevelGenerator.
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameHost
{
    // RunManager.instance.ChangeLevel(true, false), then frames until the new level is generated.
    public static void NextLevel()
    {
        EnsureRun();
        RunManager.instance.ChangeLevel(true, false);
        for (int i = 0; i < 100 && !LevelGenerator.Instance.Generated; i++) EngineLoop.Frame();
    }

    public static void KillEnemy(int index)
    {
        var h = EnemyDirector.instance.enemiesSpawned[index].Enemy.Health;
        h.Hurt(Mathf.Max(1, h.healthCurrent));
    }

    public static void Reset()
    {
        EngineLoop.Reset();
        PhotonHost.Reset();
        ResetPlayers();
    }

    public static GameObject SpawnPrefab(string path, Vector3 pos, Quaternion rot)
        => PhotonNetwork.InRoom ? PhotonNetwork.InstantiateRoomObject(path, pos, rot) : Object.Instantiate(Resources.Load<GameObject>(path), pos, rot);

    // The run's managers (kept across levels) and the assets they hand out; the run starts in the lobby.
    public static void EnsureRun()
    {
        if (RunManager.instance != null) return;
        var sys = new GameObject("Run Managers");
        Object.DontDestroyOnLoad(sys);
        var run = sys.AddComponent<RunManager>();
        var stats = sys.AddComponent<StatsManager>();
        sys.AddComponent<ItemManager>();
        sys.AddComponent<LightManager>().lampFlickerSound = new Sound();
        var am = sys.AddComponent<AssetManager>();
        am.soundEquip = new Sound();
        sys.AddComponent<ValuableDiscover>().graphicPrefab = DiscoverGraphic();

        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        preset.name = "Valuables - Generic";
        foreach (var (n, type, min, max, size, color) in new[] {
            ("Ring", ValuableVolume.Type.Tiny, 150f, 400f, new Vector3(0.1f, 0.1f, 0.1f), new Color(1f, 0.85f, 0.2f)),
            ("Crystal", ValuableVolume.Type.Small, 300f, 700f, new Vector3(0.2f, 0.3f, 0.2f), new Color(0.6f, 0.2f, 0.9f)),
            ("Vase", ValuableVolume.Type.Medium, 800f, 1500f, new Vector3(0.3f, 0.5f, 0.3f), new Color(0.3f, 0.5f, 0.9f)),
            ("Clock", ValuableVolume.Type.Big, 2000f, 4000f, new Vector3(0.6f, 0.8f, 0.4f), new Color(0.5f, 0.3f, 0.1f)),
            ("Painting", ValuableVolume.Type.Wide, 1500f, 3000f, new Vector3(1f, 0.7f, 0.1f), new Color(0.8f, 0.7f, 0.5f)),
            ("Statue", ValuableVolume.Type.Tall, 6000f, 9000f, new Vector3(0.5f, 1.6f, 0.5f), new Color(0.85f, 0.85f, 0.8f)) })
        {
            Valuable("Valuables/" + n, PrimitiveType.Cube, size, color, type, min, max);
            var r = new PrefabRef { PrefabName = n, ResourcePath = "Valuables/" + n };
            new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall }[(int)type].Add(r);
            if (type == ValuableVolume.Type.Tall) preset.veryTall.Add(r);
        }
        am.enemyValuableSmall = Valuable("Valuables/Orb Small", PrimitiveType.Sphere, Vector3.one * 0.25f, Color.red, ValuableVolume.Type.Tiny, 400f, 800f);
        am.enemyValuableMedium = Valuable("Valuables/Orb Medium", PrimitiveType.Sphere, Vector3.one * 0.35f, Color.red, ValuableVolume.Type.Small, 1000f, 2000f);
        am.enemyValuableBig = Valuable("Valuables/Orb Big", PrimitiveType.Sphere, Vector3.one * 0.45f, Color.red, ValuableVolume.Type.Medium, 2500f, 4000f);

        int k = 0;
        foreach (var (key, type) in new[] {
            ("Item Power Crystal", SemiFunc.itemType.power_crystal), ("Item Upgrade Player Health", SemiFunc.itemType.player_upgrade),
            ("Item Upgrade Map Player Count", SemiFunc.itemType.item_upgrade), ("Item Health Pack Small", SemiFunc.itemType.health_pack_small),
            ("Item Gun Handgun", SemiFunc.itemType.gun_handgun), ("Item Drone Feather", SemiFunc.itemType.drone_feather),
            ("Item Orb Zero Gravity", SemiFunc.itemType.drone_zero_gravity), ("Item Orb Battery", SemiFunc.itemType.drone_zero_gravity) })
        {
            var g = Grabbable("Items/" + key, PrimitiveType.Cube, Vector3.one * 0.25f, new Color(0.5f, 0.3f, 0.9f), 0.5f);
            var it = ScriptableObject.CreateInstance<Item>();
            it.name = key;
            it.itemName = key.Substring(5);
            it.itemType = type;
            it.value = Preset(1000f * ++k, 1500f * k);
            it.prefab = new PrefabRef { PrefabName = key, ResourcePath = "Items/" + key };
            var a = g.AddComponent<ItemAttributes>();
            a.item = it;
            a.itemName = a.cachedItemName = it.itemName;
            g.AddComponent<ItemEquippable>();
            if (type == SemiFunc.itemType.power_crystal)
            {
                var l = Part(g.transform, "Glow", Vector3.zero).AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(0.6f, 0.3f, 1f);
            }
            else g.AddComponent<ItemBattery>();
            if (type == SemiFunc.itemType.drone_zero_gravity)
            {
                var orb = g.AddComponent<ItemOrb>();
                orb.soundOrbBoot = new Sound();
                orb.soundOrbShutdown = new Sound();
            }
            stats.itemDictionary[key] = it;
        }

        var fx = new GameObject("Part Prefab Explosion");
        Resources.Register("Effects/Part Prefab Explosion", fx);
        var ex = fx.AddComponent<ParticlePrefabExplosion>();
        ex.particleFire = Part(fx.transform, "Fire", Vector3.zero).AddComponent<ParticleSystem>();
        ex.particleSmoke = Part(fx.transform, "Smoke", Vector3.zero).AddComponent<ParticleSystem>();
        ex.light = Part(fx.transform, "Light", Vector3.zero).AddComponent<Light>();
        var hurt = Part(fx.transform, "Hurt Collider", Vector3.zero);
        hurt.AddComponent<SphereCollider>().isTrigger = true;
        var hc = hurt.AddComponent<HurtCollider>();
        hc.playerDamage = ex.explosionDamage;
        hc.enemyDamage = ex.explosionDamageEnemy;
        hc.physHitForce = hc.enemyHitForce = 10f;

        run.levelCurrent = run.levelLobby = LevelAsset("Level - Lobby", Color.white, null);
        run.levels.Add(LevelAsset("Level - Manor", new Color(1f, 0.95f, 0.9f), preset));
        run.levels.Add(LevelAsset("Level - Arctic", new Color(0.9f, 0.95f, 1f), preset));
    }

    // A grabbable prefab: mesh, box or sphere collider marked for grabbing, rigidbody, view, impact detector.
    // With bodyAsChild the root stays unscaled with its pivot at the bottom and the shaped body is its child.
    static GameObject Grabbable(string path, PrimitiveType shape, Vector3 size, Color color, float mass, bool bodyAsChild = false)
    {
        var body = GameObject.CreatePrimitive(shape);
        var g = bodyAsChild ? new GameObject() : body;
        g.name = path.Substring(path.LastIndexOf('/') + 1);
        Resources.Register(path, g);
        if (bodyAsChild)
        {
            body.name = "Body";
            body.transform.SetParent(g.transform, false);
            body.transform.localPosition = Vector3.up * size.y / 2f;
        }
        body.transform.localScale = size;
        body.GetComponent<MeshRenderer>().sharedMaterial = Mat(color);
        g.layer = body.layer = LayerMask.NameToLayer("PhysGrabObject");
        g.tag = body.tag = "Phys Grab Object";
        body.AddComponent<PhysGrabObjectCollider>();
        g.AddComponent<Rigidbody>().mass = mass;
        g.AddComponent<PhotonView>();
        g.AddComponent<PhysGrabObject>();
        g.AddComponent<PhysGrabObjectImpactDetector>();
        return g;
    }

    static GameObject Valuable(string path, PrimitiveType shape, Vector3 size, Color color, ValuableVolume.Type type, float min, float max)
    {
        var g = Grabbable(path, shape, size, color, 0.5f + 20f * size.x * size.y * size.z, true);
        var v = g.AddComponent<ValuableObject>();
        v.volumeType = type;
        v.valuePreset = Preset(min, max);
        return g;
    }

    static ValuePreset Preset(float min, float max)
    {
        var p = ScriptableObject.CreateInstance<ValuePreset>();
        p.valueMin = min;
        p.valueMax = max;
        return p;
    }

    static Level LevelAsset(string name, Color filter, LevelValuables preset)
    {
        var l = ScriptableObject.CreateInstance<Level>();
        l.name = name;
        l.ColorFilter = filter;
        if (preset != null) l.ValuablePresets.Add(preset);
        return l;
    }

    // The frame ValuableDiscover draws around a valuable: four corners and a middle, each an Image.
    static GameObject DiscoverGraphic()
    {
        var g = EngineLoop.MarkAsset(new GameObject("Valuable Discover Graphic", typeof(RectTransform)));
        var d = g.AddComponent<ValuableDiscoverGraphic>();
        d.sound = new Sound();
        RectTransform Corner(string n)
        {
            var c = new GameObject(n, typeof(RectTransform));
            c.transform.SetParent(g.transform, false);
            c.AddComponent<Image>();
            return (RectTransform)c.transform;
        }
        d.topLeft = Corner("Top Left"); d.topRight = Corner("Top Right");
        d.botLeft = Corner("Bottom Left"); d.botRight = Corner("Bottom Right");
        d.middle = Corner("Middle");
        return g;
    }

    internal static GameObject Part(Transform parent, string name, Vector3 local)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = local;
        return g;
    }

    internal static GameObject Box(Transform parent, string name, Vector3 local, Vector3 size, Material mat, PrimitiveType shape = PrimitiveType.Cube)
    {
        var g = GameObject.CreatePrimitive(shape);
        g.name = name;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = local;
        g.transform.localScale = size;
        g.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return g;
    }

    internal static Material Mat(Color c) => new Material(Shader.Find("Standard")) { color = c };
}
