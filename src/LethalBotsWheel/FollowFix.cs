using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;

namespace Lanbevik.LethalBotsWheel
{
    /// <summary>
    /// Optional Harmony postfix on LethalBotAI.CheckLOSForTarget(float,int,int).
    ///
    /// When the bot is in GetCloseToPlayerState, the original found no target, the
    /// follow option is enabled, and the bot's current target player is in the same group
    /// as the bot (GroupManager.ArePlayersInSameGroup), that target player is returned
    /// instead of null. This lets a "go to" order work even when the bot can't currently
    /// see the player. Any result the original already produced is left untouched.
    /// </summary>
    internal static class FollowFix
    {
        internal static void Install()
        {
            try
            {
                // The parameter types pin the (float,int,int) overload; if it is absent, nothing
                // is patched and the bot's line-of-sight check stays as it was.
                MethodInfo mi = AccessTools.Method(typeof(LethalBotAI), "CheckLOSForTarget",
                    new Type[] { typeof(float), typeof(int), typeof(int) });
                if (mi == null)
                {
                    Plugin.Log.LogWarning("[follow-fix] LethalBotAI.CheckLOSForTarget(float,int,int) not found; far-away follow fix NOT applied.");
                    return;
                }
                // The postfix is private, so NonPublic is required or GetMethod returns null.
                HarmonyMethod postfix = new HarmonyMethod(typeof(FollowFix).GetMethod(
                    "CheckLOSForTarget_Postfix", BindingFlags.Static | BindingFlags.NonPublic));
                // A separate Harmony id keeps this patch apart from other patches on the same
                // method.
                new Harmony("Lanbevik.LethalBotsWheel.FollowFix").Patch(mi, postfix: postfix);
                Plugin.Log.LogInfo("[follow-fix] far-away follow fix active.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[follow-fix] setup failed: " + ex.Message);
            }
        }

        private static void CheckLOSForTarget_Postfix(LethalBotAI __instance,
            ref PlayerControllerB __result)
        {
            try
            {
                // Strictly additive: never alters a result already produced by the original.
                if (__result != null) return;
                // A missing plugin instance or config entry counts as the option being off.
                if (Plugin.Instance == null || Plugin.Instance.cFollowKeepsUp == null ||
                    !Plugin.Instance.cFollowKeepsUp.Value) return;
                if (__instance == null) return;

                // Only the get-close-to-player flow, and only for a target in the bot's own group.
                if (!(__instance.State is GetCloseToPlayerState)) return;

                // Only the bot's current target may be substituted, never any other player, so a
                // stray group member is never picked up.
                PlayerControllerB target = __instance.targetPlayer;
                if (target == null) return;
                PlayerControllerB self = __instance.NpcController == null ? null : __instance.NpcController.Npc;
                if (self == null) return;

                GroupManager gm = GroupManager.Instance;
                if (gm == null || !gm.ArePlayersInSameGroup(self, target)) return;

                // Writing through the ref __result replaces the original's return value for the
                // caller.
                __result = target;
            }
            catch
            {
                // Never let the optional companion destabilise core follow logic on edge cases
                // (missing actor, reflection hiccup, partially-initialised AI object).
            }
        }
    }
}
