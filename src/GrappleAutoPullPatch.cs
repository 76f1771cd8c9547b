using HarmonyLib;
using UnityEngine;

// A secondary grapple throw pulls you up the line as soon as it sticks.
//
// This postfix on GrapplingPoint.Activate calls the game's own GrapplingPoint.Pull()
// right away, for the local player's secondary throw only, and only where this client
// owns the hook's ZNetView. The primary throw is left alone.
namespace UltimateQOL;

[HarmonyPatch(typeof(GrapplingPoint), "Activate")]
internal static class GrappleAutoPullPatch
{
    static void Postfix(GrapplingPoint __instance, Character character)
    {
        if (Cfg.GrappleAutoPull == null || !Cfg.GrappleAutoPull.Value) return;
        try
        {
            if (__instance == null || character == null
                || (object)character != (object)Player.m_localPlayer || !__instance.m_secondary) return;
            ZNetView z = __instance.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) return;
            __instance.Pull();
        }
        catch { }
    }
}
