// Stand-in for the game's level assets and room parts: Level, LevelValuables, PrefabRef, value presets, Item,
// Module, RoomVolume, ValuableVolume, LevelPoint, PropLight and LightManager (plain data, built by LevelGenerator).
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public Color ColorFilter = Color.white;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

// A prefab reached by its Resources path.
public class PrefabRef
{
    public string PrefabName, ResourcePath;
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath) && Prefab != null;
}

public class ValuePreset : ScriptableObject
{
    public float valueMin, valueMax;
}

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public bool disabled, physicalItem = true;
    public PrefabRef prefab;
    public ValuePreset value;
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Exit }
    public Type type;
}

public class RoomVolume : MonoBehaviour
{
    public Module Module;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck, ModuleConnect, inStartRoom;
    public RoomVolume Room;
}

public class PropLight : MonoBehaviour
{
    public bool turnedOff;
    public float originalIntensity;
    void Awake() { var l = GetComponent<Light>(); if (l != null) originalIntensity = l.intensity; }
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public Sound lampFlickerSound;
    public Transform lightCullTarget;
    void Awake() => instance = this;
}
