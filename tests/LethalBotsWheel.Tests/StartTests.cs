/*
 * After Load, checks that the config text lists every option key and an [Advanced] section. It
 * also checks that Plugin.Instance is the loaded plugin, that a WheelRunner exists in the scene,
 * and that Harmony holds a postfix and a prefix under their owner ids.
 */
using System.Linq;
using HarmonyLib;
using Lanbevik.LethalBotsWheel;
using LethalBots.AI;
using UnityEngine;
using Xunit;

namespace LethalBotsWheel.Tests
{
    public class StartTests : WheelTest
    {
        [Fact]
        public void Start_WritesEveryOption_CreatesRunner_PatchesBoth()
        {
            Load();
            string cfg = ConfigText();
            // The leading newline and the " = " make each key match only at the start of a config
            // line.
            foreach (var key in new[] { "OpenKey", "Activation", "WheelSize", "CursorFreeRoam", "Deadzone", "CursorSize",
                "FreezeViewWhileOpen", "ControlBotsWhileDead", "FollowKeepsUpWhenFar", "AutoScavengeWhenDead", "MaxFollowLeadRange",
                "HotkeyNumberNudgeX", "HotkeyNumberNudgeY", "CenterTextScale", "NextPageBind", "PrevPageBind", "NextTargetBind",
                "PrevTargetBind", "InvertTargetScroll", "ScrollCyclesTarget", "WalkieRange", "LongRangeNeedsWalkie" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("[Advanced]", cfg);
            Assert.Same(P, Plugin.Instance);
            Assert.NotNull(Object.FindObjectOfType<WheelRunner>());

            // Patches are found by owner id on the target methods, so these checks depend on the
            // exact Harmony ids passed when patching.
            var los = Harmony.GetPatchInfo(AccessTools.Method(typeof(LethalBotAI), "CheckLOSForTarget"));
            Assert.Contains(los.Postfixes, p => p.owner == "Lanbevik.LethalBotsWheel.FollowFix");
            var stuck = Harmony.GetPatchInfo(AccessTools.Method(typeof(AIState), "OnBotStuck"));
            Assert.Contains(stuck.Prefixes, p => p.owner == "Lanbevik.SharedUnstuck");
        }
    }
}
