/*
 * Finds the "Serpent" entries on every SpawnSystem that wakes and keeps them in step with the
 * serpent config. The Harmony postfix on SpawnSystem.Awake hands each instance to Track, which
 * records it in a live list and applies the settings once. Initialize subscribes ApplyAll to
 * Cfg.Changed, so later edits reapply to every tracked system that still exists. The first values
 * seen for each entry are stored and every pass computes from them, so repeated changes never
 * compound.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Sea serpent spawn rate and the Day option. Rate rescales chance, interval and cap from
    /// their original values rather than replacing them, so each spawner keeps its own baseline
    /// at 100 percent.
    /// </summary>
    internal static class SerpentSpawns
    {
        private sealed class Orig
        {
            internal float Chance;
            internal float Interval;
            internal int Max;
            internal bool Day;
        }

        /// <summary>
        /// Keyed weakly by spawn entry, so a stored baseline goes away with its entry; GetValue
        /// builds the baseline only the first time an entry is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnSystem.SpawnData, Orig> Origs = new ConditionalWeakTable<SpawnSystem.SpawnData, Orig>();
        private static readonly List<SpawnSystem> Live = new List<SpawnSystem>();
        private static bool _hooked;

        private const string SerpentPrefab = "Serpent";

        internal static void Initialize()
        {
            if (_hooked) return;
            _hooked = true;
            Cfg.Changed += ApplyAll;
        }

        internal static void Track(SpawnSystem ss)
        {
            if (ss == null) return;
            // Destroyed systems compare equal to null under Unity and are pruned here before the
            // duplicate check.
            Live.RemoveAll(x => x == null);
            if (Live.Contains(ss)) return;
            Live.Add(ss);
            ApplyTo(ss);
        }

        private static void ApplyTo(SpawnSystem ss)
        {
            if (ss == null || ss.m_spawnLists == null) return;
            // Clamped to 100..1000, so the rate can only raise spawning; a missing setting counts
            // as 100, which restores the baselines.
            int pct = Cfg.SerpentSpawnPercent != null ? Mathf.Clamp(Cfg.SerpentSpawnPercent.Value, 100, 1000) : 100;
            bool day = Cfg.SerpentsByDay != null && Cfg.SerpentsByDay.Value;
            float m = pct / 100f;

            foreach (SpawnSystemList l in ss.m_spawnLists)
            {
                if (l == null || l.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData d in l.m_spawners)
                {
                    if (d == null || d.m_prefab == null || d.m_prefab.name != SerpentPrefab) continue;

                    Orig o = Origs.GetValue(d, x => new Orig { Chance = x.m_spawnChance, Interval = x.m_spawnInterval, Max = x.m_maxSpawned, Day = x.m_spawnAtDay });
                    if (pct == 100)
                    {
                        d.m_spawnChance = o.Chance;
                        d.m_spawnInterval = o.Interval;
                        d.m_maxSpawned = o.Max;
                    }
                    else
                    {
                        // Example at 250 percent: chance 10 becomes 25, capped at 100, and
                        // interval 300 becomes 120, never below 10.
                        d.m_spawnChance = Mathf.Min(100f, o.Chance * m);
                        d.m_spawnInterval = Mathf.Max(10f, o.Interval / m);
                        // A cap of 3 gives ceil(7.5) = 8 within 3..30; a cap of 0 stays 0, since
                        // the clamp range is then 0..10.
                        d.m_maxSpawned = Mathf.Clamp(Mathf.CeilToInt(o.Max * m), o.Max, Mathf.Max(o.Max, 1) * 10);
                    }
                    // Day can only add daytime spawning; an entry that spawned by day to begin
                    // with keeps doing so.
                    d.m_spawnAtDay = o.Day || day;
                }
            }
        }

        private static void ApplyAll()
        {
            try
            {
                // Walks backwards so that RemoveAt does not skip the entry after a removed one.
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    if (Live[i] == null) { Live.RemoveAt(i); continue; }
                    ApplyTo(Live[i]);
                }
            }
            catch (Exception e) { Plugin.Warn("Serpent spawns: " + e.Message); }
        }
    }

    /// <summary>Tracks each SpawnSystem once it wakes.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SerpentSpawnAwake
    {
        static void Postfix(SpawnSystem __instance)
        {
            try { SerpentSpawns.Track(__instance); }
            catch (Exception e) { Plugin.Warn("Serpent spawns: " + e.Message); }
        }
    }
}
