/*
 * Reports each rebuilt near terrain collision mesh to BigBase, passing its center and half its
 * width times its scale.
 */
using HarmonyLib;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
    internal static class BigBaseGroundPatch
    {
        private static void Postfix(Heightmap __instance)
        {
            if (!BigBase.On || __instance == null || __instance.IsDistantLod) return;
            try { BigBase.Touch(__instance.transform.position, __instance.m_width * __instance.m_scale * 0.5f); } catch { }
        }
    }
}
