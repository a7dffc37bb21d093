// Stand-in for the game's run-wide managers: RunManager (levels, ChangeLevel), StatsManager (items, run money
// and haul), RoundDirector (haul goal, extraction bookkeeping), ExtractionPoint (states, haul), AssetManager,
// ItemManager and the item components (ItemAttributes, ItemEquippable, ItemBattery, ItemOrb, ItemShockwave,
// ItemStaffVoid, ItemVehicle).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelLobby;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    void Awake() => instance = this;

    // Unloads the old scene (DontDestroyOnLoad objects stay) and starts a new LevelGenerator for the next level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (_levelFailed) { levelsCompleted = 0; SemiFunc.StatSetRunCurrency(0); SemiFunc.StatSetRunTotalHaul(0); }
        else if (_completedLevel && SemiFunc.RunIsLevel()) levelsCompleted++;
        levelCurrent = levels[levelsCompleted % levels.Count];
        EngineLoop.UnloadScene();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = levelCurrent;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>(), itemsPurchasedTotal = new Dictionary<string, int>();
    public int runCurrency, runTotalHaul;
    Dictionary<string, string> item = new Dictionary<string, string>();   // instance name → item name
    int itemCount;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int photonViewID)
        => ItemAdd(itemName.Replace("(Clone)", "").Trim(), itemAttributes, photonViewID);

    public void ItemAdd(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        string inst = itemName + "/" + ++itemCount;
        if (itemAttributes != null) itemAttributes.instanceName = inst;
        item[inst] = itemName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName) { if (instanceName != null) item.Remove(instanceName); }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal, haulGoalMax, totalHaul, extractionPointsCompleted, extractionPointSurplus;
    public bool extractionPointActive, allExtractionPointsCompleted, extractionPointDeductionDone;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    void Awake() => instance = this;
}

// A player stepping into the zone (1.5 m) starts it; valuables inside count as haul; at the goal they are cashed in.
public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Surplus }
    public State currentState, stateSetTo;
    public bool isLocked, haulGoalFetched, settingState;
    public int haulGoal, haulCurrent;
    public Sound soundButton, soundHaulIncrease, soundHaulDecrease, soundCancel, soundSuccess;
    public TextMeshPro haulGoalScreen;

    public void UpdateLock(bool _lock) => isLocked = _lock;
    public void HaulGoalSet(int value) { haulGoal = value; haulGoalFetched = true; }
    /// <summary>
    /// This method has no [PunRPC] attribute, which Photon needs before photonView.RPC can call a
    /// method by name, and nothing in this stub calls it. The game reaches this state change
    /// through such an RPC.
    /// </summary>
    void StateSetRPC(State _state, PhotonMessageInfo _info) { currentState = _state; settingState = false; }

    bool Inside(Vector3 p) => new Vector2(p.x - transform.position.x, p.z - transform.position.z).magnitude < 1.5f && p.y < transform.position.y + 2.5f;

    void Update()
    {
        var rd = RoundDirector.instance;
        if (rd == null || isLocked) return;
        if (currentState == State.Idle && !rd.extractionPointActive && SemiFunc.PlayerGetList().Any(p => !p.isDisabled && Inside(p.transform.position)))
        {
            currentState = State.Active;
            HaulGoalSet(Mathf.Max(0, rd.haulGoal - rd.totalHaul));
            rd.extractionPointActive = true;
            rd.extractionPointCurrent = this;
        }
        if (currentState != State.Active) return;
        var loot = rd.physGrabObjects.Where(p => p != null && !p.dead && p.GetComponent<ValuableObject>() != null && Inside(p.transform.position)).ToList();
        haulCurrent = loot.Sum(p => Mathf.RoundToInt(p.GetComponent<ValuableObject>().dollarValueCurrent));
        if (haulGoalScreen != null) haulGoalScreen.text = "$" + haulCurrent + " / $" + haulGoal;
        if (haulCurrent < haulGoal || haulCurrent == 0) return;
        foreach (var p in loot) p.DestroyPhysGrabObject();
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + haulCurrent);
        SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + haulCurrent);
        rd.totalHaul += haulCurrent;
        rd.extractionPointSurplus = haulCurrent - haulGoal;
        rd.extractionPointsCompleted++;
        rd.allExtractionPointsCompleted = rd.extractionPointsCompleted >= rd.extractionPointList.Count;
        rd.extractionPointActive = false;
        rd.extractionPointCurrent = null;
        currentState = haulCurrent > haulGoal ? State.Surplus : State.Success;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableSmall, enemyValuableMedium, enemyValuableBig;
    public Sound soundEquip;
    Color colorYellow = new Color(1f, 0.55f, 0f);
    void Awake() => instance = this;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<PhysGrabObject> powerCrystals = new List<PhysGrabObject>();
    void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName, cachedItemName, instanceName;
    public Sprite icon;

    void Awake()
    {
        if (item != null && item.itemType == SemiFunc.itemType.power_crystal && ItemManager.instance != null)
            ItemManager.instance.powerCrystals.Add(GetComponent<PhysGrabObject>());
    }

    void Start()
    {
        var view = GetComponent<PhotonView>();
        if (StatsManager.instance != null) StatsManager.instance.ItemFetchName(name, this, view != null ? view.ViewID : -1);
    }
}

// Equipping records the slot and owner (the owner's avatar view id, -1 the local player), parks the body with the
// owner (it goes wherever he goes) and fills the local inventory; unequipping puts it back in front of him.
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public int ownerPlayerId = -1, inventorySpotIndex = -1;
    public Sprite ItemIcon;
    public LayerMask ObstructionLayers;

    public bool IsEquipped() => isEquipped;

    PlayerAvatar Owner()
    {
        if (ownerPlayerId < 0) return PlayerAvatar.instance;
        var view = PhotonView.Find(ownerPlayerId);
        return view != null ? view.GetComponent<PlayerAvatar>() : null;
    }

    void LateUpdate()
    {
        var owner = isEquipped ? Owner() : null;
        if (owner != null) transform.position = owner.transform.position + Vector3.up;
    }

    public void RequestEquip(int _spot, int _requestingPlayerId)
    {
        isEquipped = true;
        inventorySpotIndex = _spot;
        ownerPlayerId = _requestingPlayerId;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = true;
        var inv = Inventory.instance;
        var me = PlayerAvatar.instance;
        if (inv != null && me != null && (_requestingPlayerId < 0 || _requestingPlayerId == me.photonView.ViewID) && _spot >= 0 && _spot < inv.spots.Count)
            inv.spots[_spot].CurrentItem = this;
    }

    public void RequestUnequip()
    {
        var owner = isEquipped ? Owner() : null;
        if (owner != null) transform.position = owner.transform.position + owner.transform.rotation * new Vector3(0f, 1f, 0.8f);
        isEquipped = false;
        inventorySpotIndex = ownerPlayerId = -1;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = false;
        if (Inventory.instance != null)
            foreach (var s in Inventory.instance.spots) if (s.CurrentItem == this) s.CurrentItem = null;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public void SetBatteryLife(int _batteryLife) => batteryLife = _batteryLife;
}

public class ItemOrb : MonoBehaviour
{
    public Sound soundOrbBoot, soundOrbShutdown;
}

public class ItemShockwave : MonoBehaviour
{
    public Sound soundExplosion, soundExplosionGlobal;
}

public class ItemStaffVoid : MonoBehaviour
{
    public Sound chargeUpSound, chargeUpSoundLoop, choir01Sound, loadedLowSoundLoop;
}

public class ItemVehicle : MonoBehaviour { }
