// Stand-in for UnityEngine.InputSystem (keyboard and mouse driven by InputHost; edges computed at the start of each frame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl { public string name; }

    public class Keyboard
    {
        static Keyboard cur;
        /// <summary>
        /// Never null in this stub: the keyboard is built on first access, which also hooks the
        /// per-frame edge step, while Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get { InputHost.Init(); return cur ??= new Keyboard(); } }
        internal readonly KeyControl[] keys;
        Keyboard() { keys = new KeyControl[Enum.GetValues<Key>().Length]; foreach (Key k in Enum.GetValues<Key>()) keys[(int)k] = new KeyControl { keyCode = k, name = k.ToString().ToLowerInvariant() }; }
        public KeyControl this[Key k] => keys[(int)k];
        public KeyControl zKey => this[Key.Z];
        // US layout: the key whose name is that text ("z" -> Z, "5" -> Digit5), else null.
        public KeyControl FindKeyOnCurrentKeyboardLayout(string s)
        {
            if (s != null && s.Length == 1 && char.IsDigit(s[0])) s = "Digit" + s;
            foreach (Key k in Enum.GetValues<Key>()) if (string.Equals(k.ToString(), s, StringComparison.OrdinalIgnoreCase)) return this[k];
            return null;
        }
    }

    public class Pointer { public Vector2Control delta = new Vector2Control { name = "delta" }; }

    public class Mouse : Pointer
    {
        static Mouse cur;
        /// <summary>
        /// Likewise never null here, unlike Unity, where Mouse.current is null without a mouse;
        /// reading it also starts the edge hook.
        /// </summary>
        public static Mouse current { get { InputHost.Init(); return cur ??= new Mouse(); } }
        public ButtonControl leftButton = new ButtonControl { name = "left" }, rightButton = new ButtonControl { name = "right" }, middleButton = new ButtonControl { name = "middle" };
        public Vector2Control scroll = new Vector2Control { name = "scroll" };
        internal ButtonControl Button(string b) => b == "left" ? leftButton : b == "right" ? rightButton : b == "middle" ? middleButton : throw new ArgumentException(b);
    }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }
        // "<Keyboard>/z" -> "Z", or "Z [Keyboard]" without OmitDevice.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            string n = path.Substring(path.LastIndexOf('/') + 1);
            n = n.Length == 0 ? n : char.ToUpperInvariant(n[0]) + n.Substring(1);
            int a = path.IndexOf('<'), b = path.IndexOf('>');
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || a < 0 || b < a ? n : n + " [" + path.Substring(a + 1, b - a - 1) + "]";
        }
    }

    public static class InputHost
    {
        static bool on;
        static readonly HashSet<ButtonControl> taps = new();
        static Vector2 delta, scroll;
        internal static void Init()
        {
            if (on) return;
            on = true;
            EngineLoop.PreFrame += Edges;
        }
        static void Edges()
        {
            var m = Mouse.current;
            foreach (var k in Keyboard.current.keys) k.Edge();
            m.leftButton.Edge(); m.rightButton.Edge(); m.middleButton.Edge();
            foreach (var t in taps) t.held = false;
            taps.Clear();
            m.delta.value = delta; m.scroll.value = scroll; delta = scroll = Vector2.zero;
        }
        public static void Hold(Key k) => Keyboard.current[k].held = true;
        public static void Release(Key k) => Keyboard.current[k].held = false;
        public static void Tap(Key k) { Hold(k); taps.Add(Keyboard.current[k]); }
        public static void HoldMouse(string button) => Mouse.current.Button(button).held = true;
        public static void ReleaseMouse(string button) => Mouse.current.Button(button).held = false;
        public static void Click(string button) { HoldMouse(button); taps.Add(Mouse.current.Button(button)); }
        public static void MouseDelta(Vector2 d) { Init(); delta += d; }
        public static void Scroll(float y) { Init(); scroll += new Vector2(0f, y); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool held, down, pressed;
        internal void Edge() { pressed = held && !down; down = held; }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressed;
    }
    public class KeyControl : ButtonControl { public Key keyCode; }
    public class Vector2Control : InputControl { internal Vector2 value; public Vector2 ReadValue() => value; }
}
