/*
 * After each ItemDrop's Start runs, registers that drop with both ground trackers, logging a
 * warning instead of throwing if registration fails.
 */
using HarmonyLib;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class ItemDropStartPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            try
            {
                // Both calls share one try, so if this one throws, GroundSweep never tracks this
                // drop.
                GroundCleanup.Track(__instance);
                GroundSweep.Track(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.Warn("Ground item tracking skipped: " + ex.Message);
            }
        }
    }
}
