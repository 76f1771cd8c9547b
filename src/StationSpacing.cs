using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

/// <summary>The distance within which another station extension is looked for.
/// In tenths of a metre, at most 20, so 15 is 1.5m.</summary>
[HarmonyPatch]
internal static class StationSpacingPatch
{
    /// <summary>
    /// The patch is applied only when the game has this method.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(StationExtension), "OtherExtensionInRange", new[] { typeof(float) });

    private static void Prefix(ref float __0)
    {
        if (Cfg.StationSpacingOn == null || !Cfg.StationSpacingOn.Value) return;
        // The game's distance argument is replaced before it runs. Turned off, the game's own
        // value is kept.
        __0 = Mathf.Clamp(Cfg.StationSpacing.Value, 0, 20) / 10f;
    }
}

/// <summary>How far a station extension may be from its station.
/// A percentage of the vanilla distance.</summary>
[HarmonyPatch(typeof(StationExtension), "Awake")]
internal static class StationReachPatch
{
    private static readonly AccessTools.FieldRef<StationExtension, float> MaxDist = MakeRef();

    private static AccessTools.FieldRef<StationExtension, float> MakeRef()
    {
        try { return AccessTools.Field(typeof(StationExtension), "m_maxStationDistance") != null ? AccessTools.FieldRefAccess<StationExtension, float>("m_maxStationDistance") : null; }
        catch { return null; }
    }

    private static void Postfix(StationExtension __instance)
    {
        if (MaxDist == null || __instance == null || Cfg.StationReach == null) return;
        // The percentage is held to 100 to 400, so reach can only grow, up to four times. 150
        // gives 1.5 times the distance.
        float scale = Mathf.Clamp(Cfg.StationReach.Value, 100, 400) / 100f;
        // Set once in Awake, so extensions already loaded keep their distance until they are
        // loaded again.
        if (scale != 1f) { try { MaxDist(__instance) *= scale; } catch { } }
    }
}
