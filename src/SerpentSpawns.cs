/*
 * Raises how often serpents spawn and moves their spawn points lower. Every spawn system that runs
 * Awake is registered, and its serpent and Bonemaw entries are rescaled from their stored original
 * values; once Initialize has hooked Cfg.Changed, this happens again on each config change. While
 * any sea option is on, a prefix on Spawn lowers the spawn point of those two prefabs.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

[HarmonyPatch(typeof(SpawnSystem), "Spawn")]
internal static class SerpentSpawnDepth
{
    private static void Prefix(SpawnSystem.SpawnData critter, ref Vector3 spawnPoint)
    {
        try
        {
            // Other prefabs, or all spawns while no sea option is on, pass through untouched; an
            // exception is swallowed so the spawn still happens at its unchanged point.
            if (critter == null || critter.m_prefab == null || !SerpentSpawns.SeaOptionsOn) return;
            string name = critter.m_prefab.name;
            if (name != "Serpent" && name != SerpentSpawns.BonemawPrefab) return;
            spawnPoint.y = SerpentSpawns.Under(spawnPoint);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(SpawnSystem), "Awake")]
internal static class SerpentSpawnAwake
{
    private static void Postfix(SpawnSystem __instance)
    {
        try { SerpentSpawns.Track(__instance); }
        catch (System.Exception ex) { Plugin.Warn("Serpent spawns: " + ex.Message); }
    }
}

internal static class SerpentSpawns
{
    private const string SerpentPrefab = "Serpent";
    internal const string BonemawPrefab = "BonemawSerpent";

    private static readonly ConditionalWeakTable<SpawnSystem.SpawnData, Orig> Origs = new();
    private static readonly List<SpawnSystem> Live = new();
    private static bool _hooked;

    internal static void Initialize()
    {
        if (_hooked) return;
        _hooked = true;
        Cfg.Changed += ApplyAll;
    }

    internal static void Track(SpawnSystem ss)
    {
        if (ss == null) return;
        // Destroyed systems compare equal to null under Unity's overloaded equality, so they are
        // pruned before the duplicate check.
        Live.RemoveAll(x => x == null);
        if (Live.Contains(ss)) return;
        Live.Add(ss);
        ApplyTo(ss);
    }

    private static void ApplyTo(SpawnSystem ss)
    {
        if (ss == null || ss.m_spawnLists == null) return;
        int pct = Cfg.SerpentSpawnPercent != null ? Mathf.Clamp(Cfg.SerpentSpawnPercent.Value, 100, 1000) : 100;
        bool byDay = Cfg.SerpentsByDay != null && Cfg.SerpentsByDay.Value;
        // Njord's wrath raises the rate; Bonemaw uses that rate alone.
        int bonePct = NjordWrath.SerpentPercent;
        // A wrath rate above 100 lifts the normal serpent rate to at least that value and forces
        // daytime spawns.
        if (bonePct > 100)
        {
            pct = Mathf.Max(pct, bonePct);
            byDay = true;
        }
        foreach (SpawnSystemList list in ss.m_spawnLists)
        {
            if (list == null || list.m_spawners == null) continue;
            foreach (SpawnSystem.SpawnData data in list.m_spawners)
            {
                if (data == null || data.m_prefab == null) continue;
                bool bonemaw = data.m_prefab.name == BonemawPrefab;
                if (!bonemaw && data.m_prefab.name != SerpentPrefab) continue;
                int target = bonemaw ? bonePct : pct;
                bool day = bonemaw ? bonePct > 100 : byDay;
                float mul = target / 100f;
                // The first visit stores the entry's untouched values, and later passes always
                // scale from these, so applying 200 percent twice stays at double rather than
                // quadruple.
                Orig o = Origs.GetValue(data, d => new Orig
                {
                    Chance = d.m_spawnChance, Interval = d.m_spawnInterval, Max = d.m_maxSpawned, Day = d.m_spawnAtDay
                });
                if (target <= 100)
                {
                    data.m_spawnChance = o.Chance;
                    data.m_spawnInterval = o.Interval;
                    data.m_maxSpawned = o.Max;
                }
                else
                {
                    data.m_spawnChance = Mathf.Min(100f, o.Chance * mul);
                    data.m_spawnInterval = Mathf.Max(10f, o.Interval / mul);
                    // Example at 250 percent: chance 10 becomes 25 and interval 1000 becomes 400,
                    // and a cap of 1 becomes CeilToInt(2.5) = 3, kept between the original cap and
                    // ten times it.
                    data.m_maxSpawned = Mathf.Clamp(Mathf.CeilToInt(o.Max * mul), o.Max, Mathf.Max(o.Max, 1) * 10);
                }
                // Day spawning is only ever added, so an entry that spawned by day originally
                // keeps doing so.
                data.m_spawnAtDay = o.Day || day;
            }
        }
    }

    internal static bool SeaOptionsOn{
        get
        {
            return (NjordWrath.SerpentPercent > 100 || (Cfg.SerpentsByDay != null && Cfg.SerpentsByDay.Value)
                || (Cfg.SerpentSpawnPercent != null && Cfg.SerpentSpawnPercent.Value > 100));
        }
    }

    internal static float Under(Vector3 p)
    {
        ZoneSystem z = ZoneSystem.instance;
        if (z == null) return p.y;
        float water = z.m_waterLevel;
        float ground = z.GetGroundHeight(p);
        // The point is never raised: it drops to five below the water level unless that is within
        // three of the ground. With water 30, ground 10 and y 30 the result is 25; with ground 28
        // it is min(30, 31), so it stays at 30.
        return Mathf.Min(p.y, Mathf.Max(water - 5f, ground + 3f));
    }

    private static void ApplyAll()
    {
        try
        {
            // Walking backwards lets destroyed systems be removed without skipping the entry after
            // them.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null) { Live.RemoveAt(i); continue; }
                ApplyTo(Live[i]);
            }
        }
        catch (System.Exception ex) { Plugin.Warn("Serpent spawns: " + ex.Message); }
    }

    private sealed class Orig
    {
        internal float Chance;
        internal float Interval;
        internal int Max;
        internal bool Day;
    }
}
