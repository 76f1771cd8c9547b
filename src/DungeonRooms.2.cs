/*
 * Before a dungeon generator builds its rooms, its minimum and maximum room counts are replaced by
 * configured values for its dungeon family or by global values. The first time each generator is
 * seen, the game's own pair is captured in a weak table. Every later call starts from that pair,
 * so turning the feature off restores the game's counts. Each prefab name is logged once with its
 * old and new ranges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

[HarmonyPatch(typeof(DungeonGenerator), "GenerateRooms")]
internal static class DungeonRoomsPatch
{
    /// <summary>
    /// Runs before other prefixes on GenerateRooms. Errors are logged and generation goes on with
    /// whatever counts are set.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(DungeonGenerator __instance)
    {
        try
        {
            DungeonRooms.Apply(__instance);
        }
        catch (Exception e)
        {
            Plugin.Warn("Dungeon rooms: " + e.Message);
        }
    }
}

internal static class DungeonRooms
{
    /// <summary>
    /// Entries disappear with their generator. The pair stored is the one read on the first Apply,
    /// before anything was written to it.
    /// </summary>
    private static readonly ConditionalWeakTable<DungeonGenerator, Vanilla> Originals =
        new ConditionalWeakTable<DungeonGenerator, Vanilla>();
    /// <summary>
    /// Prefab names already logged, so each is reported only once.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

    private sealed class Vanilla
    {
        internal int Min;
        internal int Max;
    }

    /// <summary>
    /// Minimum counts are clamped to 10-150 and maximum counts to 10-500.
    /// </summary>
    internal const int Floor = 10;
    internal const int MinCeiling = 150;
    internal const int MaxCeiling = 500;

    internal const int KindOther = 0;
    internal const int KindBurial = 1;
    internal const int KindSunken = 2;
    internal const int KindCave = 3;
    internal const int KindMine = 4;
    internal const int KindQueen = 5;
    internal const int KindHole = 6;
    internal const int KindMork = 7;

    internal static bool Enabled
    {
        get { return Cfg.DgEnabled != null && Cfg.DgEnabled.Value; }
    }

    internal static void Apply(DungeonGenerator dg)
    {
        if (dg == null) return;

        Vanilla original;
        if (!Originals.TryGetValue(dg, out original))
        {
            original = new Vanilla { Min = dg.m_minRooms, Max = dg.m_maxRooms };
            Originals.Add(dg, original);
        }

        // Disabled writes back the captured original pair, so switching the
        // feature off restores the game's own room counts.
        int min = original.Min;
        int max = original.Max;
        // A generator with no game object gets "?", which falls back to the global values.
        string prefab = dg.gameObject != null ? Utils.GetPrefabName(dg.gameObject) : "?";
        if (Enabled) Resolve(prefab, out min, out max);
        dg.m_minRooms = min;
        dg.m_maxRooms = max;

        if (Seen.Add(prefab))
            Plugin.Log("Dungeon " + prefab + ": rooms " + original.Min + "-" + original.Max
                + " (game) -> " + min + "-" + max + (Enabled ? " (admin)" : " (unchanged)"));
    }

    /// <summary>
    /// Matches the whole name, ignoring case. "dg_cave" gives KindCave, while any other name,
    /// including longer variants, gives KindOther.
    /// </summary>
    internal static int KindOf(string prefab)
    {
        if (Is(prefab, "DG_ForestCrypt")) return KindBurial;
        if (Is(prefab, "DG_SunkenCrypt")) return KindSunken;
        if (Is(prefab, "DG_Cave")) return KindCave;
        if (Is(prefab, "DG_DvergrTown")) return KindMine;
        if (Is(prefab, "DG_DvergrBoss")) return KindQueen;
        if (Is(prefab, "DG_Hole")) return KindHole;
        if (Is(prefab, "DG_MorkHalla")) return KindMork;
        return KindOther;
    }

    // The family's own value first, the global one where the family is left
    // at zero.
    internal static void Resolve(string prefab, out int min, out int max)
    {
        int kindMin = 0;
        int kindMax = 0;
        switch (KindOf(prefab))
        {
            case KindBurial: kindMin = Cfg.DgBurialMin.Value; kindMax = Cfg.DgBurialMax.Value; break;
            case KindSunken: kindMin = Cfg.DgSunkenMin.Value; kindMax = Cfg.DgSunkenMax.Value; break;
            case KindCave: kindMin = Cfg.DgCaveMin.Value; kindMax = Cfg.DgCaveMax.Value; break;
            case KindMine: kindMin = Cfg.DgMineMin.Value; kindMax = Cfg.DgMineMax.Value; break;
            case KindQueen: kindMin = Cfg.DgQueenMin.Value; kindMax = Cfg.DgQueenMax.Value; break;
            case KindHole: kindMin = Cfg.DgHoleMin.Value; kindMax = Cfg.DgHoleMax.Value; break;
            case KindMork: kindMin = Cfg.DgMorkMin.Value; kindMax = Cfg.DgMorkMax.Value; break;
        }

        // For example, a burial family set to 0/40 with globals of 20/60 gives 20/40. If the
        // family's minimum is 200 and its maximum 100, min clamps to 150, max stays 100, and max
        // is then raised to 150.
        min = kindMin > 0 ? kindMin : Cfg.DgMin.Value;
        max = kindMax > 0 ? kindMax : Cfg.DgMax.Value;

        min = Mathf.Clamp(min, Floor, MinCeiling);
        max = Mathf.Clamp(max, Floor, MaxCeiling);
        if (max < min) max = min;
    }

    private static bool Is(string prefab, string wanted)
    {
        return string.Equals(prefab, wanted, StringComparison.OrdinalIgnoreCase);
    }
}
