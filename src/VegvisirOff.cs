using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Vegvisir runestones made inert: interacting and using an item on them do nothing,
    // and they show no hover text or name.
    internal static class VegvisirOff
    {
        /// <summary>
        /// Read on every call, so toggling applies at once. When off, each prefix lets the game's
        /// method run unchanged.
        /// </summary>
        internal static bool On => Cfg.BgNoVegvisir != null && Cfg.BgNoVegvisir.Value;
    }

    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    internal static class VegvisirInteractPatch
    {
        /// <summary>
        /// Returning false skips the game's Interact; __result false reports it as not handled.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!VegvisirOff.On) return true;
            __result = false; // pretend nothing happened
            return false;
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "UseItem")]
    internal static class VegvisirUseItemPatch
    {
        private static bool Prefix(ref bool __result)
        {
            if (!VegvisirOff.On) return true;
            __result = false; // using an item on it does nothing
            return false;
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
    internal static class VegvisirHoverTextPatch
    {
        private static bool Prefix(ref string __result)
        {
            if (!VegvisirOff.On) return true;
            __result = ""; // no hover prompt
            return false;
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "GetHoverName")]
    internal static class VegvisirHoverNamePatch
    {
        /// <summary>
        /// An empty name as well as an empty hover text, so nothing about the stone shows.
        /// </summary>
        private static bool Prefix(ref string __result)
        {
            if (!VegvisirOff.On) return true;
            __result = "";
            return false;
        }
    }
}
