/*
 * Stops creatures from treating players as enemies in a biome whose boss the world has defeated,
 * until a player hits them. IsCalm is consulted by postfixes on both BaseAI.IsEnemy overloads,
 * which can only turn true into false. A MonsterAI.UpdateAI prefix also drops a current target
 * that is a player. The RPC_Damage prefix sets a provoked flag on the creature's ZDO, which then
 * keeps it hostile. Per-creature results are cached, the biome is refreshed every 10 seconds and
 * destroyed creatures are purged every 30 seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Creatures of a biome whose boss is defeated leave players alone until provoked.
    internal static class PeacefulBiome
    {
        /// <summary>
        /// Bool on the creature ZDO. Once set it is never cleared here, so provocation is
        /// permanent.
        /// </summary>
        internal const string ProvokedKey = "BossGate_Provoked";
        private const float BiomeRefresh = 10f;

        /// <summary>
        /// Compared against the creature's faction enum name.
        /// </summary>
        private static readonly HashSet<string> ExcludedFactions = new HashSet<string>(StringComparer.Ordinal)
        {
            "Players", "Boss", "PlayerSpawned", "TrainingDummy"
        };

        private sealed class Entry
        {
            internal ZNetView View;
            internal BossInfo Boss;          // null: no biome, or biome not governed
            internal float NextCheck;
            internal bool Excluded;
        }

        private static readonly Dictionary<Character, Entry> Cache = new Dictionary<Character, Entry>();
        private static readonly List<Character> Gone = new List<Character>();
        private static float _nextCleanup;

        // Only creatures targeting players; bosses, excluded factions and tamed creatures never calm.
        internal static bool IsCalm(Character creature, Character target)
        {
            try
            {
                // Calm applies only when the target is a Player and the creature is not one.
                if (!BossRules.PeacefulRule || creature == null || !(target is Player) || creature is Player) return false;

                Entry entry = Get(creature);
                // Checks the world's defeat state, not the player's personal credit.
                if (entry.Excluded || entry.Boss == null || creature.IsTamed() || !BossRules.WorldDefeated(entry.Boss)) return false;

                ZDO zdo = entry.View != null && entry.View.IsValid() ? entry.View.GetZDO() : null;
                // A creature without a valid ZDO cannot hold the flag, so it counts as calm.
                return zdo == null || !zdo.GetBool(ProvokedKey, false);
            }
            catch { return false; }
        }

        private static Entry Get(Character creature)
        {
            float now = Time.time;
            // Destroyed creatures compare equal to null through Unity's operator. They are
            // gathered first and removed afterwards, because a Dictionary cannot be changed while
            // it is being enumerated.
            if (now > _nextCleanup)
            {
                _nextCleanup = now + 30f;
                Gone.Clear();
                foreach (var kv in Cache)
                    if (kv.Key == null) Gone.Add(kv.Key);
                for (int i = 0; i < Gone.Count; i++) Cache.Remove(Gone[i]);
                Gone.Clear();
            }

            Entry entry;
            if (!Cache.TryGetValue(creature, out entry))
            {
                entry = new Entry { View = creature.GetComponent<ZNetView>() };
                // Boss status and faction are judged once per creature.
                entry.Excluded = creature.IsBoss() || ExcludedFactions.Contains(creature.GetFaction().ToString());
                Cache[creature] = entry;
            }

            // Refresh the governing boss on a schedule, not every query.
            if (now >= entry.NextCheck)
            {
                // For example, a creature that walks from swamp into meadows picks up the meadows
                // boss within 10 seconds.
                entry.NextCheck = now + BiomeRefresh;
                entry.Boss = BossBiomes.BossOfBiome(BossBiomes.BiomeAt(creature.transform.position));
            }

            return entry;
        }

        // A player's hit provokes the creature for good; only the owner writes the flag.
        internal static void OnHit(Character creature, HitData hit)
        {
            try
            {
                // Only hits from players count, and only the owning peer writes the flag.
                if (!BossRules.PeacefulRule || creature == null || hit == null || creature is Player) return;

                Character attacker = hit.GetAttacker();
                if (attacker == null || !(attacker is Player)) return;

                ZNetView view = creature.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                ZDO zdo = view.GetZDO();
                if (!zdo.GetBool(ProvokedKey, false)) zdo.Set(ProvokedKey, true);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class PeacefulIsEnemyStaticPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result && PeacefulBiome.IsCalm(a, b)) __result = false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character) })]
    internal static class PeacefulIsEnemyPatch
    {
        private static void Postfix(Character ___m_character, Character other, ref bool __result)
        {
            if (__result && PeacefulBiome.IsCalm(___m_character, other)) __result = false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class PeacefulTargetPatch
    {
        /// <summary>
        /// Clears the current target before the AI update, so a calm creature stops chasing a
        /// player it already had.
        /// </summary>
        private static void Prefix(Character ___m_character, ref Character ___m_targetCreature)
        {
            if (!BossRules.PeacefulRule) return;

            if (___m_targetCreature != null && PeacefulBiome.IsCalm(___m_character, ___m_targetCreature))
                ___m_targetCreature = null;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PeacefulHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // OnHit returns unless this peer owns the creature.
            PeacefulBiome.OnHit(__instance, hit);
        }
    }
}
