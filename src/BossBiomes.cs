/*
 * Decides whether a dungeon entrance may be used by working out the biome at a position and the
 * boss that biome depends on. Positions become lowercase biome keys through the world generator,
 * or through Heightmap.FindBiome when that fails. Two tables turn a key into the boss that rules
 * the biome and the boss whose defeat opens its dungeons. DungeonBlocked chains these lookups with
 * BossRules.IsDefeated. The Teleport.Interact and OnTriggerEnter prefixes call it and skip the
 * original teleport when it returns true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class BossBiomes
    {
        /// <summary>
        /// Caches the lowercased enum name by its integer value, so an enum member BlackForest
        /// becomes "blackforest", which matches the table keys below. The cache stops growing at 64
        /// entries, and names past that are rebuilt on every call.
        /// </summary>
        private static string BiomeName(Heightmap.Biome biome)
        {
            string name;
            if (!BiomeNames.TryGetValue((int)biome, out name))
            {
                name = biome.ToString().ToLowerInvariant();
                if (BiomeNames.Count < 64) BiomeNames[(int)biome] = name;
            }
            return name;
        }

        /// <summary>
        /// Asks the world generator first. If it is missing or throws, Heightmap.FindBiome is used
        /// instead. If that also throws, "" comes back, which no table holds, so both boss lookups
        /// then return null.
        /// </summary>
        internal static string BiomeAt(Vector3 point)
        {
            try
            {
                WorldGenerator generator = WorldGenerator.instance;
                if (generator != null) return BiomeName(generator.GetBiome(point));
            }
            catch { }

            try { return BiomeName(Heightmap.FindBiome(point)); }
            catch { return ""; }
        }

        // The boss that governs a biome.
        internal static BossInfo BossOfBiome(string biome)
        {
            string key;
            return biome != null && BiomeBoss.TryGetValue(biome, out key) ? BossRules.ByKey(key) : null;
        }

        // Dungeons in a biome require the previous biome's boss.
        internal static BossInfo DungeonRequirement(string biome)
        {
            string key;
            return biome != null && DungeonBoss.TryGetValue(biome, out key) ? BossRules.ByKey(key) : null;
        }

        /// <summary>
        /// Display name for a biome key. Text that starts with "[" or "$" counts as an unresolved
        /// token. After that the English table is tried, then the key itself. A null key is looked
        /// up as "" and comes back as null.
        /// </summary>
        internal static string BiomeName(string biome)
        {
            try
            {
                // Localized name first, English as fallback.
                string text = GameAccess.Localize("$biome_" + biome);
                if (!string.IsNullOrEmpty(text) && !text.StartsWith("[") && !text.StartsWith("$")) return text;
            }
            catch { }

            string english;
            return EnglishNames.TryGetValue(biome ?? "", out english) ? english : biome;
        }

        // True blocks a dungeon entrance for the local player until its required boss is down.
        internal static bool DungeonBlocked(Teleport teleport, Humanoid user)
        {
            try
            {
                // Only the local player is ever held back; other humanoids, and everyone when the
                // dungeon rule is off, pass through.
                if (teleport == null || user == null || user != Player.m_localPlayer || !BossRules.DungeonRule) return false;

                // Preserve Vanilla's ability to leave a Dungeon.
                Vector3 exteriorPosition = teleport.transform.position;
                if (Character.InInterior(exteriorPosition)) return false;

                // For example, an entrance in "swamp" needs "TheElder". Meadows has no entry, so
                // it is never blocked, and neither is an unknown biome.
                BossInfo required = DungeonRequirement(BiomeAt(exteriorPosition));
                if (required == null || BossRules.IsDefeated(required)) return false;

                BossRules.Notify(Translation.T("bg_msg_dungeon", BossRules.Name(required)));
                return true;
            }
            catch { return false; }
        }

        private static readonly Dictionary<string, string> BiomeBoss = new Dictionary<string, string>(StringComparer.Ordinal)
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

        /// <summary>
        /// Each biome maps to the boss of the biome before it in Order, so meadows, the first
        /// biome, has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> DungeonBoss = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "blackforest", "Eikthyr" },
            { "swamp",       "TheElder" },
            { "mountain",    "Bonemass" },
            { "plains",      "Moder" },
            { "mistlands",   "Yagluth" },
            { "ashlands",    "TheQueen" },
            { "deepnorth",   "Fader" },
        };

        /// <summary>
        /// The progression order that both boss tables follow.
        /// </summary>
        internal static readonly string[] Order =
            { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth" };

        private static readonly Dictionary<string, string> EnglishNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "meadows", "Meadows" }, { "blackforest", "Black Forest" }, { "swamp", "Swamp" },
            { "mountain", "Mountains" }, { "plains", "Plains" }, { "mistlands", "Mistlands" },
            { "ashlands", "Ashlands" }, { "deepnorth", "Deep North" },
        };

        /// <summary>
        /// Integer enum value to lowercase name, filled by BiomeName(Heightmap.Biome).
        /// </summary>
        private static readonly Dictionary<int, string> BiomeNames = new Dictionary<int, string>();
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class BossDungeonInteractPatch
    {
        /// <summary>
        /// __1 set means the original always runs. Otherwise a blocked entrance reports the
        /// interaction as handled (__result true) while skipping the teleport.
        /// </summary>
        private static bool Prefix(Teleport __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (__1) return true;

            if (BossBiomes.DungeonBlocked(__instance, __0))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Teleport), "OnTriggerEnter")]
    internal static class BossDungeonTriggerPatch
    {
        /// <summary>
        /// Only colliders that carry a Player component are checked. Returning false skips the
        /// original trigger, so no teleport happens.
        /// </summary>
        private static bool Prefix(Teleport __instance, Collider __0)
        {
            try
            {
                if (!BossRules.DungeonRule) return true;

                Player player = __0 != null ? __0.GetComponent<Player>() : null;
                if (player != null && BossBiomes.DungeonBlocked(__instance, player)) return false;
            }
            catch { }
            return true;
        }
    }
}
