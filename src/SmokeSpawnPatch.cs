using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using TMPro;

namespace UltimateQOL
{
    /// <summary>
    /// Cuts down the smoke fires send up. With "Less smoke" on, a spawner away from the player skips its smoke
    /// start unless the game's own blocked test lets it through; the performance "Hide smoke" switch applies the
    /// same to every spawner, near or far.
    /// </summary>
    [HarmonyPatch]
    internal static class SmokeSpawnPatch
    {
        static MethodBase TargetMethod()
        {
            try { return GameAccess.FindMethod(typeof(SmokeSpawner), "Spawn"); }
            catch { return null; }
        }

        static bool Prepare()
        {
            // A false result makes Harmony skip this patch without an error.
            bool ok = TargetMethod() != null;
            if (!ok) Plugin.Warn("Less smoke: SmokeSpawner.Spawn was not found in this game version; the option does nothing.");
            return ok;
        }

        // Resolved by name and cached, so the spawner's own test and timer are the ones the game uses.
        static readonly AccessTools.FieldRef<SmokeSpawner, float> LastSpawn = SafeRef();
        static readonly Func<SmokeSpawner, bool> TestBlocked = SafeTest();

        static AccessTools.FieldRef<SmokeSpawner, float> SafeRef()
        {
            try { return AccessTools.FieldRefAccess<SmokeSpawner, float>("m_lastSpawnTime"); }
            catch { return null; }
        }

        static Func<SmokeSpawner, bool> SafeTest()
        {
            try
            {
                MethodInfo m = GameAccess.FindMethod(typeof(SmokeSpawner), "TestBlocked");
                return m != null ? AccessTools.MethodDelegate<Func<SmokeSpawner, bool>>(m) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Skips a smoke start and stamps the spawn time as if it had happened, so the next start is timed the
        /// way the game would have it. Spawners within the configured distance of the player, and ones the game's
        /// blocked test catches, are left to the game.
        /// </summary>
        static bool Prefix(SmokeSpawner __instance, float time)
        {
            try
            {
                bool hide = PerfSystem.HideSmoke;
                // Active when either option is on.
                if (__instance == null || (!(Cfg.SmokeReduce != null && Cfg.SmokeReduce.Value) && !hide)) return true;
                // Without the game's timer or its blocked test, skipping would upset the spawn
                // timing, so the game keeps control.
                if (LastSpawn == null || TestBlocked == null) return true;

                // Hide smoke sets the distance to 0, so the distance check is skipped and every
                // spawner is affected.
                int near = hide ? 0 : Cfg.SmokeNear.Value;
                if (near > 0)
                {
                    Player pl = Player.m_localPlayer;
                    if (pl == null) return true;   // no player to measure from: let the game decide
                    // Squared distances avoid a square root: 40 becomes 1600.
                    if ((__instance.transform.position - pl.transform.position).sqrMagnitude <= (float)near * near)
                        return true;               // right by us, so it keeps its smoke
                }

                if (TestBlocked(__instance)) return true;
                // Stamping the time makes the next start wait a full interval, as if this smoke
                // had spawned.
                LastSpawn(__instance) = time;
                // false skips the game's Spawn.
                return false;
            }
            catch { return true; }
        }
    }
}
