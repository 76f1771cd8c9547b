/*
 * Harmony prefixes on EnvMan that, while DayCycle.Active, answer the day number, current day,
 * morning start and skip-to-morning from DayCycle instead. Each prefix returns false after writing
 * __result so the game's own method is skipped, or true to let it run unchanged. The current-day
 * and skip patches also defer to the game when ZNet.instance is null, because they need the
 * network time.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // While DayCycle is active, the day count, the morning start and sleeping to morning
    // are answered by DayCycle instead of EnvMan.
    [HarmonyPatch(typeof(EnvMan), "GetDay", new[] { typeof(double) })]
    internal static class DayCycleDayPatch
    {
        static bool Prefix(double time, ref int __result)
        {
            // Inactive: the game's own day calculation runs.
            if (!DayCycle.Active) return true;
            __result = DayCycle.Day(time);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetCurrentDay")]
    internal static class DayCycleCurrentDayPatch
    {
        static bool Prefix(ref int __result)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            // The current day is the day at the network time in seconds, so it stays consistent
            // with GetDay.
            __result = DayCycle.Day(ZNet.instance.GetTimeSeconds());
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
    internal static class DayCycleMorningPatch
    {
        static bool Prefix(int day, ref double __result)
        {
            if (!DayCycle.Active) return true;
            // Morning starts come from DayCycle, so the game's sleep and skip logic agrees with
            // DayCycle's day lengths.
            __result = DayCycle.MorningStart(day);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    internal static class DayCycleSkipPatch
    {
        static bool Prefix(EnvMan __instance)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            // Once SkipToMorning has run without error, returning false keeps the game from
            // skipping a second time.
            try { DayCycle.SkipToMorning(__instance); return false; }
            catch { return true; } // never break sleeping; fall back to vanilla
        }
    }
}
