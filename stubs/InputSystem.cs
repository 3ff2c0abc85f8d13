// Stand-in for Unity's Input System (UnityEngine.InputSystem), not the real package: a mouse and
// a keyboard whose buttons the host presses and releases, and action maps that can be switched
// on and off. Each frame (InputSystem.Update) turns what the host did into this frame's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
        internal abstract void NewFrame();
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        internal override void NewFrame()
        {
            foreach (var b in new[] { leftButton, rightButton, middleButton, backButton, forwardButton }) b.NewFrame();
            delta.NewFrame(); scroll.NewFrame();
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key]
        {
            get
            {
                // A keyboard has no key None and none outside the Key names.
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl();
                return k;
            }
        }
        public KeyControl digit1Key { get { return this[Key.Digit1]; } }
        public KeyControl digit2Key { get { return this[Key.Digit2]; } }
        public KeyControl digit3Key { get { return this[Key.Digit3]; } }
        public KeyControl digit4Key { get { return this[Key.Digit4]; } }
        public KeyControl digit5Key { get { return this[Key.Digit5]; } }
        public KeyControl digit6Key { get { return this[Key.Digit6]; } }
        public KeyControl digit7Key { get { return this[Key.Digit7]; } }
        public KeyControl digit8Key { get { return this[Key.Digit8]; } }
        public KeyControl numpad1Key { get { return this[Key.Numpad1]; } }
        public KeyControl numpad2Key { get { return this[Key.Numpad2]; } }
        public KeyControl numpad3Key { get { return this[Key.Numpad3]; } }
        public KeyControl numpad4Key { get { return this[Key.Numpad4]; } }
        public KeyControl numpad5Key { get { return this[Key.Numpad5]; } }
        public KeyControl numpad6Key { get { return this[Key.Numpad6]; } }
        public KeyControl numpad7Key { get { return this[Key.Numpad7]; } }
        public KeyControl numpad8Key { get { return this[Key.Numpad8]; } }
        internal override void NewFrame() { foreach (var k in _keys.Values) k.NewFrame(); }
    }

    public class InputActionMap
    {
        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionMap(string name) { this.name = name; }
        public void Enable() { if (!enabled) Console.WriteLine("[input] " + name + " map on"); enabled = true; }
        public void Disable() { if (enabled) Console.WriteLine("[input] " + name + " map off"); enabled = false; }
    }

    public class InputActionAsset
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps { get { return _maps; } }
        /// <summary>
        /// A map whose name is already in the asset is simply added here, whereas Unity's
        /// AddActionMap throws for a duplicate name.
        /// </summary>
        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> _devices = new List<InputDevice>();
        public static InputActionAsset actions { get; set; }

        /// <summary>Adds a device and makes it the current one of its kind.</summary>
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T();
            _devices.Add(d);
            if (d is Mouse m) Mouse.current = m;
            if (d is Keyboard k) Keyboard.current = k;
            return d;
        }

        public static void RemoveDevice(InputDevice d)
        {
            _devices.Remove(d);
            if (Mouse.current == d) Mouse.current = null;
            if (Keyboard.current == d) Keyboard.current = null;
        }

        /// <summary>Starts a new input frame: what the host pressed, released and moved since the last one.</summary>
        public static void Update() { foreach (var d in _devices) d.NewFrame(); }

        internal static void Reset()
        {
            _devices.Clear(); Mouse.current = null; Keyboard.current = null; actions = null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool _down;
        public bool isPressed { get; private set; }
        /// <summary>True only in the frame the button went down.</summary>
        public bool wasPressedThisFrame { get; private set; }
        public void Press() { _down = true; }
        public void Release() { _down = false; }
        internal void NewFrame() { wasPressedThisFrame = _down && !isPressed; isPressed = _down; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        Vector2 _pending, _value;
        public Vector2 ReadValue() { return _value; }
        /// <summary>The host's movement, summed until the next frame reads it.</summary>
        public void Add(Vector2 v) { _pending += v; }
        internal void NewFrame() { _value = _pending; _pending = Vector2.zero; }
    }
}
