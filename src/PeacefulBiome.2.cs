/*
 * Makes creatures stop treating players as enemies once the world has defeated the boss tied to
 * their current biome. IsCalm reads a per-creature entry from Get, which caches the network view
 * and an exclusion flag and refreshes the biome's boss every ten seconds. OnHit marks a creature
 * struck by a player as provoked in its ZDO, and a provoked creature is not calm.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // boss击败之后该biome的生物不再主动攻击玩家
    internal static class PeacefulBiome
    {
        internal const string ProvokedKey = "BossGate_Provoked";
        private const float BiomeRefresh = 10f;

        private sealed class Entry
        {
            internal ZNetView View;
            internal BossInfo Boss;
            internal float NextCheck;
            internal bool Excluded;
        }

        /// <summary>
        /// Creatures of these factions, and bosses, are never calmed.
        /// </summary>
        private static readonly HashSet<string> ExcludedFactions
            = new HashSet<string>(System.StringComparer.Ordinal)
        { "Players", "Boss", "PlayerSpawned", "TrainingDummy" };

        private static readonly Dictionary<Character, Entry> Cache
            = new Dictionary<Character, Entry>();

        /// <summary>
        /// Cache keys for destroyed creatures are purged at most every 30 seconds.
        /// </summary>
        private static float _nextCleanup;
        private static readonly List<Character> Gone = new List<Character>();

        internal static bool IsCalm(Character creature, Character target)
        {
            try
            {
                if (!BossRules.PeacefulRule || creature == null
                    || !(target is Player)) return false;
                if (creature is Player) return false;

                Entry entry = Get(creature);
                if (entry.Excluded || entry.Boss == null || creature.IsTamed())
                    return false;
                if (!BossRules.WorldDefeated(entry.Boss)) return false;

                // 被激怒的生物会还手
                ZDO zdo = (entry.View != null && entry.View.IsValid())
                          ? entry.View.GetZDO() : null;
                // A creature with no valid view or ZDO counts as never provoked and stays calm.
                return zdo == null || !zdo.GetBool(ProvokedKey, false);
            }
            catch { return false; }
        }

        private static Entry Get(Character creature)
        {
            float now = Time.time;
            if (now > _nextCleanup)
            {
                _nextCleanup = now + 30f;
                Gone.Clear();
                // Destroyed keys are gathered first and removed after the loop, because removing
                // keys while enumerating the dictionary would throw.
                foreach (Character c in Cache.Keys)
                    if (c == null) Gone.Add(c);
                for (int i = 0; i < Gone.Count; i++) Cache.Remove(Gone[i]);
                Gone.Clear();
            }

            Entry entry;
            if (!Cache.TryGetValue(creature, out entry))
            {
                // A new entry has NextCheck 0, so its boss is looked up on first use.
                entry = new Entry { View = creature.GetComponent<ZNetView>() };
                entry.Excluded = creature.IsBoss()
                    || ExcludedFactions.Contains(creature.GetFaction().ToString());
                Cache[creature] = entry;
            }
            if (now >= entry.NextCheck)
            {
                entry.NextCheck = now + BiomeRefresh;
                entry.Boss = BossBiomes.BossOfBiome(
                    BossBiomes.BiomeAt(creature.transform.position));
            }
            return entry;
        }

        // mark lets a passive creature defend itself
        internal static void OnHit(Character creature, HitData hit)
        {
            try
            {
                if (!BossRules.PeacefulRule || creature == null || hit == null
                    || creature is Player) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || !(attacker is Player)) return;

                ZNetView view = creature.GetComponent<ZNetView>();
                // Only the owner of the creature's view writes the flag, and only once.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                if (zdo.GetBool(ProvokedKey, false)) return;
                zdo.Set(ProvokedKey, true);
            }
            catch { }
        }
    }
}
