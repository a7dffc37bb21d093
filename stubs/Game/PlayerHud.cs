// Stand-in for the game's HUD, menu and small shared classes: HUDCanvas, EnergyUI, CurrencyUI, Aim (crosshair
// states), MenuManager, ChatManager, GameplayManager, Inventory/InventorySpot, TruckScreenText, Sound, SpringFloat.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public string spectateName = "";
    public int spectateShownFrame = -1;
    void Awake() => instance = this;
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    void Awake() => instance = this;

    void Update()
    {
        var pc = PlayerController.instance;
        if (pc != null) GetComponent<TextMeshProUGUI>().text = Mathf.CeilToInt(pc.EnergyCurrent) + "/" + Mathf.CeilToInt(pc.EnergyStart);
    }
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public int shownCurrency;
    void Awake() => instance = this;

    public void FetchCurrency()
    {
        shownCurrency = SemiFunc.StatGetRunCurrency();
        GetComponent<TextMeshProUGUI>().text = "$" + shownCurrency + "K";
    }
}

public class Aim : MonoBehaviour
{
    public enum State { Default, Grabbable, Grab, Stop, Hidden }
    public class AimState { public State State; public Sprite Sprite; public Color Color = Color.white; }
    public static Aim instance;
    public List<AimState> aimStates = new List<AimState>();
    public State currentState;

    void Awake()
    {
        instance = this;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        foreach (State s in System.Enum.GetValues(typeof(State)))
            aimStates.Add(new AimState { State = s, Sprite = s == State.Hidden ? null : Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f)) });
    }

    public void SetState(State _state)
    {
        currentState = _state;
        var state = aimStates.Find(a => a.State == _state);
        var img = GetComponent<Image>();
        img.sprite = state.Sprite;
        img.color = state.Color;
    }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { UIhover, UIback, UIdeny, UIclick }
    public static MenuManager instance;
    Object currentMenuPage;
    void Awake() => instance = this;

    /// <summary>
    /// This stub keeps only the effect type and pitch, as a text line added to GameHost.Calls. It
    /// ignores page, volume, soundOnly and always, and it plays no click sound, which the game's
    /// menu does here. MenuEffectMove below likewise drops its volume.
    /// </summary>
    public void MenuEffectClick(MenuClickEffectType effectType, GameObject page, float pitch, float volume, bool soundOnly, bool always)
        => GameHost.Calls.Add($"MenuManager.MenuEffectClick({effectType}, {pitch:0.##})");
    public void MenuEffectMove(float pitch, float volume) => GameHost.Calls.Add($"MenuManager.MenuEffectMove({pitch:0.##})");
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    void Awake() => instance = this;
    public bool StateIsInactive() => !chatActive;
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public bool aimInvertVertical;
    void Awake() => instance = this;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> spots = new List<InventorySpot> { new InventorySpot(), new InventorySpot(), new InventorySpot() };
    void Awake() => instance = this;
    public List<InventorySpot> GetAllSpots() => spots;
}

public class InventorySpot
{
    public ItemEquippable CurrentItem;
    public bool IsOccupied() => CurrentItem != null;
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public TextMeshProUGUI textMesh;
    public Sound newPageSound = new Sound(), typingSound = new Sound(), chatMessageResultSuccess = new Sound(), chatMessageResultFail = new Sound();
    void Awake() => instance = this;
}

// A game sound: its clips and base volume/pitch; playing is recorded (no audio output).
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f, Pitch = 1f;
    public int Plays;
    public Vector3 LastPosition;
    public float LastVolume;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        Plays++;
        GameHost.Calls.Add("Sound.Play at " + position);
        LastPosition = position;
        LastVolume = Volume * volumeMultiplier;
    }
}

public class SpringFloat
{
    public float damping = 0.5f, speed = 10f;
    public float lastPosition, springVelocity;
}
