// Stand-in for the loader's BepInEx.Paths: the loader's folders, all under one root that the host (or a test) sets.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string CachePath { get; private set; }

        static Paths()
        {
            SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        }

        /// <summary>Stand-in only: puts every loader folder under <paramref name="bepInExRoot"/>.</summary>
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
