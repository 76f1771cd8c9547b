/*
 * Runs two NjordSea effects from game hooks: Fog after each environment update, using its night,
 * evening and time-step values, and Pull after each ship's fixed update. Any exception they throw
 * is swallowed.
 */
using HarmonyLib;

namespace UltimateQOL
{
[HarmonyPatch(typeof(EnvMan), "SetEnv")]
internal static class NjordFogPatch
{
    private static void Postfix(float nightInt, float eveningInt, float dt)
    {
        try { NjordSea.Fog(nightInt, eveningInt, dt); } catch { }
    }
}

[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
internal static class NjordWhirlPatch
{
    private static void Postfix(Ship __instance, float fixedDeltaTime)
    {
        try { NjordSea.Pull(__instance, fixedDeltaTime); } catch { }
    }
}
}
