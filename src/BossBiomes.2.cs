/*
 * Maps each biome to the boss that rules it and to the boss that must be beaten before its dungeon
 * entrances work. BiomeAt turns a world position into a lowercase key, and the two tables resolve
 * that key through BossRules.ByKey. DungeonBlocked chains these steps for a teleport's position
 * and, while the required boss is undefeated, shows a message and reports the entry as blocked.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // biome > boss & 地下城关系
    internal static class BossBiomes
    {
        // biome key > boss translation key
        private static readonly Dictionary<string, string> BiomeBoss
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "meadows",     "Eikthyr" },
            { "blackforest", "TheElder" },
            { "swamp",       "Bonemass" },
            { "mountain",    "Moder" },
            { "plains",      "Yagluth" },
            { "mistlands",   "TheQueen" },
            { "ashlands",    "Fader" },
            { "deepnorth",   "Kall" },
        };

        // 地下城所需的boss
        private static readonly Dictionary<string, string> DungeonBoss
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "blackforest", "Eikthyr" },
            { "swamp",       "TheElder" },
            { "mountain",    "Bonemass" },
            { "plains",      "Moder" },
            { "mistlands",   "Yagluth" },
            { "ashlands",    "TheQueen" },
            { "deepnorth",   "Fader" },
        };

        // boss&biome顺序
        internal static readonly string[] Order = new[]
        {
            "meadows", "blackforest", "swamp", "mountain",
            "plains", "mistlands", "ashlands", "deepnorth",
        };

        // biome key at a world point
        internal static string BiomeAt(Vector3 point)
        {
            // The world generator's biome is preferred. If there is no generator or the call
            // throws, Heightmap.FindBiome is used. If that also fails the result is an empty
            // string, which matches no table key, so later lookups yield null.
            try
            {
                WorldGenerator gen = WorldGenerator.instance;
                // Lowercasing the enum name produces the table keys: an enum name such as
                // BlackForest becomes blackforest.
                if (gen != null) return gen.GetBiome(point).ToString().ToLowerInvariant();
            }
            catch { }
            try { return Heightmap.FindBiome(point).ToString().ToLowerInvariant(); }
            catch { return ""; }
        }
        internal static BossInfo BossOfBiome(string biome)
        {
            string key;
            // A null or unlisted biome gives null, so no boss is tied to it.
            return (biome != null && BiomeBoss.TryGetValue(biome, out key))
                   ? BossRules.ByKey(key) : null;
        }

        internal static BossInfo DungeonRequirement(string biome)
        {
            string key;
            // Each dungeon biome requires the boss of the biome before it in Order. For example,
            // swamp requires TheElder, the blackforest boss. Meadows has no entry, so its dungeons
            // are never gated.
            return (biome != null && DungeonBoss.TryGetValue(biome, out key))
                   ? BossRules.ByKey(key) : null;
        }

        private static readonly Dictionary<string, string> EnglishNames
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "meadows",     "Meadows" },
            { "blackforest", "Black Forest" },
            { "swamp",       "Swamp" },
            { "mountain",    "Mountains" },
            { "plains",      "Plains" },
            { "mistlands",   "Mistlands" },
            { "ashlands",    "Ashlands" },
            { "deepnorth",   "Deep North" },
        };

        internal static string BiomeName(string biome)
        {
            // 本地化失败时使用英文名
            try
            {
                string named = GameAccess.Localize("$biome_" + biome);
                // A result starting with [ or $ is treated as an unresolved token, the same as an
                // empty one. For example, mountain tries $biome_mountain and otherwise falls back
                // to Mountains. Unlisted keys come back unchanged.
                if (!string.IsNullOrEmpty(named) && !named.StartsWith("[")
                    && !named.StartsWith("$")) return named;
            }
            catch { }
            string english;
            return EnglishNames.TryGetValue(biome ?? "", out english) ? english : biome;
        }

        // 未击败所需boss时阻止本地玩家进入地下城
        internal static bool DungeonBlocked(Teleport teleport, Humanoid user)
        {
            try
            {
                // Only the local player is gated, and only while the dungeon rule is on. Any other
                // caller, or an exception, lets the use through.
                if (teleport == null || user == null
                    || user != Player.m_localPlayer
                    || !BossRules.DungeonRule) return false;

                Vector3 point = teleport.transform.position;
                // A teleport located in interior space is never blocked, so only teleports at
                // world positions are checked against their biome.
                if (Character.InInterior(point)) return false;

                BossInfo required = DungeonRequirement(BiomeAt(point));
                if (required == null || BossRules.IsDefeated(required)) return false;

                BossRules.Notify(Translation.T("bg_msg_dungeon",
                                               BossRules.Name(required)));
                // True tells the Teleport patches to cancel the use after the player has been
                // shown which boss is missing.
                return true;
            }
            catch { return false; }
        }
    }
}
