/*
 * Start reads the ZDO manager's private per-sector lists through reflection, builds a set of
 * hashes for eligible networked item prefabs and fixes the age limit in seconds. Step resets
 * everything when the ZNet instance changes and can start one automatic pass 20 s after the world
 * is ready. Each frame it walks part of the sectors, collects old item ZDOs into Doomed and
 * destroys a few of them, all within time budgets. RemoveOne checks each ZDO again before
 * destroying it. Running, Progress and Pending report the pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Removes loose items older than the cleanup limit from the whole world on the
    // server, walking the sector lists a little each frame.
    internal static class WorldCleaner
    {
        /// <summary>
        /// Null when the field cannot be found, and Start then refuses to run.
        /// </summary>
        private static readonly FieldInfo SectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        private static List<ZDO>[] _sectors;
        private static readonly List<ZDO> Doomed = new List<ZDO>(1024);
        /// <summary>
        /// Stable name hashes of eligible item prefabs, compared with ZDO.GetPrefab during the
        /// walk.
        /// </summary>
        private static HashSet<int> _prefabs;
        private static int _sector;
        /// <summary>
        /// Index in Doomed of the next ZDO to destroy.
        /// </summary>
        private static int _next;
        /// <summary>
        /// Position inside the current sector's list.
        /// </summary>
        private static int _sectorItem;
        private static bool _running;
        /// <summary>
        /// Limits the automatic pass to one per ZNet instance.
        /// </summary>
        private static bool _autoDone;
        /// <summary>
        /// A value of -1 means the startup delay has not been armed yet.
        /// </summary>
        private static float _readyAt = -1f;
        /// <summary>
        /// Stores the last ZNet instance so Step can detect a new session.
        /// </summary>
        private static object _znetRef;
        private static readonly Stopwatch Clock = new Stopwatch();
        internal static long Removed;

        internal static bool Running { get { return _running; } }
        /// <summary>
        /// For example, 100 of 400 sectors walked gives 0.25.
        /// </summary>
        internal static float Progress { get { return _sectors == null || _sectors.Length == 0 ? 0f : Mathf.Clamp01((float)_sector / _sectors.Length); } }
        /// <summary>
        /// ZDOs already collected but not yet processed.
        /// </summary>
        internal static int Pending { get { return Doomed.Count - _next; } }

        private static double _limitSeconds;

        internal static bool Start()
        {
            ZNet net = ZNet.instance;
            // Returns false off the server or while a pass is already running.
            if (net == null || !net.IsServer() || _running) return false;
            if (ZDOMan.instance == null || ZNetScene.instance == null || SectorsField == null || Cfg.CleanupHours == null) return false;
            _sectors = SectorsField.GetValue(ZDOMan.instance) as List<ZDO>[];
            if (_sectors == null) return false;
            BuildPrefabSet();
            if (_prefabs.Count == 0) return false;
            Doomed.Clear();
            _next = 0;
            _sector = 0;
            _sectorItem = 0;
            // The limit is fixed for the whole pass, so config changes apply to the next one.
            _limitSeconds = Cfg.CleanupHours.Value * 3600.0;
            _running = true;
            return true;
        }

        private static void BuildPrefabSet()
        {
            _prefabs = new HashSet<int>();
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            if (prefabs == null) return;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (go == null) continue;
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null || !GroundItemsList.Eligible(item)) continue;
                if (go.GetComponent<ZNetView>() == null) continue;
                _prefabs.Add(StringExtensionMethods.GetStableHashCode(go.name));
            }
        }

        internal static void Step()
        {
            ZNet net = ZNet.instance;
            // A new or missing ZNet means a new session, so all pass state is dropped.
            if (!ReferenceEquals(net, _znetRef))
            {
                _znetRef = net;
                _running = false;
                _autoDone = false;
                _readyAt = -1f;
                Doomed.Clear();
                _next = 0;
                _sectorItem = 0;
                _sectors = null;
            }
            if (net == null || !net.IsServer()) return;
            if (!_running)
            {
                // Start one auto-clean pass a while after the world is up.
                if (_autoDone || Cfg.CleanupEnabled == null || !Cfg.CleanupEnabled.Value || !Cfg.CleanOnStart.Value) return;
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                // The first call that finds the world ready arms a 20 s delay.
                if (_readyAt < 0) { _readyAt = Time.time + 20f; return; }
                if (Time.time < _readyAt) return;
                _autoDone = true;
                // _autoDone is already set, so a failed Start is not retried.
                Start();
                return;
            }
            if (UnityEngine.Time.unscaledDeltaTime > 0.1f) return;
            Clock.Reset();
            Clock.Start();
            DateTime now = net.GetTime();
            int visited = 0;
            // Visits at most 256 ZDOs and about 1 ms per frame.
            while (_sectors != null && _sector < _sectors.Length && visited < 256 && Clock.Elapsed.TotalMilliseconds < 1.0)
            {
                List<ZDO> list = _sectors[_sector];
                if (list == null || _sectorItem >= list.Count)
                {
                    _sector++;
                    _sectorItem = 0;
                    continue;
                }
                ZDO z = list[_sectorItem++];
                visited++;
                if (z == null || !_prefabs.Contains(z.GetPrefab())) continue;
                if (z.GetBool(ZDOVars.s_piece, false)) continue;
                // The spawn time is read as DateTime ticks, and a missing value reads as 0.
                long sp = z.GetLong(ZDOVars.s_spawnTime, 0);
                if (sp <= 0) continue;
                // With a 2-hour limit of 7200 s, an item spawned 3 hours ago is collected.
                if ((now - new DateTime(sp)).TotalSeconds >= _limitSeconds) Doomed.Add(z);
            }
            int destroyed = 0;
            // Up to 8 destroys per frame, until 1.5 ms have passed counting the walk.
            while (_next < Doomed.Count && destroyed < 8 && Clock.Elapsed.TotalMilliseconds < 1.5)
            {
                ZDO z = Doomed[_next++];
                if (z == null || !z.IsValid()) continue;
                if (RemoveOne(z)) { Removed++; destroyed++; }
            }
            Clock.Stop();
            if (_sectors == null || (_sector >= _sectors.Length && _next >= Doomed.Count))
            {
                // The collected list may hold a lot of zdos, drop it as soon as the pass ends.
                _running = false;
                Doomed.Clear();
                _next = 0;
            }
        }

        // Destroy through the loaded view when one exists, else through the ZDO itself.
        private static bool RemoveOne(ZDO zdo)
        {
            try
            {
                // Re-check, the zdo may have been touched since the walk collected it.
                if (!_prefabs.Contains(zdo.GetPrefab()) || zdo.GetBool(ZDOVars.s_piece, false)) return false;
                long sp = zdo.GetLong(ZDOVars.s_spawnTime, 0);
                if (sp <= 0 || ZNet.instance == null || (ZNet.instance.GetTime() - new DateTime(sp)).TotalSeconds < _limitSeconds) return false;
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view != null)
                {
                    // A loaded view is destroyed only by its owner, and other items are skipped.
                    if (!view.IsOwner()) return false;
                    view.Destroy();
                    return true;
                }
                // An item without an owner is taken over before it is destroyed.
                if (zdo.GetOwner() == 0) zdo.SetOwner(ZDOMan.GetSessionID());
                if (!zdo.IsOwner()) return false;
                ZDOMan.instance.DestroyZDO(zdo);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Warn("World cleanup skipped an item: " + ex.Message);
                return false;
            }
        }
    }
}
