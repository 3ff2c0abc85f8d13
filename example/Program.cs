/*
 * Drives the plug-in from a text console. Main builds a World from the command-line bot names,
 * loads the plug-in with its config under BepInEx/config in the working directory, and runs one
 * frame. Each stdin line is then split into words and handed to Run, which picks a command by word
 * count and then by first word. Run changes devices, bodies, bots, the round or config entries,
 * and only tap, frames and wait advance time. A rejected command, or an argument that throws
 * FormatException, prints the usage text, and reading continues.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LethalBotsWheel.Example
{
    /// <summary>Loads the plug-in into a small world, then reads one command a line from standard
    /// input. Input and world commands apply to the next frame.</summary>
    static class Program
    {
        const string Usage = "commands: press|release|tap X, move DX DY, scroll Y, frames N, wait S, screen, bots, at WHO X Y Z, look WHO, die, revive, spectate WHO, terminal WHO on|off, typing on|off, walkie WHO on|off|none, suit N, inside WHO on|off, landed on|off, dropship land|leave, stuck WHO, los WHO, set Section.Key VALUE";

        /// <summary>
        /// The one scene every command acts on; Main sets it before any line is read.
        /// </summary>
        static World w;

        static void Main(string[] args)
        {
            w = World.Create(args);
            w.Load(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            w.Frames(1);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator splits on any whitespace and RemoveEmptyEntries drops the gaps,
                // so "  tap   left " gives [tap, left].
                var a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                try
                {
                    // Only FormatException is turned into the usage text. F, On, Button, Bot and
                    // config parsing throw it for bad arguments; any other exception ends the
                    // loop.
                    if (!Run(a)) Console.WriteLine(Usage);
                }
                catch (FormatException) { Console.WriteLine(Usage); }
            }
        }

        /// <summary>
        /// Invariant culture makes '.' the decimal point whatever the machine's locale.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Case-sensitive: only lower-case on and off pass, and anything else, ON included, throws
        /// FormatException.
        /// </summary>
        static bool On(string s) { if (s == "on") return true; if (s == "off") return false; throw new FormatException(); }

        static bool Run(string[] a)
        {
            // Only the command word is lower-cased. Arguments keep their case, which matters for
            // On and config values, while names are matched case-insensitively later.
            string cmd = a[0].ToLowerInvariant();
            // Dispatching on word count first sends a known command with the wrong number of
            // arguments to false, e.g. press alone or at with two coordinates.
            switch (a.Length)
            {
                case 1:
                    switch (cmd)
                    {
                        case "screen": ShowScreen(); return true;
                        case "bots": Bots(); return true;
                        case "die": w.Player.isPlayerDead = true; w.Player.isPlayerControlled = false; return true;
                        // Revive undoes both flags set by die and also clears whom the player
                        // spectates.
                        case "revive": w.Player.isPlayerDead = false; w.Player.isPlayerControlled = true; w.Player.spectatedPlayerScript = null; return true;
                    }
                    return false;
                case 2:
                    switch (cmd)
                    {
                        case "press": Button(a[1]).Press(); return true;
                        case "release": Button(a[1]).Release(); return true;
                        // Press, one frame so the button reads as just pressed, release, then one
                        // more frame so it reads as up; tap therefore advances two frames.
                        case "tap": var b = Button(a[1]); b.Press(); w.Frames(1); b.Release(); w.Frames(1); return true;
                        // Scroll and move amounts sum until the next frame: scroll 1 then scroll 2
                        // reads as (0, 3) in that frame and zero in the one after.
                        case "scroll": w.Mouse.scroll.Add(new Vector2(0f, F(a[1]))); return true;
                        case "frames": w.Frames(int.Parse(a[1], CultureInfo.InvariantCulture)); return true;
                        case "wait": w.Wait(F(a[1])); return true;
                        case "look": w.LookAt(Body(a[1]).transform.position); return true;
                        case "spectate": w.Player.spectatedPlayerScript = Body(a[1]); return true;
                        case "typing": w.Player.isTypingChat = On(a[1]); return true;
                        case "suit": w.Player.currentSuitID = int.Parse(a[1], CultureInfo.InvariantCulture); return true;
                        case "landed":
                            // Keeps inShipPhase the opposite of shipHasLanded and clears
                            // shipIsLeaving, so landed off returns to the ship phase rather than a
                            // departure.
                            w.Round.shipHasLanded = On(a[1]); w.Round.inShipPhase = !w.Round.shipHasLanded; w.Round.shipIsLeaving = false;
                            return true;
                        case "dropship": Dropship(a[1]); return true;
                        case "stuck": Bot(a[1]).State.OnBotStuck(); return true;
                        case "los":
                            var seen = Bot(a[1]).CheckLOSForTarget(60f, 25, 10);
                            Console.WriteLine("[los] " + a[1] + (seen != null ? " keeps " + seen.playerUsername : " sees no target"));
                            return true;
                    }
                    return false;
                case 3:
                    switch (cmd)
                    {
                        case "move": w.Mouse.delta.Add(new Vector2(F(a[1]), F(a[2]))); return true;
                        case "terminal": Body(a[1]).inTerminalMenu = On(a[2]); return true;
                        case "walkie": Walkie(Body(a[1]), a[2]); return true;
                        case "inside":
                            var p = Body(a[1]); p.isInsideFactory = On(a[2]);
                            // A bot's isOutside is kept the opposite of its body's
                            // isInsideFactory; for the player Find returns null and only the flag
                            // changes.
                            var bot = w.Bots.Find(x => x.NpcController.Npc == p);
                            if (bot != null) bot.isOutside = !p.isInsideFactory;
                            return true;
                        case "set": return Set(a[1], a[2]);
                    }
                    return false;
                case 5:
                    if (cmd != "at") return false;
                    var pos = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                    var who = Body(a[1]);
                    // For a bot both the body and its separate AI object move, as World keeps them
                    // as two GameObjects at the same point.
                    who.transform.position = pos;
                    var moved = w.Bots.Find(x => x.NpcController.Npc == who);
                    if (moved != null) moved.transform.position = pos;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mouse button names are tried first; any other word is read as a Key name,
        /// case-insensitively, and Key.None is refused because the keyboard has no such key.
        /// </summary>
        static ButtonControl Button(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "left": return w.Mouse.leftButton;
                case "right": return w.Mouse.rightButton;
                case "middle": return w.Mouse.middleButton;
                case "back": return w.Mouse.backButton;
                case "forward": return w.Mouse.forwardButton;
            }
            if (Enum.TryParse(name, true, out Key k) && k != Key.None) return w.Keyboard[k];
            throw new FormatException();
        }

        /// <summary>
        /// An unknown bot name becomes FormatException, so the command prints the usage.
        /// </summary>
        static LethalBotAI Bot(string name) { return w.Bot(name) ?? throw new FormatException(); }

        static PlayerControllerB Body(string name)
        {
            // player and me, in any case, mean the local player; every other name must be a bot,
            // whose body is its NpcController's Npc.
            if (string.Equals(name, "player", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "me", StringComparison.OrdinalIgnoreCase)) return w.Player;
            return Bot(name).NpcController.Npc;
        }

        static void Walkie(PlayerControllerB p, string mode)
        {
            // On is called here only to check the mode before anything changes, so a bad mode
            // throws with the slots untouched.
            if (mode != "none") On(mode);
            // Every walkie-talkie already held is dropped and its holder cleared, so the body ends
            // with at most the new one.
            for (int i = 0; i < p.ItemSlots.Length; i++)
                if (p.ItemSlots[i] is WalkieTalkie old) { old.playerHeldBy = null; p.ItemSlots[i] = null; }
            if (mode == "none") return;
            var wt = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            wt.playerHeldBy = p; wt.isBeingUsed = mode == "on";
            // The new walkie-talkie always takes slot 0, replacing whatever item was there.
            p.ItemSlots[0] = wt;
        }

        static void Dropship(string mode)
        {
            // Reuses the scene's ItemDropship when one exists, so repeated commands act on the
            // same dropship.
            var ds = UnityEngine.Object.FindObjectOfType<ItemDropship>() ?? new GameObject("ItemDropship").AddComponent<ItemDropship>();
            if (mode == "land") ds.shipLanded = true;
            else if (mode == "leave") ds.shipLanded = false;
            else throw new FormatException();
            Console.WriteLine("[dropship] " + (ds.shipLanded ? "landed" : "left"));
        }

        static bool Set(string name, string value)
        {
            // A name with no dot cannot be Section.Key, so it returns false and prints the usage.
            int dot = name.IndexOf('.');
            if (dot < 0) return false;
            // The whole Section.Key text is compared case-insensitively against each entry; the
            // first match wins, and no match returns false.
            foreach (ConfigEntryBase e in w.Plugin.Config.Entries)
                if (string.Equals(e.Section + "." + e.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The text is parsed for the entry's type; a bad value throws FormatException,
                    // caught in Main. A value can't hold spaces, as set takes exactly three words.
                    e.SetSerializedValue(value);
                    Console.WriteLine("[config] " + e.Section + "." + e.Key + " = " + e.GetSerializedValue());
                    return true;
                }
            return false;
        }

        static void ShowScreen()
        {
            foreach (var d in Engine.Drawn)
            {
                string what = d.Text != null ? "text \"" + d.Text + "\"" : "texture " + d.Texture.width + "x" + d.Texture.height;
                // The angle appears only when nonzero, rounded to whole degrees: 44.6 prints as
                // turned 45°.
                string turn = d.Angle != 0f ? " turned " + d.Angle.ToString("F0", CultureInfo.InvariantCulture) + "°" : "";
                Console.WriteLine("[screen] " + what + " at " + d.Rect + turn);
            }
            Console.WriteLine("[screen] " + Engine.Drawn.Count + " items");
        }

        static void Bots()
        {
            foreach (var b in w.Bots)
            {
                var n = b.NpcController.Npc;
                var leader = w.Groups.LeaderOf(n);
                string walkie = "none";
                // With several walkie-talkies the last one in slot order decides on or off; none
                // means no slot holds one.
                foreach (var s in n.ItemSlots) if (s is WalkieTalkie wt) walkie = wt.isBeingUsed ? "on" : "off";
                Console.WriteLine("[bot] " + b.LethalBotIdentity.Name + ": " + b.State.GetType().Name + " at " + n.transform.position
                    + (n.isInsideFactory ? " inside" : " outside") + ", leader " + (leader != null ? leader.playerUsername : "none")
                    + ", suit " + n.currentSuitID + ", walkie " + walkie + (n.inTerminalMenu ? ", at the terminal" : ""));
            }
            // The delivery flag is a static on CollectPurchasedItemsState, shared by all bots, so
            // it is printed once after the list.
            Console.WriteLine("[bot] delivery latch " + (CollectPurchasedItemsState.CollectDeliveredItems ? "on" : "off"));
        }
    }
}
