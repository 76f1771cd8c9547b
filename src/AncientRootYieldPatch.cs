using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Scales down how much each drain takes from a resource root, so it gives
    // more before it runs dry. At 1000 percent or more it never runs dry.
    [HarmonyPatch(typeof(ResourceRoot), "RPC_Drain")]
    internal static class AncientRootYieldPatch
    {
        /// <summary>
        /// __1 is the drain amount. 250 percent turns 10 into 4. At 100 or below it is unchanged.
        /// </summary>
        private static void Prefix(ref float __1)
        {
            try
            {
                int percent = Cfg.AncientRootYield == null ? 100 : Cfg.AncientRootYield.Value;
                if (percent >= 1000) __1 = 0f;
                else if (percent > 100) __1 = __1 * 100f / percent;
            }
            catch { }
        }
    }
}
