using HarmonyLib;
using System;
using UnityEngine;

namespace UltimateQOL
{
    // Lives on a dungeon generator's game object.  While the local player is
    // near and the area is loaded, it asks DungeonReset whether a reset is due.
    internal sealed class DungeonResetWatcher : MonoBehaviour
    {
        /// <summary>
        /// A forced run skips the Enabled switch and the day interval. It is cleared after Blocked
        /// or Done, so it acts once.
        /// </summary>
        internal bool Force;                // reset requested by command
        private DungeonGenerator _dg;
        private float _next;

        private void Awake()
        {
            _dg = GetComponent<DungeonGenerator>();
            // The first check runs five seconds after the watcher appears.
            _next = Time.unscaledTime + 5f;
        }

        internal void Hurry() { _next = 0f; }

        private void Update()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            // One-second default pace. The branches below push it further out.
            _next = now + 1f;

            try { Step(now); }
            catch (Exception e)
            {
                // After an exception, back off for a minute so a repeating error does not log
                // every second.
                _next = now + 60f;
                Plugin.Warn("Dungeon reset check: " + e.Message);
            }
        }

        private void Step(float now)
        {
            if (_dg == null) { Destroy(this); return; }                 // generator destroyed
            // While disabled, check again every 30 s so turning it on takes effect without a
            // reload.
            if (!Force && !DungeonReset.Enabled) { _next = now + 30f; return; }

            Player p = Player.m_localPlayer;                            // nobody here -> nothing to do
            if (p == null) return;
            Vector3 pp = p.transform.position;
            Vector3 dp = transform.position;
            float dx = pp.x - dp.x, dz = pp.z - dp.z;
            // Same 120 m as DungeonReset.NearRange, measured horizontally only.
            if (dx * dx + dz * dz > 120f * 120f) { _next = now + 15f; return; }

            // Only once the area around the dungeon is loaded.
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(dp)) return;

            // Wait falls to the default branch and keeps the one-second pace.
            switch (DungeonReset.Try(_dg, Force))
            {
                case DungeonReset.Result.NotDue: _next = now + 120f; return;        // fine; check again in a couple of minutes
                // Even a forced request ends here. Occupancy or a missing field needs a new
                // command.
                case DungeonReset.Result.Blocked: _next = now + 30f; Force = false; return;
                case DungeonReset.Result.Done: break;
                default: return;                                                    // not settled yet -- keep watching
            }
            _next = now + 120f;
            Force = false;
        }
    }

    // ------- dungeon generator hooks.  Awake catches dungeons loaded from the
    //         save; Generate catches freshly generated ones, and its prefix
    //         records the generator's original position.

    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    internal static class DungeonResetAwakePatch
    {
        private static void Postfix(DungeonGenerator __instance)
        {
            if (DungeonReset.Busy || __instance == null) return;
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;        // being deleted, nothing to remember
                DungeonReset.After(__instance);
            }
            catch (Exception e) { Plugin.Warn("Dungeon reset (load): " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Generate", new Type[] { typeof(ZoneSystem.SpawnMode) })]
    internal static class DungeonResetGeneratePatch
    {
        private static void Prefix(DungeonGenerator __instance)
        {
            try { DungeonReset.Before(__instance); }
            catch (Exception e) { Plugin.Warn("Dungeon reset (before): " + e.Message); }
        }

        private static void Postfix(DungeonGenerator __instance)
        {
            try { DungeonReset.After(__instance); }
            catch (Exception e) { Plugin.Warn("Dungeon reset (after): " + e.Message); }
        }
    }
}
