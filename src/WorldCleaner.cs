using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Removal of items that are already sitting in the world when the plugin is
// (re)started. The running systems only deal with drops from then on.
//
// A large world save can hold a great many objects, and only a few of them are
// items. So the objects are cut by their prefab id first, which is a plain
// number test on data already in memory. Only the much smaller set that passes
// that test has its spawn time read.
//
// Removal works from the save rather than from scene objects: the object may
// not be instantiated, so the prefab and spawn time are checked again on the ZDO.
//
// Server and single player only.
internal static class WorldCleaner
{
    /// <summary>
    /// A private field read by reflection. When it cannot be found, Start always returns false.
    /// </summary>
    private static readonly FieldInfo SectorsField =
        AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

    private static HashSet<int> _prefabs;
    private static List<ZDO>[] _sectors;
    private static readonly List<ZDO> Doomed = new(1024);
    private static readonly Stopwatch Clock = new();

    private static int _sector;
    private static int _next;
    private static int _sectorItem;
    private static bool _running;
    private static bool _autoDone;
    private static float _readyAt = -1f;
    private static object _znetRef;
    private static double _limitSeconds;
    internal static long Removed;

    internal static bool Running => _running;
    /// <summary>
    /// Counts sectors done, not objects, so it moves unevenly when sectors differ in size.
    /// </summary>
    internal static float Progress => _sectors != null && _sectors.Length > 0 ? Mathf.Clamp01((float)_sector / _sectors.Length) : 0f;
    internal static int Pending => Doomed.Count - _next;

    // Starts a pass on the server. False when one is already running or the
    // world is not ready.
    internal static bool Start()
    {
        ZNet znet = ZNet.instance;
        if (znet == null || !znet.IsServer() || _running)
        {
            return false;
        }

        if (ZDOMan.instance == null || ZNetScene.instance == null || SectorsField == null || Cfg.CleanupHours == null)
        {
            return false;
        }

        // The array object itself, not a copy. The walk indexes into each list, so a list that
        // shrinks just ends sooner.
        _sectors = SectorsField.GetValue(ZDOMan.instance) as List<ZDO>[];
        if (_sectors == null)
        {
            return false;
        }

        // Always assigns a new set, so _prefabs is not null after this line.
        BuildPrefabSet();
        if (_prefabs.Count == 0)
        {
            return false;
        }

        Doomed.Clear();
        _next = 0;
        _sector = 0;
        _sectorItem = 0;
        // Fixed for the whole pass: a change during the pass does not apply. 24 hours gives 86400
        // seconds.
        _limitSeconds = Cfg.CleanupHours.Value * 3600.0;
        _running = true;
        return true;
    }

    // The set is built once per run from the prefabs this world knows: only
    // eligible ground items that carry a ZNetView.
    private static void BuildPrefabSet()
    {
        _prefabs = new HashSet<int>();
        var prefabs = ZNetScene.instance.m_prefabs;
        if (prefabs == null)
        {
            return;
        }

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject go = prefabs[i];
            if (go == null)
            {
                continue;
            }

            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item == null || !GroundItemsList.Eligible(item))
            {
                continue;
            }

            if (go.GetComponent<ZNetView>() == null)
            {
                continue;
            }

            // Stored as the stable hash of the prefab name, the same kind of value z.GetPrefab()
            // is compared with.
            _prefabs.Add(go.name.GetStableHashCode());
        }
    }

    internal static void Step()
    {
        ZNet znet = ZNet.instance;
        // A different ZNet instance means a new session. All state resets, including _autoDone, so
        // the start-up pass can run again.
        if (!ReferenceEquals(znet, _znetRef))
        {
            _znetRef = znet;
            _running = false;
            _autoDone = false;
            _readyAt = -1f;
            Doomed.Clear();
            _next = 0;
            _sectorItem = 0;
            _sectors = null;
        }

        if (znet == null || !znet.IsServer())
        {
            return;
        }

        if (!_running)
        {
            if (_autoDone || Cfg.CleanupEnabled == null || !Cfg.CleanupEnabled.Value || !Cfg.CleanOnStart.Value)
            {
                return;
            }

            // Give the restored world a chance to load before it is cut.
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            if (_readyAt < 0f)
            {
                // The 20 s grace starts on the first frame the managers exist.
                _readyAt = Time.time + 20f;
                return;
            }

            if (Time.time < _readyAt)
            {
                return;
            }

            // Set before Start, so a Start that returns false is not retried in this session.
            _autoDone = true;
            Start();
            return;
        }
        if (Time.unscaledDeltaTime > 0.1f)
        {
            return;             // a stalling frame pays for the next bit
        }

        Clock.Reset();
        Clock.Start();
        DateTime now = znet.GetTime();
        int inspected = 0;

        // Walk the sectors. The cost per object is testing an int against a set.
        // The DateTime is only built for the ones with a usable spawnTime.
        while (_sectors != null && _sector < _sectors.Length
               && inspected < 256 && Clock.Elapsed.TotalMilliseconds < 1.0)
        {
            List<ZDO> list = _sectors[_sector];
            if (list == null || _sectorItem >= list.Count)
            {
                _sector++;
                _sectorItem = 0;
                continue;
            }

            ZDO z = list[_sectorItem++];
            inspected++;
            if (z == null || !_prefabs.Contains(z.GetPrefab()))
            {
                continue;
            }

            if (z.GetBool(ZDOVars.s_piece, false))
            {
                continue;       // placed as a piece
            }

            long spawned = z.GetLong(ZDOVars.s_spawnTime, 0);
            // A missing value reads as 0. Ticks above DateTime.MaxValue would make the DateTime
            // constructor throw.
            if (spawned <= 0 || spawned > DateTime.MaxValue.Ticks)
            {
                continue;
            }

            if ((now - new DateTime(spawned)).TotalSeconds >= _limitSeconds)
            {
                Doomed.Add(z);
            }
        }

        // Removal is slower and has side effects, so it gets a smaller budget.
        int removed = 0;
        // Removal starts while the scan is still going, using whatever Doomed holds so far. _next
        // marks how far it has got.
        while (_next < Doomed.Count && removed < 8 && Clock.Elapsed.TotalMilliseconds < 1.5)
        {
            ZDO z = Doomed[_next++];
            if (z == null || !z.IsValid())
            {
                continue;
            }

            if (RemoveOne(z))
            {
                Removed++;
                removed++;
            }
        }

        Clock.Stop();
        // The pass ends only when every sector is walked and every doomed entry has been handled.
        if (_sectors == null || (_sector >= _sectors.Length && _next >= Doomed.Count))
        {
            _running = false;
            Doomed.Clear();
            _next = 0;
        }
    }

    /// <summary>
    /// True only when the object was destroyed. Any exception is logged and counted as skipped.
    /// </summary>
    private static bool RemoveOne(ZDO zdo)
    {
        try
        {
            // Checked again from the save: the clock has carried on since the scan.
            if (!_prefabs.Contains(zdo.GetPrefab()) || zdo.GetBool(ZDOVars.s_piece, false))
            {
                return false;
            }

            long spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0);
            if (spawned <= 0 || ZNet.instance == null || (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds < _limitSeconds)
            {
                return false;
            }

            ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (nv != null)
            {
                // Loaded and owned elsewhere: left in place and counted as skipped.
                if (!nv.IsOwner())
                {
                    return false;
                }

                nv.Destroy();
                return true;
            }

            // Not loaded: only the owner removes it.
            if (zdo.GetOwner() == 0)
            {
                zdo.SetOwner(ZDOMan.GetSessionID()); // nothing simulating this object any more
            }

            if (!zdo.IsOwner())
            {
                return false;
            }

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
