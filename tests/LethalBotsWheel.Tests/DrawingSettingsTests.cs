/*
 * Checks how the wheel is drawn, using the Engine.Drawn records of the last GUI pass. It covers
 * the textured wheel, the pill fallback when the wheel_*.png files are absent, settings changed on
 * P that take effect at once, and the warnings and fallbacks for key names that can't be parsed.
 * Shown strips the rich-text tags so labels can be compared as plain strings.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lanbevik.LethalBotsWheel;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalBotsWheel.Tests
{
    public class DrawingSettingsTests : WheelTest
    {
        /// <summary>The drawn texts without their rich-text colour tags.</summary>
        string[] Shown() { return Labels().Select(t => Regex.Replace(t, "<[^>]*>", "")).ToArray(); }

        [Fact]
        public void TexturedWheel_BaseHighlightChips_CenterTargetCounterHints()
        {
            Load();
            Press(Key.V);
            // The base, the chips and the highlight are the only textures 8 pixels wide, so width
            // alone picks them out.
            var art = Engine.Drawn.Where(d => d.Texture != null && d.Texture.width == 8).ToList();   // the 8x8 PNGs
            Assert.Equal(new Rect(665f, 245f, 590f, 590f), art[0].Rect);   // base, 2 x (240 + 55) around the centre
            Assert.Equal(8, art.Count(d => d.Rect.width < 40f));   // a chip per slice
            // 9 is the base plus one chip for each of the 8 slices.
            Assert.Equal(9, art.Count);   // no highlight while nothing is selected
            var shown = Shown();
            foreach (var t in new[] { "Cancel", "◄  All Bots  ►", "TARGET 1 / 5    ·    PAGE 1 / 3", "Scroll target   ·   R-click page", "1", "8" })
                Assert.Contains(t, shown);

            Move(150f, 150f);   // up-right: slice 2, Lead Way
            // The base stays unrotated. The highlight is drawn with the same rectangle, rotated
            // 45° for slice 2, counting clockwise from the top.
            Assert.Contains(Engine.Drawn, d => d.Texture == art[0].Texture && d.Angle == 0f);
            var hi = Engine.Drawn.Single(d => d.Texture != null && d.Texture.width == 8 && d.Angle != 0f);
            Assert.Equal(45f, hi.Angle, 3);
            Assert.Equal(art[0].Rect, hi.Rect);
            // The centre line sits 66 px above the middle of the screen. The base rectangle (665 +
            // 295, 245 + 295) puts the centre at (960, 540), so the line is at y = 474.
            Assert.Equal("Lead Way", Engine.Drawn.Last(d => d.Rect.y == 474f).Text);   // the centre line
            Assert.DoesNotContain("Cancel", Labels());
        }

        [Fact]
        public void NoPngs_FallbackPills_SelectedOneLit()
        {
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            var pngs = Directory.GetFiles(dir, "wheel_*.png");
            Assert.Equal(3, pngs.Length);
            foreach (var f in pngs) File.Move(f, f + ".aside");
            // The PNGs are moved aside only for Load. The finally block puts them back even if
            // Load throws, so later tests still find them.
            try { Load(); }
            finally { foreach (var f in pngs) File.Move(f + ".aside", f); }
            Assert.Contains("[Warning:LethalBotsWheel] Missing wheel_base.png", Out.ToString());

            Press(Key.V); Move(150f, 150f);
            var pills = Engine.Drawn.Where(d => d.Texture != null && d.Rect.width == 132f).ToList();
            Assert.Equal(8, pills.Count);
            // The pill's centre is at (1130, 370), which is 170 px right of and 170 px above (960,
            // 540), about 240 px away at 45°.
            Assert.Equal("(1064, 350, 132x40)", pills[1].Rect.ToString());   // 240 px up-right
            // Only the selected slice 2 pill is lit, with red 0.95. The others stay at 0.1.
            Assert.Equal(new[] { 0.1f, 0.95f, 0.1f }, pills.Take(3).Select(d => d.Color.r));
            Assert.DoesNotContain(Engine.Drawn, d => d.Texture != null && d.Texture.width == 8);
            Assert.Contains("Lead Way", Labels());
        }

        [Fact]
        public void LiveSettings_NewOpenKeyAndPageBind_WorkAtOnce()
        {
            Load();
            P.cOpenKey.Value = "G";
            P.cNextPage.Value = "Tab";
            Press(Key.V);
            // After the change V no longer opens the wheel, which shows the new key replaced the
            // old one rather than being added to it.
            Assert.DoesNotContain("Cancel", Labels());
            Release(Key.V);
            Press(Key.G);
            Tap(Key.Tab);
            Assert.Contains("TARGET 1 / 5    ·    PAGE 2 / 3", Shown());
            Assert.Contains("Scroll target   ·   Tab page", Shown());
        }

        [Fact]
        public void BadNames_OpenKeyFallsBackToV_BindIsDisabled_WithWarnings()
        {
            Load();
            P.cOpenKey.Value = "G";
            // The bad name falls back to V, not to the G set just before.
            P.cOpenKey.Value = "Gee";
            P.cNextPage.Value = "Rite";
            Assert.Contains("Couldn't parse OpenKey 'gee', defaulting to V.", Out.ToString());
            Assert.Contains("couldn't parse bind 'rite', disabling it.", Out.ToString());
            Press(Key.V);
            Click(W.Mouse.rightButton);   // the old page button no longer flips
            Assert.Contains("TARGET 1 / 5    ·    PAGE 1 / 3", Shown());
            Assert.Contains("Scroll target", Shown());
            // With the bind disabled, the hint drops its page part entirely.
            Assert.DoesNotContain(Shown(), t => t.Contains("page"));
        }
    }
}
