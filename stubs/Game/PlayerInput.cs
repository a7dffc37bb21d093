// Stand-in for the game's InputKey and InputManager: the game input state the host sets, with "down this
// frame" edges computed at the start of each frame.
using System.Collections.Generic;
using UnityEngine;

public enum InputKey { Jump, Crouch, Interact, Use, Grab, Expression1, Expression2, Expression3, Expression4, Expression5, Expression6, Forward, Back, Left, Right }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    internal static readonly HashSet<InputKey> held = new HashSet<InputKey>(), down = new HashSet<InputKey>(), taps = new HashSet<InputKey>();
    static readonly HashSet<InputKey> prev = new HashSet<InputKey>(), release = new HashSet<InputKey>();

    static InputManager() { EngineLoop.PreFrame += Edges; }

    // A tap is held for exactly the frame after it.
    static void Edges()
    {
        held.ExceptWith(release);
        release.Clear();
        down.Clear();
        foreach (var k in held) if (!prev.Contains(k)) down.Add(k);
        prev.Clear();
        prev.UnionWith(held);
        release.UnionWith(taps);
        taps.Clear();
    }

    internal static void ClearInput() { held.Clear(); down.Clear(); taps.Clear(); prev.Clear(); release.Clear(); }

    void Awake() => instance = this;

    public bool AimIsGamepad() => false;
    public Vector2 GamepadAimDeltaGet() => Vector2.zero;

    // Control path of the key's binding; the expressions sit on the digits 4 to 9.
    public string GetKeyString(InputKey _inputKey) => _inputKey switch
    {
        >= InputKey.Expression1 and <= InputKey.Expression6 => "<Keyboard>/" + (_inputKey - InputKey.Expression1 + 4),
        InputKey.Jump => "<Keyboard>/space",
        InputKey.Crouch => "<Keyboard>/leftCtrl",
        InputKey.Interact => "<Keyboard>/e",
        InputKey.Grab => "<Mouse>/leftButton",
        _ => null
    };
}
