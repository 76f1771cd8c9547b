using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Level spread and level-based size for creatures. The owner rolls a creature's level once per
    /// spawning and marks its ZDO; every client reads the synced level into m_level and scales the
    /// creature by a configured percent per star above 1. Nothing changes with the option off.
    /// </summary>
    internal static class CreatureLevels
    {
        internal static int Signature()
        {
            // Hash of the settings that affect size, combined with a factor of 31. A change in any
            // of them changes the value.
            int h = Difficulty.On ? 1 : 0;
            h = h * 31 + Val(Cfg.DfSizePerStar, 0);
            h = h * 31 + Val(Cfg.DfBossSizePerStar, 0);
            return h;
        }

        // The ZDO flag saying a spawning already got its level roll.
        private static readonly int DoneKey = "Cynotix.UQ.Lvl".GetStableHashCode();
        /// <summary>
        /// Direct access to the private m_level field, so the level can be set without calling
        /// SetLevel on non-owners.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, int> _level = AccessTools.FieldRefAccess<Character, int>("m_level");
        /// <summary>
        /// Scale first seen for each creature, so the size can be put back. Entries are removed in
        /// Forget and RestoreAll.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> BaseScale = new Dictionary<Character, Vector3>();

        private static int Val(IntSetting s, int fallback) { return s != null ? s.Value : fallback; }

        internal static bool Decided(ZDO zdo) { return zdo.GetInt(DoneKey, 0) != 0; }
        internal static void MarkDone(ZDO zdo) { if (zdo != null) zdo.Set(DoneKey, 1); }

        // Owner only, and only once per spawning: tames, players and the player-spawned and training
        // factions are skipped. The level is clamped into the configured star range and may climb further
        // by chance; a changed level is refilled to full health.
        internal static void Decide(Character c, ZNetView nv, ZDO zdo)
        {
            if (!Difficulty.On || c == null || c.IsPlayer() || !nv.IsOwner()) return;
            if (zdo.GetInt(DoneKey, 0) != 0) return;
            // The mark is set before the skip checks, so tames and excluded factions are not
            // examined again on later loads.
            zdo.Set(DoneKey, 1);
            if (c.IsTamed()) return;
            Character.Faction f = c.GetFaction();
            if (f == Character.Faction.Players || f == Character.Faction.PlayerSpawned || f == Character.Faction.TrainingDummy) return;

            // Presets roll the star count directly; otherwise the configured range applies.
            if (StarTable.On)
            {
                // The table rolls a star count; the level is that count plus one.
                int levelPreset = StarTable.Roll(c.IsBoss()) + 1;
                if (levelPreset != c.GetLevel()) { c.SetLevel(levelPreset); c.SetHealth(c.GetMaxHealth()); }
                return;
            }

            bool boss = c.IsBoss();
            int min = boss ? Val(Cfg.DfBossMinStars, 0) : Val(Cfg.DfMinStars, 0);
            int max = boss ? Val(Cfg.DfBossMaxStars, 0) : Val(Cfg.DfMaxStars, 2);
            // A max below min is raised to min, so the clamp below always gets a valid range.
            if (max < min) max = min;

            int cur = c.GetLevel();
            // Stars map to level as stars + 1. Example: with min 1 and max 3, level 1 becomes 2
            // and level 6 becomes 4.
            int chooseStar = Mathf.Clamp(cur, min + 1, max + 1);

            // Bosses and creatures already at level 3 or more may climb further, one step per passed check.
            if (boss || cur >= 3)
            {
                // Each extra step has a 10% chance scaled by the game's level-up rate. Example: a
                // rate of 1 gives 0.1 per step, and the cap is still max + 1.
                float p = 0.1f * Mathf.Max(0f, Game.m_enemyLevelUpRate);
                while (chooseStar < max + 1 && UnityEngine.Random.value < p) chooseStar++;
            }

            if (chooseStar == cur) return;
            c.SetLevel(chooseStar);

            // Refill to the new maximum.
            c.SetHealth(c.GetMaxHealth());
        }

        // Every client: m_level is private in Character.
        internal static void Sync(Character c, ZDO zdo)
        {
            if (c == null || zdo == null) return;
            int lvl = zdo.GetInt(ZDOVars.s_level, 1);
            // Levels below 1 in the ZDO are ignored.
            if (lvl >= 1 && lvl != c.GetLevel())
                _level(c) = lvl;
            ApplySize(c);
        }

        private static void ApplySize(Character c)
        {
            int per = c.IsBoss() ? Val(Cfg.DfBossSizePerStar, 0) : Val(Cfg.DfSizePerStar, 0);
            bool want = Difficulty.On && per > 0 && c.GetLevel() > 1 && !c.IsPlayer();
            Vector3 orig;
            bool known = BaseScale.TryGetValue(c, out orig);

            // When sizing does not apply (option off, level 1 or zero percent), the first-seen
            // scale is restored and the entry dropped.
            if (!want)
            { if (known) { c.transform.localScale = orig; BaseScale.Remove(c); } return; }

            if (!known) { orig = c.transform.localScale; BaseScale[c] = orig; }
            // Every level sizes from the first-seen scale, so repeated calls do not compound.
            c.transform.localScale = orig * (1f + per / 100f * (c.GetLevel() - 1));
        }

        internal static void Forget(Character c) { if (BaseScale.Count > 0) BaseScale.Remove(c); }

        // Leaving the game: restore every original scale.
        internal static void RestoreAll()
        {
            foreach (KeyValuePair<Character, Vector3> e in BaseScale)
                if (e.Key != null)
                    try
                    {
                        e.Key.transform.localScale = e.Value;
                    }
                    catch { }
            // Cleared after the loop, because the dictionary cannot change while it is being
            // enumerated.
            BaseScale.Clear();
        }
    }
}
