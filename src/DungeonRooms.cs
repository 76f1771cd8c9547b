/*
 * Overrides DungeonGenerator room-count limits per dungeon type from config just before rooms are
 * generated. Expected caches each generator's own min/max in a weak table on first sight, so every
 * later call starts from those values and turning the feature off restores them. Resolve maps the
 * generator's prefab name to a kind and then to configured bounds clamped into Floor..ceiling,
 * where 0 means no override. Apply writes the result back and, when this feature or DungeonReset
 * is enabled, the ZDO owner stores the min under MarkKey.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Per-dungeon-type room count overrides. The generator's original
    // min/max are remembered so turning the feature off restores them.
    internal static class DungeonRooms
    {
        /// <summary>
        /// Clamp limits used by Resolve. For example, a configured min of 5 becomes 10, and a max
        /// of 800 becomes 500.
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

        /// <summary>
        /// A weak table, so destroyed generators are not kept alive by their cached entries.
        /// </summary>
        static readonly ConditionalWeakTable<DungeonGenerator, Vanilla> Originals =
            new ConditionalWeakTable<DungeonGenerator, Vanilla>();
        internal static readonly int MarkKey = "Cynotix.UQ.dgmin".GetStableHashCode();

        sealed class Vanilla { internal int Min; internal int Max; }

        internal static bool Enabled { get { return Cfg.DgEnabled != null && Cfg.DgEnabled.Value; } }

        /// <summary>
        /// A bound of 0 from Resolve keeps the generator's own value. If the result comes out
        /// inverted, the configured max wins. For example, with own max 30 and configured min 40
        /// but no max, min drops to 30; with a configured max of 25 and min 40, max rises to 40.
        /// </summary>
        internal static void Expected(DungeonGenerator dg, out int min, out int max)
        {
            Vanilla van;
            if (!Originals.TryGetValue(dg, out van))
            {
                van = new Vanilla { Min = dg.m_minRooms, Max = dg.m_maxRooms };
                Originals.Add(dg, van);
            }
            min = van.Min;
            max = van.Max;
            if (!Enabled) return;
            int lo, hi;
            Resolve(dg.gameObject != null ? Utils.GetPrefabName(dg.gameObject) : "?", out lo, out hi);
            if (lo > 0) min = lo;
            if (hi > 0) max = hi;
            if (max < min)
            {
                if (hi > 0) max = min;
                else min = max;
            }
        }

        internal static void Apply(DungeonGenerator dg)
        {
            if (dg == null) return;
            int min, max;
            Expected(dg, out min, out max);
            dg.m_minRooms = min;
            dg.m_maxRooms = max;
            // The mark is written only while this feature or DungeonReset is on, and only by the
            // ZDO owner.
            if (!Enabled && !DungeonReset.Enabled) return;
            ZNetView nview = dg.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(MarkKey, min);
        }

        /// <summary>
        /// Exact prefab names, compared case-insensitively. Any other name is KindOther.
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

        internal static void Resolve(string prefab, out int min, out int max)
        {
            int lo = 0, hi = 0;
            int kind = KindOf(prefab);
            switch (kind)
            {
                case KindBurial: lo = Cfg.DgBurialMin.Value; hi = Cfg.DgBurialMax.Value; break;
                case KindSunken: lo = Cfg.DgSunkenMin.Value; hi = Cfg.DgSunkenMax.Value; break;
                case KindCave:   lo = Cfg.DgCaveMin.Value;   hi = Cfg.DgCaveMax.Value;   break;
                case KindMine:   lo = Cfg.DgMineMin.Value;   hi = Cfg.DgMineMax.Value;   break;
                case KindQueen:  lo = Cfg.DgQueenMin.Value;  hi = Cfg.DgQueenMax.Value;  break;
                case KindHole:   lo = Cfg.DgHoleMin.Value;   hi = Cfg.DgHoleMax.Value;   break;
                case KindMork:   lo = Cfg.DgMorkMin.Value;   hi = Cfg.DgMorkMax.Value;   break;
            }
            bool special = kind == KindQueen || kind == KindHole || kind == KindMork;
            // Unknown kinds never get an override. Queen, hole and Mork kinds get one only if at
            // least one of their own bounds is set.
            if (kind == KindOther || (special && lo <= 0 && hi <= 0)) { min = max = 0; return; }
            // Ordinary kinds fall back to the global DgMin/DgMax for an unset bound, so a cave
            // with DgCaveMin 0 and DgMin 30 gets min 30. Special kinds leave an unset bound at 0.
            min = lo > 0 ? lo : (special ? 0 : Cfg.DgMin.Value);
            max = hi > 0 ? hi : (special ? 0 : Cfg.DgMax.Value);
            if (min > 0) min = Mathf.Clamp(min, Floor, MinCeiling);
            if (max > 0) max = Mathf.Clamp(max, Floor, MaxCeiling);
        }

        static bool Is(string prefab, string wanted)
        { return string.Equals(prefab, wanted, StringComparison.OrdinalIgnoreCase); }
    }

    // Runs first so the room counts are in place before room generation.
    [HarmonyPatch(typeof(DungeonGenerator), "GenerateRooms")]
    internal static class DungeonRoomsPatch
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(DungeonGenerator __instance)
        {
            // Errors are only logged, so room generation still proceeds.
            try { DungeonRooms.Apply(__instance); }
            catch (Exception e) { Plugin.Warn("Dungeon rooms: " + e.Message); }
        }
    }
}
