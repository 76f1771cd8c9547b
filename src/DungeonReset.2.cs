// DungeonReset.cs  --  UltimateQOL module "Dungeon reset".
//
// Resets a dungeon once a configurable number of in-game days have passed
// since its last reset (per dungeon kind, with a general fallback).
//
//   Per dungeon generator:
//     1. The position the generator started from is recorded before its first
//        generation and restored before every reset.
//     2. Everything placed up at dungeon height inside the dungeon's radius is
//        destroyed, except generators, location proxies, players and offering
//        bowls.
//     3. The dungeon is generated again (SpawnMode.Full).
//
//   A reset never runs while a player is inside, or -- with "keep builds" --
//   while a tombstone or a player-built piece is there.  The check is driven by
//   a watcher on each generator, which is not added on a dedicated server.
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateQOL
{
    /// <summary>
    /// All state here is static and shared by every generator. Busy is one process-wide flag, not a
    /// per-dungeon one.
    /// </summary>
    internal static class DungeonReset
    {
        // ZDO key holding the world day of the last reset (or of the first check).
        private const string StampKey = "Cynotix.UQ.dgreset";

        /// <summary>
        /// Only objects at or above this height count as inside a dungeon, both for the occupancy
        /// check and for the clear.
        /// </summary>
        private const float SkyY = 4000f;     // dungeons are placed above this height

        internal const float NearRange = 120f;  // "everything here" around a dungeon

        /// <summary>
        /// How the watcher treats each result: Wait retries on the next one-second tick and keeps a
        /// forced request. NotDue waits two minutes. Blocked waits 30 s and drops the forced
        /// request. Done waits two minutes.
        /// </summary>
        internal enum Result { Wait, NotDue, Blocked, Done }

        private sealed class Origin { internal Vector3 Pos; }

        /// <summary>
        /// Weak keys: an entry does not keep its generator alive and goes away once the generator
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<DungeonGenerator, Origin> Origins =
            new ConditionalWeakTable<DungeonGenerator, Origin>();

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so stale entries are pruned with an ==
        /// null test before use.
        /// </summary>
        private static readonly List<DungeonGenerator> Live =
            new List<DungeonGenerator>(8);

        /// <summary>
        /// A failed lookup is cached too, so the warning is logged only once.
        /// </summary>
        private static FieldInfo _functions;
        private static bool _functionsLooked;

        /// <summary>
        /// While true, the generator hooks ignore every call, so the regeneration inside Try
        /// neither records a new origin nor re-registers.
        /// </summary>
        internal static bool Busy;

        internal static bool Enabled
        {
            get { return Cfg.DgrEnabled != null && Cfg.DgrEnabled.Value; }
        }

        // ---- generator hooks -------------------------------------------------------

        internal static void Before(DungeonGenerator dg)
        {
            // Only the first generation records the origin; later calls leave it as it was.
            if (dg == null || Busy) return;
            Origin o;
            if (!Origins.TryGetValue(dg, out o))
                Origins.Add(dg, new Origin { Pos = dg.m_originalPosition });
        }

        internal static void After(DungeonGenerator dg)
        {
            if (dg == null || Busy) return;
            Live.RemoveAll(delegate (DungeonGenerator x) { return x == null; });
            if (!Live.Contains(dg)) Live.Add(dg);
            // Live still gets the generator on a dedicated server; only the watcher is skipped.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;  // no watcher on a dedicated server
            if (dg.GetComponent<DungeonResetWatcher>() == null)
                dg.gameObject.AddComponent<DungeonResetWatcher>();
        }

        internal static int DaysFor(string prefab)
        {
            int n = 0;
            switch (DungeonRooms.KindOf(prefab))
            {
                case 1: n = Cfg.DgrBurialDays.Value; break;
                case 2: n = Cfg.DgrSunkenDays.Value; break;
                case 3: n = Cfg.DgrCaveDays.Value; break;
                case 4: n = Cfg.DgrMineDays.Value; break;
                case 5: n = Cfg.DgrQueenDays.Value; break;
                case 6: n = Cfg.DgrHoleDays.Value; break;
                case 7: n = Cfg.DgrMorkDays.Value; break;
            }
            // A per-kind value of zero or less falls back to the general one, e.g. kind 0 and
            // general 5 gives 5. The result is always 1..3650, so a general value of 0 still gives
            // 1.
            return Mathf.Clamp(n > 0 ? n : Cfg.DgrDays.Value, 1, 3650);
        }

        // ---- reset -----------------------------------------------------------------

        private static float Radius(DungeonGenerator dg)
        {
            // Half-diagonal of the zone: for a 64 x 64 zone, sqrt(32*32 + 32*32) is about 45.25.
            float xr = dg.m_zoneSize.x * 0.5f;
            float zr = dg.m_zoneSize.z * 0.5f;
            return Mathf.Sqrt(xr * xr + zr * zr);
        }

        /// <summary>
        /// Horizontal distance only; height is left to the SkyY filter. Comparing squares avoids a
        /// square root.
        /// </summary>
        private static bool Within(Vector3 a, Vector3 b, float distance)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return x * x + z * z <= distance * distance;
        }

        // True if anyone is near (a player, or -- with "keep structures" -- a
        // player's building or tombstone).  Only scene roots at dungeon height
        // and within the radius are looked at.
        private static bool Occupied(DungeonGenerator dg, float radius)
        {
            bool keep = Cfg.DgrKeepBuilds.Value;
            Vector3 np = dg.transform.position;
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            for (int n = 0; n < roots.Length; n++)
            {
                GameObject go = roots[n];
                // Only scene roots are inspected; a player or piece parented under another object
                // is not seen here.
                if (go == null || go.transform.position.y < SkyY) continue;   // not up at dungeon height
                if (!Within(np, go.transform.position, radius)) continue;
                if (go.GetComponent<Player>() != null) return true;
                if (!keep) continue;
                if (go.GetComponent<TombStone>() != null) return true;
                Piece pc = go.GetComponent<Piece>();
                // A creator of 0 means the piece was not built by a player.
                if (pc != null && pc.GetCreator() != 0) return true;
            }
            return false;
        }

        internal static Result Try(DungeonGenerator dg, bool force)
        {
            // Wait here means "try again later" and changes nothing in the save.
            if (dg == null || EnvMan.instance == null || ZNet.instance == null) return Result.Wait;

            ZNetView nv = dg.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null) return Result.Wait;

            // Only the owner of the generator's ZDO may write the stamp or reset. A forced reset
            // first claims ownership and acts on a later tick.
            if (!nv.IsOwner())
            {
                if (!force) return Result.Blocked;      // normal schedule: wait for our turn, never fight
                nv.ClaimOwnership();
                return Result.Wait;                     // check again once we own it
            }

            string prefab = Utils.GetPrefabName(dg.gameObject);
            int day = EnvMan.instance.GetDay();         // world day
            int stamp = z.GetInt(StampKey, -1);         // day of the last reset

            if (!force)
            {
                // With no stamp yet, or a stamp in the future, today becomes the stamp. The first
                // reset therefore comes at least DaysFor days after the first check.
                if (stamp < 0 || stamp > day) { z.Set(StampKey, day); return Result.NotDue; }
                // Stamp 10 with an interval of 5: day 14 gives 4, not due; day 15 is due.
                if (day - stamp < DaysFor(prefab)) return Result.NotDue;
            }

            float r = Radius(dg);
            if (Occupied(dg, r))
            {
                if (force) Plugin.Log("Dungeon " + prefab + " not reset: a player or something a player left is inside.");
                return Result.Blocked;
            }

            // Checked before stamping, so a missing field never advances the stamp.
            FieldInfo fns = FunctionsField();
            if (fns == null) return Result.Blocked;

            // Stamp first, so a failed reset is not retried at once.
            z.Set(StampKey, day);

            // Cleared in finally, so an exception cannot leave the hooks switched off.
            Busy = true;
            try
            {
                Clear(dg, r);

                Origin o;
                if (Origins.TryGetValue(dg, out o)) dg.m_originalPosition = o.Pos;  // back to the recorded position

                // A new instance of the field's own type replaces every handler registered on this
                // view, not only the generator's.
                fns.SetValue(nv, Activator.CreateInstance(fns.FieldType));          // empty RPC table before generating again
                dg.Generate(ZoneSystem.SpawnMode.Full);

                Plugin.Log("Dungeon " + prefab + " reset (day " + day +
                           (stamp >= 0 ? ", " + (day - stamp) + " days after the last reset" : "") + ").");
                return Result.Done;
            }
            catch (System.Exception e)
            {
                Plugin.Warn("Dungeon reset failed for " + prefab + ": " + e.Message);
                return Result.Blocked;
            }
            finally { Busy = false; }
        }

        private static void Clear(DungeonGenerator dg, float radius)
        {
            Vector3 np = dg.transform.position;
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            for (int n = 0; n < roots.Length; n++)
            {
                GameObject go = roots[n];
                if (go == null || go.transform.position.y < SkyY) continue;
                if (!Within(np, go.transform.position, radius)) continue;
                // The generator itself also lies in range and must survive, or Generate would run
                // on a destroyed object.
                if (go.GetComponent<DungeonGenerator>() != null || go.GetComponent<LocationProxy>() != null ||
                    go.GetComponent<Player>() != null) continue;
                if (go.GetComponent<OfferingBowl>() != null) continue;   // offering bowls are kept

                // Take ownership first so the destroy goes through.
                ZNetView nv = go.GetComponent<ZNetView>();
                // Objects without a ZNetView or ZDO go to Destroy without taking ownership.
                if (nv != null && nv.GetZDO() != null) nv.GetZDO().SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(go);
            }
        }

        private static FieldInfo FunctionsField()
        {
            if (_functionsLooked) return _functions;
            _functionsLooked = true;
            _functions = AccessTools.Field(typeof(ZNetView), "m_functions");
            if (_functions == null) Plugin.Warn("Dungeon reset: the game changed (ZNetView.m_functions not found); dungeons will not be reset.");
            return _functions;
        }

        // Marks every known dungeon generator within range of the local player
        // for an immediate reset.  The watcher carries it out once the area is
        // loaded.  Returns how many were marked.
        internal static int ForceNear(float range)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            int n = 0;
            // Only generators seen by the hooks can be marked. On a dedicated server a watcher is
            // added here on demand.
            Live.RemoveAll(delegate (DungeonGenerator x) { return x == null; });
            for (int i = 0; i < Live.Count; i++)
            {
                DungeonGenerator dg = Live[i];
                if (!Within(p.transform.position, dg.transform.position, range)) continue;
                DungeonResetWatcher w = dg.GetComponent<DungeonResetWatcher>();
                if (w == null) w = dg.gameObject.AddComponent<DungeonResetWatcher>();
                w.Force = true;
                // Sets the next check to 0, so the next Update runs at once instead of waiting out
                // its delay.
                w.Hurry();
                n++;
            }
            return n;
        }
    }
}
