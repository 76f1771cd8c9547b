/*
 * Harmony prefix on EnvMan.SetTargetWind that lets NjordWrath.Wind rewrite wind direction and
 * intensity by reference.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

[HarmonyPatch(typeof(EnvMan), "SetTargetWind")]
internal static class NjordWindPatch
{
    private static void Prefix(ref Vector3 dir, ref float intensity)
    {
        // Exceptions are swallowed so they never reach the patched wind call.
        try { NjordWrath.Wind(ref dir, ref intensity); }
        catch { }
    }
}
