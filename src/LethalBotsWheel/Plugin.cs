/*
 * Registers a BepInEx plugin that declares the command wheel's settings and turns the open-button
 * setting into either a mouse button or a keyboard key. Awake sets the static instance and logger
 * first, then binds every config entry and parses the open key and the four page and target binds.
 * Each of those five settings also re-parses whenever its value changes, so edits apply without a
 * restart. Only after all that does Awake create a hidden, persistent GameObject carrying
 * WheelRunner and call FollowFix.Install. Mode and KbKey hold the parsed open input, and
 * IsOpenHeld and IsOpenPressed read them on each query.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Lanbevik.LethalBotsWheel
{
    /// <summary>
    /// The hard dependency makes BepInEx refuse to load this plugin unless the named plugin is also
    /// installed.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION), BepInDependency("T-Rizzle.LethalBots", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after GUID, so changing it would start users on
        /// a fresh file with every setting back at its default.
        /// </summary>
        public const string GUID = "Lanbevik.LethalBotsWheel", NAME = "LethalBotsWheel", VERSION = "1.29.21";
        /// <summary>
        /// Both are static so other classes can reach the plugin and its logger without a
        /// reference; they stay null until Awake runs.
        /// </summary>
        internal static Plugin Instance; internal static ManualLogSource Log;

        // config
        internal ConfigEntry<string> cOpenKey, cActivation;
        /// <summary>
        /// These entries are read through their Value property wherever they are used, so a value
        /// changed at runtime is picked up on the next read.
        /// </summary>
        internal ConfigEntry<float> cRadius;
        internal ConfigEntry<bool> cCursorFreeRoam;
        internal ConfigEntry<float> cDeadzone;
        internal ConfigEntry<float> cCursorSize;
        internal ConfigEntry<bool> cFreezeView;
        internal ConfigEntry<string> cNextPage, cPrevPage, cNextTarget, cPrevTarget;
        internal ConfigEntry<bool> cInvertScroll;
        internal ConfigEntry<bool> cScrollTarget;
        internal ConfigEntry<bool> cWalkieRange;
        internal ConfigEntry<bool> cLongRangeWalkie;
        internal ConfigEntry<bool> cControlWhileDead;
        internal ConfigEntry<bool> cFollowKeepsUp;
        internal ConfigEntry<bool> cAutoScavengeDead;
        internal ConfigEntry<float> cFollowRange;
        internal ConfigEntry<float> cNumX, cNumY;
        internal ConfigEntry<float> cCenterScale;

        /// <summary>
        /// Each Bind is created with the plugin and never replaced; Parse updates the same object
        /// in place, so any code holding one of these references sees the re-parsed binding.
        /// </summary>
        internal readonly Bind bindNextPage = new Bind(), bindPrevPage = new Bind(), bindNextTarget = new Bind(), bindPrevTarget = new Bind();

        /// <summary>
        /// Keyboard is the only mode that uses KbKey; every other mode names a Mouse button.
        /// </summary>
        internal enum OpenMode { Keyboard, MouseForward, MouseBack, MouseMiddle, MouseLeft, MouseRight }
        /// <summary>
        /// These initial values last only until Awake calls ParseOpen. With the default OpenKey
        /// "V", no mouse alias matches, the name parses as Key.V, and Mode becomes Keyboard.
        /// </summary>
        internal OpenMode Mode = OpenMode.MouseForward;
        internal Key KbKey = Key.V;

        /// <summary>
        /// The check is null-safe, ignores case and surrounding spaces, and is re-evaluated on
        /// every read. Only "toggle" selects toggle mode, so "Hold", an empty value or a
        /// misspelling all mean hold.
        /// </summary>
        internal bool IsToggle { get { return cActivation != null && string.Equals((cActivation.Value ?? "").Trim(), "toggle", System.StringComparison.OrdinalIgnoreCase); } }

        void ParseOpen(string s)
        {
            // Normalising first lets "Mouse5", " MOUSE5 " and a null value all reach the switch in
            // one form; null becomes the empty string.
            s = (s ?? "").Trim().ToLower();
            switch (s)
            {
                // The numbering follows the common mouse convention, so mouse5 is the forward
                // thumb button and mouse4 is the back one.
                case "mouse5": case "mb5": case "forward": case "forwardbutton": Mode = OpenMode.MouseForward; return;
                case "mouse4": case "mb4": case "back": case "backbutton":       Mode = OpenMode.MouseBack; return;
                case "mouse3": case "mb3": case "middle": case "middlebutton": case "mousemiddle": Mode = OpenMode.MouseMiddle; return;
                case "mouse1": case "mb1": case "left": case "mouseleft": Mode = OpenMode.MouseLeft; return;
                case "mouse2": case "mb2": case "right": case "mouseright": Mode = OpenMode.MouseRight; return;
            }
            // Any name the earlier cases do not match is tried as a Unity Input System Key,
            // ignoring case; a number or "none" is no key name. If that also fails, the result is
            // the keyboard key V with a warning, so the open button is never left unset.
            if (Bind.TryParseKeyName(s, out Key k) && k != Key.None) { Mode = OpenMode.Keyboard; KbKey = k; }
            else { Log.LogWarning($"Couldn't parse OpenKey '{s}', defaulting to V."); Mode = OpenMode.Keyboard; KbKey = Key.V; }
        }

        /// <summary>
        /// Returns true on every frame the input is down. If no mouse or keyboard device exists,
        /// Mouse.current or Keyboard.current is null, and the method returns false instead of
        /// throwing.
        /// </summary>
        internal bool IsOpenHeld()
        {
            switch (Mode)
            {
                case OpenMode.MouseForward: return Mouse.current != null && Mouse.current.forwardButton.isPressed;
                case OpenMode.MouseBack:    return Mouse.current != null && Mouse.current.backButton.isPressed;
                case OpenMode.MouseMiddle:  return Mouse.current != null && Mouse.current.middleButton.isPressed;
                case OpenMode.MouseLeft:    return Mouse.current != null && Mouse.current.leftButton.isPressed;
                case OpenMode.MouseRight:   return Mouse.current != null && Mouse.current.rightButton.isPressed;
                // The default arm covers OpenMode.Keyboard and reads the key parsed into KbKey.
                default:                    return Keyboard.current != null && Keyboard.current[KbKey].isPressed;
            }
        }

        // edge: just pressed this frame (for Toggle open)
        internal bool IsOpenPressed()
        {
            // wasPressedThisFrame is true only on the frame the press begins, so holding the
            // button down does not fire again on later frames.
            switch (Mode)
            {
                case OpenMode.MouseForward: return Mouse.current != null && Mouse.current.forwardButton.wasPressedThisFrame;
                case OpenMode.MouseBack:    return Mouse.current != null && Mouse.current.backButton.wasPressedThisFrame;
                case OpenMode.MouseMiddle:  return Mouse.current != null && Mouse.current.middleButton.wasPressedThisFrame;
                case OpenMode.MouseLeft:    return Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
                case OpenMode.MouseRight:   return Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;
                default:                    return Keyboard.current != null && Keyboard.current[KbKey].wasPressedThisFrame;
            }
        }

        /// <summary>
        /// Unity calls Awake once, when the plugin component is created.
        /// </summary>
        void Awake()
        {
            // This must come first, because ParseOpen logs through Log when it cannot parse a
            // name.
            Instance = this; Log = Logger;
            Lanbevik.SharedUnstuck.SharedUnstuck.Init(Logger);
            // Config.Bind returns the value already saved in the config file if there is one.
            // Otherwise it uses the default given here and writes it out with this description.
            cOpenKey = Config.Bind("General", "OpenKey", "V",
                "Hold this to open the command wheel; release on a slice to run it. Default is the keyboard key V. If your mouse has extra buttons you can use: Mouse5 (forward thumb button), Mouse4 (back thumb button), Mouse3 (middle/scroll click), Mouse1/Mouse2 (left/right). Any keyboard key name also works (C, LeftAlt, F, ...).");
            cActivation = Config.Bind("General", "Activation", "Hold",
                "How the open button works. 'Hold' = the wheel is open only while you hold the button and fires the slice you're pointing at when you release. 'Toggle' = press once to open (it stays open), then press again to fire the selected slice.");
            cRadius = Config.Bind("General", "WheelSize", 240f,
                "Size of the wheel, in pixels (this is the radius, so the wheel is roughly twice this across). Bigger = larger wheel.");
            cCursorFreeRoam = Config.Bind("General", "CursorFreeRoam", true,
                "Fortnite-style: let the aiming cursor fly out past the wheel toward the screen edge, so you can flick in a direction to pick a slice instead of stopping at the ring. Turn off to clamp the cursor to the wheel edge (old behavior).");
            // This value is in screen pixels measured from the wheel's centre, the same unit as
            // WheelSize.
            cDeadzone = Config.Bind("General", "Deadzone", 45f,
                "How far (in pixels) you must move the mouse from center before a slice is selected. Release inside this dead zone to cancel without running anything. Note: the wheel always keeps the dead zone at least as large as the center hub, so a slice never triggers while you're hovering the middle — raise this only if you want even more leeway.");
            cCursorSize = Config.Bind("General", "CursorSize", 16f,
                "Size (in pixels) of the aiming cursor dot in the middle of the wheel. Bigger = easier to see.");
            cFreezeView = Config.Bind("General", "FreezeViewWhileOpen", true,
                "Freeze your camera while the wheel is open, so aiming at a slice doesn't also spin your view. Recommended on.");
            cControlWhileDead = Config.Bind("General", "ControlBotsWhileDead", false,
                "Let you open the wheel and command your bots even after you've died (while spectating). Commands that need a living body (Follow, Regroup, Go To Bot, Teleport Me) are greyed out and can't be selected while you're dead; everything else (Lead Way, To Ship, Transfer, Collect Delivery, etc.) still works. Default off.");
            cFollowKeepsUp = Config.Bind("General", "FollowKeepsUpWhenFar", true,
                "Fixes bots giving up on Follow when you're far away. Base LethalBots stops pathing to you once you're past ~25m and instead needs line of sight — so if you round a corner or go into another room, the bot 'loses' you and wanders off. With this on, a bot that's in your follow group keeps pathing to your actual position even without line of sight, so it catches up instead of giving up. Only affects bots actively following you. Default on.");
            cAutoScavengeDead = Config.Bind("General", "AutoScavengeWhenDead", false,
                "When YOU die, keep your bots working instead of standing around — and resume the RIGHT task. Base LethalBots pulls your bots off whatever they're doing into 'where did my leader go' idle states when you go down, so even a bot mid-haul or mid-scavenge stops. With this on, while you're dead the mod puts each idle bot back on what it was doing: a bot that was hauling loot to the ship resumes hauling, a scavenger resumes scavenging (default if it had no clear task). Bots that are fighting, reviving, or manning the ship are left alone. Stops the moment you're revived. Default off.");
            cFollowRange = Config.Bind("General", "MaxFollowLeadRange", 50f,
                "Follow and Lead Way grey out on the wheel when the bot you're targeting is farther than this many metres from you, so you can't yank a bot that's across the map. If you target 'All Bots' or 'Nearest', it stays available as long as at least one targeted bot is within range. Set to 0 to turn the range limit off (all commands always selectable).");
            // These two entries go in their own "Advanced" section, apart from the rest.
            cNumX = Config.Bind("Advanced", "HotkeyNumberNudgeX", 0f,
                "Fine-tune the horizontal position of the 1-8 hotkey numbers inside their chips, in pixels (+ = right). Leave 0 unless they look off-center on your resolution.");
            cNumY = Config.Bind("Advanced", "HotkeyNumberNudgeY", 1f,
                "Fine-tune the vertical position of the 1-8 hotkey numbers inside their chips, in pixels (+ = down). Bold digits tend to sit a hair high, so a small positive value centers them.");
            // This entry is a multiplier, not a pixel size; 1.0 leaves the centre text unscaled.
            cCenterScale = Config.Bind("General", "CenterTextScale", 1.2f,
                "Scales the text in the middle of the wheel — the selected command name, the target line, and the two hint lines. 1.0 = the original size; raise it for bigger, more readable center text (long target names still auto-shrink to fit, but the whole cluster scales up).");
            // Bind strings use the same kind of names as OpenKey, so "mouse2" is the right button.
            // PrevPageBind and the two target binds use "none" as their default.
            cNextPage = Config.Bind("General", "NextPageBind", "mouse2",
                "Button/key to flip to the NEXT page while the wheel is open. Default: right-click.");
            cPrevPage = Config.Bind("General", "PrevPageBind", "none",
                "Optional button/key to flip to the PREVIOUS page. 'none' to disable.");
            cNextTarget = Config.Bind("General", "NextTargetBind", "none",
                "Optional button/key to cycle to the NEXT target (the scroll wheel always cycles too). 'none' to disable.");
            cPrevTarget = Config.Bind("General", "PrevTargetBind", "none",
                "Optional button/key to cycle to the PREVIOUS target. 'none' to disable.");
            cInvertScroll = Config.Bind("General", "InvertTargetScroll", false,
                "Flip which direction the scroll wheel cycles through targets.");
            cScrollTarget = Config.Bind("General", "ScrollCyclesTarget", true,
                "Let the mouse scroll wheel cycle the target (All Bots / Nearest / a bot by name) while the wheel is open. Turn this off if you'd rather only use the NextTargetBind / PrevTargetBind keys, or if scroll conflicts with something else.");
            cWalkieRange = Config.Bind("General", "WalkieRange", true,
                "If on, Follow and Lead Way stay usable on a far-away bot (instead of greying out past MaxFollowLeadRange) when you are holding an active walkie-talkie AND that bot is carrying a walkie-talkie. Lets you command distant bots over the radio. Default on.");
            cLongRangeWalkie = Config.Bind("General", "LongRangeNeedsWalkie", false,
                "Radio-range mode. When on, EVERY command (not just Follow and Lead Way) greys out on a bot farther than MaxFollowLeadRange unless you and that bot both have a walkie-talkie, so you can only order distant bots over the radio. Go To Bot is exempt since its whole purpose is reaching a far bot. Off by default (only Follow and Lead Way are range-limited).");

            // Each setting is parsed once now, so the parsed state is valid before any frame runs.
            // The handler after it re-parses only when the value later changes.
            ParseOpen(cOpenKey.Value);
            // The handlers ignore the event arguments and re-read the entry's current Value, so
            // they always parse the newest string.
            cOpenKey.SettingChanged += (_, __) => ParseOpen(cOpenKey.Value);
            bindNextPage.Parse(cNextPage.Value);
            cNextPage.SettingChanged += (_, __) => bindNextPage.Parse(cNextPage.Value);
            bindPrevPage.Parse(cPrevPage.Value);
            cPrevPage.SettingChanged += (_, __) => bindPrevPage.Parse(cPrevPage.Value);
            bindNextTarget.Parse(cNextTarget.Value);
            cNextTarget.SettingChanged += (_, __) => bindNextTarget.Parse(cNextTarget.Value);
            bindPrevTarget.Parse(cPrevTarget.Value);
            cPrevTarget.SettingChanged += (_, __) => bindPrevTarget.Parse(cPrevTarget.Value);

            // DontDestroyOnLoad keeps the runner alive across scene loads. HideAndDontSave hides
            // it from the hierarchy and stops it being saved with a scene or unloaded as unused.
            var go = new GameObject("LethalBotsWheel_Runner");
            DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave;
            // The runner is added only after every entry is bound and parsed, so its code starts
            // with populated settings.
            go.AddComponent<WheelRunner>();
            FollowFix.Install();

            // The message shows the raw OpenKey string next to the parsed Mode. With the defaults,
            // for example, it prints "[V] (Keyboard, Hold)", which lets a user see whether a name
            // fell back to V.
            Log.LogInfo($"LethalBotsWheel v{VERSION} active. [{cOpenKey.Value}] ({Mode}, {cActivation.Value}); scroll = target, [{cNextPage.Value}] = page.");
        }
    }
}
