/*
 * Builds folder paths under an UltimateQOL directory inside the BepInEx config path.
 */
using System.IO;
using BepInEx;

namespace UltimateQOL
{
    internal static class ModPaths
    {
        internal static string PluginFolder;

        internal static string Root => Path.Combine(Paths.ConfigPath, "UltimateQOL");

        internal static string Sub(string name) => Path.Combine(Root, name);
    }
}
