using System;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    internal static partial class Cfg
    {
        // Run `change` with per-`Value =` disk writes suppressed, then save once at
        // the end if saving on set was enabled. Grouping the writes turns a burst
        // into one write.
        internal static void Batch(Action change)
        {
            if (change == null) return;
            LastSaveFailed = false;
            ConfigFile file = _file;
            if (file == null) { change(); return; }
            bool prev = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { change(); }
            finally
            {
                // Restored in finally, so a throwing change still resets SaveOnConfigSet and saves
                // what it already set.
                file.SaveOnConfigSet = prev;
                if (prev)
                {
                    // Stamped only after Save succeeds, so the watcher skips only writes that
                    // happened.
                    try { file.Save(); LastOwnChange = UnityEngine.Time.unscaledTime; }
                    catch (Exception e) { LastSaveFailed = true; Plugin.Warn("Config save failed: " + e.Message); }
                }
            }
        }
    }
}
