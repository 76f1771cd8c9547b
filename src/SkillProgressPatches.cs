/*
 * Harmony hooks that feed SkillProgress from the game. The RaiseSkill prefix stores Capture's
 * snapshot in __state, and the postfix calls Raised only when Capture returned true. The Message
 * prefix skips the original when HideGameMessage returns true. The OnDeath prefix runs at first
 * priority to record levels before other prefixes, and the postfix builds loss rows. Exceptions
 * are swallowed; for Message, that means the message is still shown.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class SkillProgressRaisePatch
    {
        private struct State
        {
            internal bool Use;
            internal float Level;
            internal float Acc;
        }

        private static void Prefix(Skills __instance, Skills.SkillType skillType, out State __state)
        {
            // The default leaves Use false, so the postfix does nothing if Capture throws.
            __state = default(State);
            try
            {
                __state.Use = SkillProgress.Capture(__instance, skillType, out __state.Level, out __state.Acc);
            }
            catch
            {
            }
        }

        private static void Postfix(Skills __instance, Skills.SkillType skillType, State __state)
        {
            if (!__state.Use)
            {
                return;
            }

            try
            {
                SkillProgress.Raised(__instance, skillType, __state.Level, __state.Acc);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Message")]
    internal static class SkillProgressMessagePatch
    {
        private static bool Prefix(string msg)
        {
            try
            {
                return !SkillProgress.HideGameMessage(msg);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class SkillProgressDeathPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Skills __instance)
        {
            try
            {
                SkillProgress.BeforeDeath(__instance);
            }
            catch
            {
            }
        }

        private static void Postfix(Skills __instance)
        {
            try
            {
                SkillProgress.AfterDeath(__instance);
            }
            catch
            {
            }
        }
    }
}
