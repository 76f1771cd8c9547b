using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Adds the boat and tame key hints to the portal prompt.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class PortalTransportHover
    {
        /// <summary>
        /// Very low priority runs this postfix late, so the hints are appended to text that other
        /// patches have already changed.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            try
            {
                // On any error the prompt is left as it was.
                __result = PortalTransport.Hover(__instance, __result);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalTransportEnter
    {
        /// <summary>
        /// Teleport calls TeleportTo, whose prefix sees this flag and knows the jump came through a
        /// portal.
        /// </summary>
        private static void Prefix()
        {
            PortalTransport.EnterPortal(true);
        }

        // Finalizer, not Postfix: the flag is cleared even when the original
        // throws.
        private static void Finalizer()
        {
            PortalTransport.EnterPortal(false);
        }
    }

    // The jump itself takes the rides along, once the portal has started it.
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class PortalTransportJump
    {
        /// <summary>
        /// __state records whether Leave ran, so the postfix undoes only a run it started.
        /// </summary>
        private static void Prefix(Player __instance, Vector3 pos, out bool __state)
        {
            __state = false;
            try
            {
                // Already teleporting; TeleportTo would refuse.
                if (__instance.IsTeleporting())
                {
                    return;
                }

                __state = true;
                PortalTransport.Leave(__instance, pos);
            }
            catch (System.Exception ex)
            {
                Plugin.Warn("Portal transport: " + ex.Message);
                PortalTransport.Refused();
            }
        }

        // The jump was refused after we had detached the cart: hitch it again.
        private static void Postfix(Player __instance, bool __result, bool __state)
        {
            // TeleportTo refused a jump that Leave had prepared.
            if (__state && !__result)
            {
                PortalTransport.JumpFailed(__instance);
            }
        }
    }
}
