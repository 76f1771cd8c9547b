using HarmonyLib;

namespace UltimateQOL
{
    // Lets the character file be read from memory instead of from disk.
    [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerDataFromDisk")]
    internal static class CdLoadOverridePatch
    {
        private static bool Prefix(ref ZPackage __result)
        {
            byte[] o = CdProfile.LoadOverride;
            // Without an override the game reads the file as usual.
            if (o == null) return true;
            // Skips the original and hands the game a package built from the in-memory bytes.
            __result = new ZPackage(o);
            return false;
        }
    }
}
