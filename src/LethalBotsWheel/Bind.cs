using System;
using UnityEngine.InputSystem;

namespace Lanbevik.LethalBotsWheel
{
    /// <summary>
    /// A configurable input binding: a keyboard key *or* a mouse button.
    ///
    /// The mouse buttons (left, right, middle, back = Mouse4, forward = Mouse5) are matched by
    /// name. Anything else is parsed as an Input System `Key` name and read through
    /// `Keyboard.current[Key.X]`, so any keyboard key can be the trigger.
    /// `none`, `off` or an empty value disables it.
    /// </summary>
    internal class Bind
    {
        private enum Kind { None, Keyboard, MForward, MBack, MMiddle, MLeft, MRight }
        private Kind _kind = Kind.None;
        private Key _key = Key.None;

        /// <summary>Parses e.g. "mouse5", "middle", or any Input System key name (W, F1..F12, ...).
        /// Names are matched ignoring upper/lowercase.</summary>
        public void Parse(string s)
        {
            // Lowercasing first is what lets the switch below use only lowercase labels; a null
            // config value is treated like an empty one and disables the bind.
            s = (s ?? "").Trim().ToLower();
            switch (s)
            {
                // The mouse aliases are checked before Enum.TryParse, so a name here never reaches
                // the Key enum even if it could parse as one.
                case "": case "none": case "off": _kind = Kind.None; return;
                case "mouse5": case "mb5": case "forward": case "forwardbutton": _kind = Kind.MForward; return;
                case "mouse4": case "mb4": case "back": case "backbutton": _kind = Kind.MBack; return;
                case "mouse3": case "mb3": case "middle": case "middlebutton": case "mousemiddle": _kind = Kind.MMiddle; return;
                case "mouse1": case "mb1": case "left": case "mouseleft": _kind = Kind.MLeft; return;
                case "mouse2": case "mb2": case "right": case "mouseright": _kind = Kind.MRight; return;
            }
            if (TryParseKeyName(s, out Key parsed)) { _kind = Kind.Keyboard; _key = parsed; return; }
            // Otherwise (typo, garbage value, unknown name), fall back to "no key" instead
            // of throwing.
            if (Plugin.Log != null) Plugin.Log.LogWarning("LethalBotsWheel: couldn't parse bind '" + s + "', disabling it.");
            // _key is left as it was; only _kind decides behaviour, so a stale key is harmless.
            _kind = Kind.None;
        }

        /// <summary>Parses a Key by its name alone, ignoring case. Only a name counts: TryParse alone
        /// would also take a number such as "5" as whatever Key has that value.</summary>
        internal static bool TryParseKeyName(string s, out Key key)
        {
            key = Key.None;
            return Array.Exists(Enum.GetNames(typeof(Key)), n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase))
                && Enum.TryParse(s, true, out key);
        }

        /// <summary>True on the frame the bound key or button was pressed.</summary>
        public bool Pressed()
        {
            // Mouse.current or Keyboard.current can be null when no such device is attached; each
            // case then reports not pressed instead of throwing.
            switch (_kind)
            {
                case Kind.MForward: { var m = Mouse.current; return m != null && m.forwardButton.wasPressedThisFrame; }
                case Kind.MBack: { var m = Mouse.current; return m != null && m.backButton.wasPressedThisFrame; }
                case Kind.MMiddle: { var m = Mouse.current; return m != null && m.middleButton.wasPressedThisFrame; }
                case Kind.MLeft: { var m = Mouse.current; return m != null && m.leftButton.wasPressedThisFrame; }
                case Kind.MRight: { var m = Mouse.current; return m != null && m.rightButton.wasPressedThisFrame; }
                case Kind.Keyboard: { var k = Keyboard.current; return k != null && k[_key].wasPressedThisFrame; }
            }
            return false;
        }

        /// <summary>A human label for the HUD (null if disabled).</summary>
        public string Label()
        {
            // Returning null for Kind.None lets the HUD tell a disabled bind apart from a real
            // label.
            switch (_kind)
            {
                case Kind.MForward: return "Mouse5";
                case Kind.MBack: return "Mouse4";
                case Kind.MMiddle: return "M-click";
                case Kind.MLeft: return "L-click";
                case Kind.MRight: return "R-click";
                case Kind.Keyboard: return _key.ToString();
            }
            return null;
        }
    }
}
