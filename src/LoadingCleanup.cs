/*
 * Throttles Unity's unused-asset unloading. Clean runs Resources.UnloadUnusedAssets at most once
 * per 180 s, never while an earlier unload is still in progress, and stamps the game's private
 * last-collect time. Harmony prefixes replace the game's own collection check with Clean and let
 * its periodic check run only after two hours with no stamp. A teleport postfix calls Clean once
 * per distant teleport of the local player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class LoadingCleanup
    {
        /// <summary>
        /// Far in the past, so the first call always passes the cooldown.
        /// </summary>
        private static float _last = -9999f;
        private const float Cooldown = 180f;
        private static AsyncOperation _op;
        /// <summary>
        /// Null when the game has no such field; every user checks for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, DateTime> LastCollect = MakeLast();

        internal static bool On { get { return (Cfg.LoadingCleanup != null && Cfg.LoadingCleanup.Value) || PerfSystem.MemClean; } }

        private static AccessTools.FieldRef<Game, DateTime> MakeLast()
        {
            try { return AccessTools.Field(typeof(Game), "m_lastCollectResources") != null ? AccessTools.FieldRefAccess<Game, DateTime>("m_lastCollectResources") : null; } catch { return null; }
        }

        internal static void Clean(string why)
        {
            Game g = Game.instance;
            if (g == null) return;
            float a = Time.realtimeSinceStartup;
            // Calls within 180 s of the last started clean do nothing.
            if (a - _last < Cooldown) return;
            // An unload still running blocks a new one; the cooldown is consumed only once one
            // actually starts.
            if (_op != null && !_op.isDone) return;
            _last = a;
            try
            {
                _op = Resources.UnloadUnusedAssets();
                // Stamping the game's last-collect time pushes back its periodic collection.
                if (LastCollect != null) LastCollect(g) = DateTime.Now;
            }
            catch (Exception ex) { Plugin.Warn("Memory cleanup failed: " + ex.Message); }
        }

        private static readonly TimeSpan PlayFallback = TimeSpan.FromHours(2);

        internal static bool AllowPeriodic()
        {
            Game g = Game.instance;
            if (g == null || LastCollect == null) return true;
            // With the last stamp 90 minutes ago this is false; at two hours or more it is true.
            return DateTime.Now - LastCollect(g) >= PlayFallback;
        }
    }

    [HarmonyPatch(typeof(Game), "CollectResourcesCheck")]
    internal static class LoadingCleanupCheckPatch
    {
        // The game's own collection is replaced by the cooldown-limited clean.
        private static bool Prefix()
        {
            if (!LoadingCleanup.On) return true;
            try { LoadingCleanup.Clean("sleep, respawn or pause"); } catch { }
            // Returning false skips the game's own method.
            return false;
        }
    }

    [HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
    internal static class LoadingCleanupPeriodicPatch
    {
        // The game's periodic collection only runs when no clean has happened
        // for two real hours of play.
        private static bool Prefix()
        {
            if (!LoadingCleanup.On) return true;
            // An exception lets the game's method run.
            try { return LoadingCleanup.AllowPeriodic(); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class LoadingCleanupTeleportPatch
    {
        /// <summary>
        /// Any field not found leaves its accessor null, which turns the postfix off.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> Teleporting = Make<bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, bool> Distant = Make<bool>("m_distantTeleport");
        private static readonly AccessTools.FieldRef<Player, float> Timer = Make<float>("m_teleportTimer");
        /// <summary>
        /// Allows one clean per teleport; cleared once the player is no longer teleporting.
        /// </summary>
        private static bool _done;

        private static AccessTools.FieldRef<Player, T> Make<T>(string name)
        {
            try { return AccessTools.Field(typeof(Player), name) != null ? AccessTools.FieldRefAccess<Player, T>(name) : null; }
            catch { return null; }
        }

        private static void Postfix(Player __instance)
        {
            if (!LoadingCleanup.On || Teleporting == null || Distant == null || Timer == null) return;
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            try
            {
                if (!Teleporting(__instance)) { _done = false; return; }
                // Only a distant teleport whose timer has passed 2 s triggers a clean.
                if (_done || !Distant(__instance) || Timer(__instance) <= 2f) return;
                _done = true;
                // When managed portals are instant there is no loading pause, so no clean runs.
                if (FastPortalState.Managed && FastPortalState.Instant) return;
                LoadingCleanup.Clean("teleport");
            }
            catch { }
        }
    }
}
