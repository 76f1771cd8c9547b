using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class CreatureLevels
    {
        /// <summary>
        /// ZDO key that marks a creature's level as already decided.
        /// </summary>
        private static readonly int DoneKey = "Cynotix.UQ.Lvl".GetStableHashCode();
        private static AccessTools.FieldRef<Character, int> _level;

        // The setting's value, or the fallback when the setting is missing.
        private static int Val(IntSetting s, int fallback)
        {
            return s != null ? s.Value : fallback;
        }

        // Combines the settings that affect creature size into one value.
        internal static int Signature()
        {
            // Changes whenever any of the three inputs changes. Example: on, 10 per star, 20 per
            // boss star gives (31 + 10) * 31 + 20 = 1291.
            return ((Difficulty.On ? 1 : 0) * 31 + Val(Cfg.DfSizePerStar, 0)) * 31
                + Val(Cfg.DfBossSizePerStar, 0);
        }

        internal static bool Decided(ZDO zdo)
        {
            // Zero means not decided yet; zdo must not be null.
            return zdo.GetInt(DoneKey, 0) != 0;
        }

        internal static void MarkDone(ZDO zdo)
        {
            if (zdo != null) zdo.Set(DoneKey, 1);
        }

        // Runs once per creature: the first call stamps the flag, so every
        // later call sees it and backs off.
        internal static void Decide(Character c, ZNetView nv, ZDO zdo)
        {
            // Only the owner rolls, so a creature's level is decided in one place.
            if (!Difficulty.On || c == null || c.IsPlayer() || !nv.IsOwner()) return;

            if (zdo.GetInt(DoneKey, 0) != 0) return;
            // Stamped before the exits below, so tamed and player-side creatures are also marked
            // and never checked again.
            zdo.Set(DoneKey, 1);

            // Tamed creatures keep their level.
            if (c.IsTamed()) return;
            var faction = c.GetFaction();
            if (faction == Character.Faction.Players
                || faction == Character.Faction.PlayerSpawned
                || faction == Character.Faction.TrainingDummy) return;

            bool boss = c.IsBoss();

            // Extra stars on top of the normal roll.
            int bonus = StarBonus.Roll(c, boss);

            if (StarTable.On)
            {
                // The table gives a star count; adding 1 turns it into a level, capped at 11.
                int starLvl = Mathf.Min(StarTable.Roll(boss) + 1 + bonus, 11);
                starLvl = StarBonus.CapLevel(c, zdo, starLvl, boss);
                if (starLvl == c.GetLevel()) return;
                c.SetLevel(starLvl);
                c.SetHealth(c.GetMaxHealth());
                return;
            }

            int min = boss ? Val(Cfg.DfBossMinStars, 0) : Val(Cfg.DfMinStars, 0);
            int max = boss ? Val(Cfg.DfBossMaxStars, 0) : Val(Cfg.DfMaxStars, 2);
            if (max < min) max = min;
            int lv = c.GetLevel();

            // Example: min 0 and max 2 stars keep the level between 1 and 3.
            int level = Mathf.Clamp(lv, min + 1, max + 1);
            // Example: an enemy level-up rate of 1 gives each extra step a 10% chance; a negative
            // rate gives none.
            if (boss || lv >= 3)
            {
                // Each further step up succeeds with the same chance.
                float rate = 0.1f * Mathf.Max(0f, Game.m_enemyLevelUpRate);
                while (level < max + 1 && Random.value < rate) level++;
            }

            // Bonus stars only ever raise the level, capped at 11.
            if (bonus > 0) level = Mathf.Max(level, Mathf.Min(level + bonus, 11));

            level = StarBonus.CapLevel(c, zdo, level, boss);
            if (level == lv) return;
            c.SetLevel(level);
            // SetLevel raises max health, so refill to full.
            c.SetHealth(c.GetMaxHealth());
        }

        // Brings the local level in line with the ZDO, then resizes.
        internal static void Sync(Character c, ZDO zdo)
        {
            if (c == null || zdo == null) return;
            // A missing level reads as 1; values below 1 are ignored.
            int want = zdo.GetInt(ZDOVars.s_level, 1);
            if (want >= 1 && want != c.GetLevel())
            {
                // The field handle is built once, then reused.
                if (_level == null) _level = AccessTools.FieldRefAccess<Character, int>("m_level");
                _level.Invoke(c) = want;
            }
            // Size keys off the level, so every peer draws the same body.
            ApplySize(c);
        }

        // Scales from the stored base size, never the running scale, so
        // repeated calls do not compound and the body returns to its
        // original size when the factor is 1.
        internal static void ApplySize(Character c)
        {
            if (c == null) return;
            float f = 1f;
            if (!c.IsPlayer())
            {
                int per = c.IsBoss() ? Val(Cfg.DfBossSizePerStar, 0) : Val(Cfg.DfSizePerStar, 0);
                if (Difficulty.On && per > 0 && c.GetLevel() > 1)
                {
                    // Example: 10 per star at level 3 gives 1 + 0.10 * 2 = 1.2.
                    f = 1f + (per / 100f) * (c.GetLevel() - 1);
                }
                f *= CreatureInfusions.SizeFactor(c);
            }
            bool have = BaseScale.TryGetValue(c, out Vector3 baseS);
            // A factor this close to 1 counts as normal size, so the base is put back and its
            // entry dropped.
            if (Mathf.Abs(f - 1f) < 0.001f)
            {
                if (have) { c.transform.localScale = baseS; BaseScale.Remove(c); }
                return;
            }
            // The base is recorded only once, before the first resize.
            if (!have) { baseS = c.transform.localScale; BaseScale[c] = baseS; }
            c.transform.localScale = baseS * f;
        }

        // Writes the level field directly, without going through SetLevel.
        internal static void SetLocalLevel(Character c, int level)
        {
            if (c == null || level < 1) return;
            if (_level == null) _level = AccessTools.FieldRefAccess<Character, int>("m_level");
            _level.Invoke(c) = level;
        }

        internal static void Forget(Character c)
        {
            // Dropping the entry keeps the dictionary from holding creatures that are gone.
            if (BaseScale.Count > 0) BaseScale.Remove(c);
        }

        internal static void RestoreAll()
        {
            foreach (var kv in BaseScale)
            {
                // Unity's null check also skips creatures that have been destroyed.
                if (kv.Key != null)
                {
                    try { kv.Key.transform.localScale = kv.Value; } catch { }
                }
            }
            // Emptied afterwards, so later resizes record a fresh base.
            BaseScale.Clear();
        }

        private static readonly Dictionary<Character, Vector3> BaseScale = new Dictionary<Character, Vector3>();
    }
}
