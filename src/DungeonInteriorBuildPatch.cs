using HarmonyLib;


namespace UltimateQOL;



/* Building inside dungeons when the option is on. */
[HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
internal static class DungeonInteriorBuildPatch {
    private static void Postfix(ref bool __result) {
        // Only ever widens permission; a true result from the game is never changed.
        if (!__result && Cfg.BuildDungeon != null && Cfg.BuildDungeon.Value) __result = true;
    }
}
