using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // A bounded walk over the ZDO store for every instance of the given prefabs.
    //
    // The fast path reads the store's own buckets directly: m_objectsBySector is the
    // ZDO list per sector. Without it the walk falls back to the game's own
    // iterative search, one prefab at a time. Every ZDO is checked to be valid
    // before it is handed back.
    internal sealed class ZdoSweep
    {
        /// <summary>
        /// Prefabs are matched by their stable hash, which is what ZDO.GetPrefab returns.
        /// </summary>
        private readonly HashSet<int> _wanted = new HashSet<int>();
        /// <summary>
        /// The names are kept only for the fallback search, which looks prefabs up by name.
        /// Duplicates and empty names are dropped here.
        /// </summary>
        private readonly List<string> _names = new List<string>();
        private int _sector;
        private int _fallbackName;
        private int _fallbackIndex;

        /// <summary>
        /// Null when the field is missing, which switches the walk onto the fallback path.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<ZDOMan, T> Ref<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(ZDOMan), name) != null ? AccessTools.FieldRefAccess<ZDOMan, T>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = Ref<List<ZDO>[]>("m_objectsBySector");
        private static readonly HarmonyLib.AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Outside = Ref<Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");

        internal static bool Fast { get { return Sectors != null; } }

        /// <summary>
        /// Resets all cursors. Begin must be called before the first Step of each new walk.
        /// </summary>
        internal void Begin(IEnumerable<string> prefabs)
        {
            _wanted.Clear();
            _names.Clear();
            foreach (string p in prefabs)
            {
                if (string.IsNullOrEmpty(p) || !_wanted.Add(p.GetStableHashCode()))
                {
                    continue;
                }
                _names.Add(p);
            }
            _sector = 0;
            _fallbackName = 0;
            _fallbackIndex = 0;
        }

        // One bounded step: at most `sectors` sectors per call, so one frame never
        // holds a hitch. Returns true once the walk is complete.
        internal bool Step(List<ZDO> found, int sectors)
        {
            ZDOMan zm = ZDOMan.instance;
            // Nothing wanted, or no world: the walk counts as done and adds nothing.
            if (zm == null || _wanted.Count == 0)
            {
                return true;
            }
            List<ZDO>[] s = Sectors != null ? Sectors(zm) : null;
            if (s == null)
            {
                // The fallback resumes from the same prefab and index on the next call. Each
                // prefab runs until the game reports it is finished, then the index restarts at 0
                // for the next one.
                while (_fallbackName < _names.Count)
                {
                    if (!zm.GetAllZDOsWithPrefabIterative(_names[_fallbackName], found, ref _fallbackIndex))
                    {
                        return false;
                    }
                    _fallbackName++;
                    _fallbackIndex = 0;
                }
                return true;
            }
            int used = 0;
            while (_sector < s.Length)
            {
                // The cursor advances before the list is read, so a null sector still counts as
                // visited without using up the budget.
                List<ZDO> list = s[_sector++];
                if (list == null)
                {
                    continue;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO zdo = list[i];
                    if (zdo != null && _wanted.Contains(zdo.GetPrefab()) && zdo.IsValid())
                    {
                        found.Add(zdo);
                    }
                }
                // Only non-null sectors count toward the budget. Finish runs only on the call that
                // reaches the last sector, so the outside bucket is read once per walk.
                if (++used >= sectors)
                {
                    return _sector >= s.Length && Finish(zm, found);
                }
            }
            return Finish(zm, found);
        }

        // ZDOs outside the sector grid live in their own bucket.
        private bool Finish(ZDOMan zm, List<ZDO> found)
        {
            // Missing this bucket just means objects outside the grid are not found; the walk
            // still completes.
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> outside = Outside != null ? Outside(zm) : null;
            if (outside != null)
            {
                foreach (List<ZDO> list in outside.Values)
                {
                    if (list == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < list.Count; i++)
                    {
                        ZDO zdo = list[i];
                        if (zdo != null && _wanted.Contains(zdo.GetPrefab()) && zdo.IsValid())
                        {
                            found.Add(zdo);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the whole walk in one call. The guard caps the loop in case Step never reports
        /// completion.
        /// </summary>
        internal void All(List<ZDO> found)
        {
            int guard = 0;
            while (!Step(found, 100000))
            {
                if (++guard >= 100000)
                {
                    break;
                }
            }
        }
    }
}
