using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Lets crafting stations that need a roof be used without one.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
    internal static class StationNoRoofPatch
    {
        /// <summary>
        /// Lifts the roof requirement for the duration of the check; the finalizer puts it back.
        /// </summary>
        private static void Prefix(CraftingStation __instance, out bool __state)
        {
            __state = false;
            // Only stations that require a roof are changed; __state records whether this call
            // changed one.
            if (__instance == null || !__instance.m_craftRequireRoof) return;
            if (Cfg.StationNoRoof == null || !Cfg.StationNoRoof.Value) return;

            __instance.m_craftRequireRoof = false;
            __state = true;
        }

        private static void Finalizer(CraftingStation __instance, bool __state)
        {
            // A Finalizer runs even when CheckUsable throws, so the requirement always comes back.
            if (__state && __instance != null) __instance.m_craftRequireRoof = true;
        }
    }
}
