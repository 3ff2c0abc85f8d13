/*
 * WheelDriver reads the wheel's centre texts by their vertical offset from the middle of the
 * screen in the last GUI pass, and offers helpers to scroll, press a named control and place a
 * whole order. WheelInputTests uses these to check activation by holding or toggling, the states
 * that block opening, the frozen view, the cancel zone, choosing a slice by angle, the number
 * keys, cycling and remembering targets, page binds and the parsing of key names. A text that
 * isn't drawn reads as null, which is what IsOpen relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace LethalBotsWheel.Tests
{
    /// <summary>Reads the wheel's centre texts off the last OnGUI pass, and drives it.</summary>
    public abstract class WheelDriver : WheelTest
    {
        /// <summary>
        /// LastOrDefault means the latest draw at that height wins. The comparison on y is exact,
        /// so the offsets must match the drawing code to the pixel. With a screen height of 1080,
        /// Center reads y = 474.
        /// </summary>
        static string Text(float dy)
        {
            var d = Engine.Drawn.LastOrDefault(x => x.Text != null && x.Rect.y == Screen.height / 2f + dy);
            return d != null ? d.Text : null;
        }
        protected string Center { get { return Text(-66f); } }   // selected command or "Cancel"
        /// <summary>
        /// The arrows and spaces around the label are trimmed, so "◄  All Bots  ►" reads as "All
        /// Bots".
        /// </summary>
        protected string Target { get { var t = Text(-26f); return t != null ? t.Trim('◄', '►', ' ') : null; } }
        protected string Counter { get { return Text(8f); } }
        protected string Hint { get { return Text(30f); } }
        protected bool IsOpen { get { return Counter != null; } }
        protected List<string> States { get { return W.Bots.Select(b => b.State.GetType().Name).ToList(); } }

        /// <summary>One scroll notch, after the wheel's 0.12 s scroll pause has passed.</summary>
        protected void Scroll(float y) { W.Frames(8); W.Mouse.scroll.Add(new Vector2(0f, y)); W.Frames(1); }
        /// <summary>
        /// Five lower-case mouse names are mapped directly. Anything else is parsed as a Key enum
        /// name, which must match the enum's spelling (for example "LeftAlt" or "F5"), or
        /// Enum.Parse throws.
        /// </summary>
        protected ButtonControl Control(string n)
        {
            var m = W.Mouse;
            switch (n)
            {
                case "left": return m.leftButton; case "right": return m.rightButton; case "middle": return m.middleButton;
                case "back": return m.backButton; case "forward": return m.forwardButton;
            }
            return W.Keyboard[Enum.Parse<Key>(n)];
        }

        /// <summary>Holds V, scrolls to the target (label start), right-clicks to the page, taps the slot's number, releases.</summary>
        protected void Order(int slot, string target = "All Bots", int page = 1)
        {
            Press(Key.V);
            // Scrolls down at most 5 times until the label starts with target. Matching on the
            // prefix lets "Nearest" select "Nearest (Alice)". If nothing matches, the order goes
            // to whatever target is left selected.
            for (int i = 0; i < 5 && !Target.StartsWith(target); i++) Scroll(-1f);
            // Right-clicks at most 3 times until the counter's markup shows the wanted page
            // number. This relies on the right button flipping pages.
            for (int i = 0; i < 3 && !Counter.Contains("PAGE</color> <color=#B9E8F5>" + page); i++) Click(W.Mouse.rightButton);
            // Slot 1 maps to Digit1, slot 2 to Digit2, and so on, which relies on the digit keys
            // being consecutive in the Key enum.
            Tap(Key.Digit1 + (slot - 1));
            Release(Key.V);
        }
    }

    public class WheelInputTests : WheelDriver
    {
        InputActionMap Map(string n) { return W.Actions.actionMaps.First(m => m.name == n); }

        [Fact]
        public void Hold_OpensWhileHeld_FiresOnRelease_GameMapsOffMeanwhile()
        {
            Load();
            Press(Key.V);
            // Moving right picks slice 3, Wait Here. Nothing fires until release, so the bots keep
            // scavenging while the wheel is open.
            Move(200f, 0f);
            Assert.True(IsOpen);
            Assert.Equal("Wait Here", Center);
            Assert.False(Map("Gameplay").enabled);
            Assert.True(Map("UI").enabled);
            Assert.All(W.Bots, b => Assert.IsType<SearchingForScrapState>(b.State));
            Release(Key.V);
            Assert.False(IsOpen);
            Assert.True(Map("Gameplay").enabled);
            Assert.All(W.Bots, b => Assert.IsType<HoldPositionState>(b.State));
        }

        [Fact]
        public void Toggle_OpensOnPress_FiresOnNextPress()
        {
            Load();
            P.cActivation.Value = "Toggle";
            Tap(Key.V);
            // Moving down picks slice 5, To Ship. In Toggle mode, pressing the key again fires the
            // order and closes the wheel.
            Move(0f, -200f);
            Assert.True(IsOpen);
            Assert.Equal("To Ship", Center);
            Press(Key.V);
            Assert.False(IsOpen);
            Assert.All(W.Bots, b => Assert.Equal(Vector3.zero, b.transform.position));
        }

        [Fact]
        public void NoOpen_InTerminal_Typing_OrDead_UnlessControlBotsWhileDead()
        {
            Load();
            var p = W.Player;
            // Each blocking flag is tried on its own and cleared before the next one, so each
            // refusal is caused by that flag alone.
            p.inTerminalMenu = true;
            Press(Key.V); Assert.False(IsOpen); Release(Key.V);
            p.inTerminalMenu = false; p.isTypingChat = true;
            Press(Key.V); Assert.False(IsOpen); Release(Key.V);
            p.isTypingChat = false; p.isPlayerDead = true; p.isPlayerControlled = false;
            Press(Key.V); Assert.False(IsOpen); Release(Key.V);
            P.cControlWhileDead.Value = true;
            Press(Key.V); Assert.True(IsOpen);
        }

        [Fact]
        public void View_IsFrozenWhileOpen_FreeAfterClose()
        {
            Load();
            var body = W.Player.transform;
            var cam = W.Player.gameplayCamera.transform;
            Press(Key.V);
            // Rotations applied during one open frame are undone, so the body and the camera both
            // read 0° after the frame. After release, the body keeps its 90°.
            body.rotation = Quaternion.Yaw(90f); cam.localRotation = Quaternion.Yaw(30f);
            W.Frames(1);
            Assert.Equal(0f, body.rotation.yaw, 3);
            Assert.Equal(0f, cam.localRotation.yaw, 3);
            Release(Key.V);
            body.rotation = Quaternion.Yaw(90f);
            W.Frames(1);
            Assert.Equal(90f, body.rotation.yaw, 3);
        }

        [Fact]
        public void ReleaseInsideDeadZone_Cancels()
        {
            Load();
            Press(Key.V);
            Move(0f, 120f);                 // past Deadzone 45 but inside the hub (~136 px)
            Assert.Equal("Cancel", Center);
            // 120 + 30 = 150 px is past the hub, which lands on Follow. Moving back 30 px returns
            // into the hub, so the release cancels with no order, chat or tip.
            Move(0f, 30f);
            Assert.Equal("Follow", Center);
            Move(0f, -30f);
            Release(Key.V);
            Assert.All(W.Bots, b => { Assert.IsType<SearchingForScrapState>(b.State); Assert.Empty(b.chat); });
            Assert.Empty(Tips);
        }

        [Fact]
        public void Cursor_PicksSliceByAngle_ClockwiseFromTop()
        {
            Load();
            Press(Key.V);
            var at = Vector2.zero;
            // Slices run clockwise from the top at 45° each. The point (-40, 200), about 11° left
            // of the top, is still Follow, so slice 1 spans both sides of vertical. Ending on it
            // makes the release fire Follow.
            foreach (var (x, y, name) in new[] { (0f, 200f, "Follow"), (150f, 150f, "Lead Way"), (200f, 0f, "Wait Here"),
                (150f, -150f, "Regroup"), (0f, -200f, "To Ship"), (-150f, -150f, "Grab Loadout"), (-40f, 200f, "Follow") })
            {
                Move(x - at.x, y - at.y);
                at = new Vector2(x, y);
                Assert.Equal(name, Center);
            }
            Release(Key.V);
            Assert.All(W.Bots, b => Assert.IsType<GetCloseToPlayerState>(b.State));
        }

        [Fact]
        public void NumberKeys_FireAtOnce_AndNotAgainOnClose()
        {
            Load();
            Press(Key.V);
            // A number key fires its slot at once without closing the wheel.
            Tap(Key.Numpad6);
            Assert.True(IsOpen);
            Assert.All(W.Bots, b => Assert.IsType<GrabLoadoutState>(b.State));
            Move(0f, 200f);                 // on Follow
            // The digit is pressed in the same frame as the release, so only Wait Here fires and
            // the Follow under the cursor does not. Each bot's chat then holds two lines: the Grab
            // Loadout reply and the Wait Here reply.
            W.Keyboard[Key.Digit3].Press();
            Release(Key.V);                 // same frame as the digit
            Assert.All(W.Bots, b => { Assert.IsType<HoldPositionState>(b.State); Assert.Equal(2, b.chat.Count); });
        }

        [Fact]
        public void DisabledSlice_CannotBeChosen_NumberKeyShowsWhy()
        {
            Load();
            Press(Key.V);
            // Slice 7, on the left, is disabled while All Bots is the target. Hovering it reads as
            // Cancel, and its label is drawn in the grey shade.
            Move(-200f, 0f);                // Man Ship: not on All Bots
            Assert.Equal("Cancel", Center);
            Assert.Equal(0.45f, Engine.Drawn.Last(d => d.Text == "Man Ship").TextColor.r, 2);
            Tap(Key.Digit7);
            Release(Key.V);
            Assert.Equal(new[] { "Bot Command: Man Ship can't target All Bots. Pick one bot." }, Tips);
            Assert.Null(W.Manager.MissionControlPlayer);
            Assert.All(W.Bots, b => Assert.Empty(b.chat));
        }

        [Fact]
        public void Scroll_CyclesTargets_Inverted_OrOff()
        {
            Load();
            Press(Key.V);
            // There are five targets in order: All Bots, Nearest (Alice), Alice, Bob, Carol. Three
            // notches up from Alice wrap round to Carol.
            Assert.Equal("All Bots", Target);
            Scroll(-1f); Assert.Equal("Nearest (Alice)", Target);
            Scroll(-1f); Assert.Equal("Alice", Target);
            Scroll(1f); Scroll(1f); Scroll(1f); Assert.Equal("Carol", Target);
            P.cInvertScroll.Value = true;
            // Inverted, a downward notch now steps up, from Carol to Bob. Turning target scrolling
            // off freezes the target and drops "Scroll" from the hint.
            Scroll(-1f); Assert.Equal("Bob", Target);
            Assert.StartsWith("<color=#6A7480>Scroll</color>", Hint);
            P.cScrollTarget.Value = false;
            Scroll(-1f); Assert.Equal("Bob", Target);
            Assert.DoesNotContain("Scroll", Hint);
        }

        [Fact]
        public void TargetBinds_StepTargets_NextShownInHint()
        {
            Load();
            // The lower-case "t" is accepted, and Mouse4 is the back button. Two T taps step from
            // All Bots to Alice, and back steps once the other way.
            P.cNextTarget.Value = "t"; P.cPrevTarget.Value = "Mouse4";
            Press(Key.V);
            Tap(Key.T); Tap(Key.T);
            Assert.Equal("Alice", Target);
            Click(W.Mouse.backButton);
            Assert.Equal("Nearest (Alice)", Target);
            Assert.StartsWith("<color=#6A7480>Scroll / T</color>", Hint);
        }

        [Fact]
        public void Orders_GoToChosenTarget_WhichIsRememberedOnNextOpen()
        {
            Load();
            // One notch down sends Wait Here only to Nearest, which is Alice. On reopening, the
            // wheel still shows Nearest, and three more notches reach Carol.
            Press(Key.V); Scroll(-1f); Tap(Key.Digit3); Release(Key.V);
            Assert.Equal(new[] { "HoldPositionState", "SearchingForScrapState", "SearchingForScrapState" }, States);
            Press(Key.V);
            Assert.Equal("Nearest (Alice)", Target);
            Scroll(-1f); Scroll(-1f); Scroll(-1f); Tap(Key.Digit6); Release(Key.V);
            Assert.Equal(new[] { "HoldPositionState", "SearchingForScrapState", "GrabLoadoutState" }, States);
            Press(Key.V);
            Assert.Equal("Carol", Target);
        }

        [Fact]
        public void BotUnderCrosshair_IsPreselected_OverRememberedTarget()
        {
            Load();
            // Nearest is left remembered, yet the bot under the crosshair takes precedence when
            // the wheel reopens.
            Press(Key.V); Scroll(-1f); Release(Key.V);
            W.LookAt(W.Bot("Bob").transform.position);
            Press(Key.V);
            Assert.Equal("Bob", Target);
        }

        [Fact]
        public void Dead_SpectatedBotIsPreselected_NoNearest_LivingOnlyGreyed()
        {
            Load();
            P.cControlWhileDead.Value = true;
            W.Player.isPlayerDead = true; W.Player.isPlayerControlled = false;
            W.Player.spectatedPlayerScript = W.Bot("Bob").NpcController.Npc;
            Press(Key.V);
            Assert.Equal("Spectating (Bob)", Target);
            // While dead there is no Nearest entry, so the counter shows four targets with Bob
            // third. Follow is then refused, and Wait Here reaches only Bob.
            Assert.Contains("TARGET</color> <color=#B9E8F5>3 / 4<", Counter);
            Tap(Key.Digit1); Tap(Key.Digit3); Release(Key.V);
            Assert.Equal(new[] { "Bot Command: Follow needs you alive." }, Tips);
            Assert.Equal(new[] { "SearchingForScrapState", "HoldPositionState", "SearchingForScrapState" }, States);
        }

        [Fact]
        public void PageBinds_FlipPagesBothWays()
        {
            Load();
            P.cPrevPage.Value = "Q";
            Press(Key.V);
            // Three right-clicks wrap the pages 1 → 2 → 3 → 1, and Q steps back from 1 to 3.
            Click(W.Mouse.rightButton); Assert.Contains("Transfer", Labels());
            Click(W.Mouse.rightButton); Assert.Contains("Collect Delivery", Labels());
            Click(W.Mouse.rightButton); Assert.Contains("Follow", Labels());
            Tap(Key.Q);
            Assert.Contains("Collect Delivery", Labels());
            Assert.Contains("PAGE</color> <color=#B9E8F5>3 / 3<", Counter);
        }

        [Theory]
        [InlineData("Mouse5", "forward")]
        [InlineData(" MB4 ", "back")]
        [InlineData("mousemiddle", "middle")]
        [InlineData("LEFT", "left")]
        [InlineData("mouse2", "right")]
        [InlineData("leftalt", "LeftAlt")]
        [InlineData("Bogus", "V")]
        [InlineData("1", "V")]
        [InlineData("none", "V")]
        public void OpenKey_MouseAliasesAndKeyNames_BadNameFallsBackToV(string value, string button)
        {
            // Checks aliases, spacing, case and failures. A name that parses stops V from opening
            // the wheel, and the mapped control opens it. A failure logs the value in lower case
            // and keeps V.
            Load();
            P.cOpenKey.Value = value;
            Press(Key.V);
            Assert.Equal(button == "V", IsOpen);
            Release(Key.V);
            Control(button).Press(); W.Frames(1);
            Assert.True(IsOpen);
            Assert.Equal(button == "V", Out.ToString().Contains("Couldn't parse OpenKey '" + value.ToLower() + "', defaulting to V."));
        }

        [Theory]
        [InlineData(" OFF ", null, null)]
        [InlineData("MB3", "middle", "M-click")]
        [InlineData("mouseleft", "left", "L-click")]
        [InlineData("forwardbutton", "forward", "Mouse5")]
        [InlineData("back", "back", "Mouse4")]
        [InlineData("f5", "F5", "F5")]
        [InlineData("nope", null, null)]
        [InlineData("0", null, null)]
        public void PageBind_Parses_LabelShownInHint(string value, string button, string label)
        {
            Load();
            P.cNextPage.Value = value;
            Press(Key.V);
            // When the bind is disabled, a right-click is tried and must not flip the page. This
            // shows a bad value doesn't leave the old bind working.
            Click(Control(button ?? "right"));
            Assert.Equal(button != null, Labels().Contains("Transfer"));
            if (label == null) Assert.DoesNotContain("page", Hint);
            else Assert.EndsWith(">" + label + "</color> <color=#464F5A>page</color>", Hint);
            // Only values that can't be parsed warn. " OFF " disables the bind silently.
            Assert.Equal(value == "nope" || value == "0", Out.ToString().Contains("couldn't parse bind '" + value + "', disabling it."));
        }
    }
}
