/*
 * Credits boss kills through BossProgress before the game's death handling runs, logging any
 * failure as a warning.
 */
using HarmonyLib;
using System;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossCreditPatch
    {
        private static void Prefix(Character __instance)
        {
            try { BossProgress.CreditKill(__instance); }
            catch (Exception e) { Plugin.Warn("Boss credit: " + e.Message); }
        }
    }
}
