/*
 * Harmony hooks that forward projectile hits and the local player's death to NjordGhost, but only
 * while its HasArrows or RecentHit flag is set, and swallow any exception the call throws.
 */
using HarmonyLib;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Projectile), "OnHit")] internal static class NjordArrowPatch
    {
        static void Prefix(Projectile __instance, UnityEngine.Collider collider) { if (!NjordGhost.HasArrows) return; try { NjordGhost.OnArrowHit(__instance, collider); } catch { } }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")] internal static class NjordDeathPatch
    {
        static void Postfix(Player __instance) { if (!NjordGhost.RecentHit) return; try { if (__instance == Player.m_localPlayer) NjordGhost.OnLocalDeath(__instance); } catch { } }
    }
}
