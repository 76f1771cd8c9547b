using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// One prefab-filtered pass over Valheim's own sector storage, sliced over frames.
    /// Objects are taken from the sectors and the objects kept outside them, with the same
    /// IsValid filter; when the storage cannot be reached the game's own lookup is used.
    /// </summary>
    internal sealed class ZdoSweep
    {
        /// <summary>
        /// Null when the field is absent or inaccessible; never throws.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan, T> Ref<T>(string name)
        {
            try { return AccessTools.Field(typeof(ZDOMan), name) != null ? AccessTools.FieldRefAccess<ZDOMan, T>(name) : null; }
            catch { return null; }
        }

        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = Ref<List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// These objects are added only in Finish, after every sector has been scanned.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Outside = Ref<Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");

        /// <summary>
        /// True only when the field exists; the array itself can still be null at run time, which
        /// uses the fallback.
        /// </summary>
        internal static bool Fast { get { return Sectors != null; } }

        private readonly HashSet<int> _wanted = new HashSet<int>();
        private readonly List<string> _names = new List<string>();
        private int _sector, _fallbackName, _fallbackIndex;

        /// <summary>Begins a pass over these prefab names.</summary>
        internal void Begin(IEnumerable<string> prefabs)
        {
            _wanted.Clear();
            _names.Clear();
            foreach (string n in prefabs)
                if (!string.IsNullOrEmpty(n) && _wanted.Add(n.GetStableHashCode())) _names.Add(n);
            // All cursors restart, so a new Begin scans from the first sector.
            _sector = 0;
            _fallbackIndex = 0;
            _fallbackName = 0;
        }

        /// <summary>
        /// One frame's slice: a fixed number of sectors AND a timeslice — whichever
        /// ends first — so the worst case is bounded.
        /// Returns true when the pass is complete.
        /// </summary>
        // The slice shrinks when frames are slow; a dedicated server renders nothing and gets the biggest one.
        private static long FrameBudget()
        {
            double frac;
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
                frac = 2.0;
            else
            {
                float dt = Time.unscaledDeltaTime;
                if (dt > 1f / 30f) frac = 0.25;
                else if (dt > 1f / 55f) frac = 0.5;
                else frac = 0.8;
            }
            // frac is milliseconds. E.g. with a Frequency of 10,000,000 ticks/s, frac 0.5 gives
            // 5,000 ticks. Below 30 fps it is 0.25 ms, below 55 fps 0.5 ms, otherwise 0.8 ms.
            return (long)(frac * Stopwatch.Frequency / 1000.0);
        }

        /// <summary>One slice on the frame's time budget; false ends the slice without finishing the pass.</summary>
        internal bool Step(List<ZDO> found, int sectors) { return Step(found, sectors, FrameBudget()); }

        private bool Step(List<ZDO> found, int sectors, long budget)
        {
            long start = Stopwatch.GetTimestamp();
            ZDOMan zm = ZDOMan.instance;
            // No manager or an empty filter counts as finished and adds nothing.
            if (zm == null || _wanted.Count == 0) return true;
            List<ZDO>[] secs = Sectors == null ? null : Sectors(zm);
            if (secs == null)
            {
                // Sector storage not reachable: the game's own lookup gives the same result, only slower.
                while (_fallbackName < _names.Count)
                {
                    // This path ignores both the sector limit and the budget. The per-name index
                    // carries over, so the next Step resumes the same name.
                    if (!zm.GetAllZDOsWithPrefabIterative(_names[_fallbackName], found, ref _fallbackIndex)) return false;
                    _fallbackName++;
                    _fallbackIndex = 0;
                }
                return true;
            }
            int n = 0;
            while (_sector < secs.Length)
            {
                // The cursor advances before the scan, so no sector is scanned twice across
                // slices.
                List<ZDO> sec = secs[_sector++];
                // Null sectors count toward neither the sector limit nor the time check.
                if (sec != null)
                {
                    for (int i = 0; i < sec.Count; i++)
                    {
                        ZDO z = sec[i];
                        if (z != null && _wanted.Contains(z.GetPrefab()) && z.IsValid()) found.Add(z);
                    }
                    n++;
                    // Hitting the limit finishes the pass only if this was the last sector.
                    if (n >= sectors) return _sector >= secs.Length && Finish(zm, found);
                    // Budget 0 disables the time check. Time is checked only between whole
                    // sectors, so a slice can overrun by one sector's scan.
                    if (budget > 0 && Stopwatch.GetTimestamp() - start > budget) return false;
                }
            }
            return Finish(zm, found);
        }

        private bool Finish(ZDOMan zm, List<ZDO> found)
        {
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> outside = Outside == null ? null : Outside(zm);
            if (outside != null)
                foreach (List<ZDO> list in outside.Values)
                    if (list != null)
                        for (int i = 0; i < list.Count; i++)
                        {
                            ZDO z = list[i];
                            if (z != null && _wanted.Contains(z.GetPrefab()) && z.IsValid()) found.Add(z);
                        }
            return true;
        }

        /// <summary>Runs a pass to the end (the one place that needs everything at once).</summary>
        internal void All(List<ZDO> found)
        {
            // Caps the number of Step calls. With no time budget and 100000 sectors per call, one
            // call normally completes; if the cap is hit, found is left partial.
            for (int guard = 0; guard < 100000; guard++)
                if (Step(found, 100000, 0L)) return;
        }
    }
}
