using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Scales the local player's skill gains by the recovery or catch-up percentage, and records the best level
    /// each skill has reached after every gain.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    internal static class SmartSkillsGainPatch
    {
        /// <summary>
        /// A gain with a factor above zero is made larger by the bonus percentage.
        /// </summary>
        private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            try
            {
                // A gain of zero or less is left as it is.
                if (factor <= 0.0f)
                    return;
                int p = SmartSkills.Bonus(__instance, skillType);
                if (p > 0)
                    factor *= 1.0f + p / 100.0f;
            }
            catch
            {
            }
        }

        /// <summary>Records the skill's level as its best one when it is higher than before.</summary>
        private static void Postfix(Skills __instance, Skills.SkillType skillType)
        {
            try
            {
                SmartSkills.Raised(__instance, skillType);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Records the best level of every skill before the death penalty lowers them, so the recovery bonus can
    /// measure against it.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    internal static class SmartSkillsDeathPatch
    {
        [HarmonyPriority(Priority.Normal)]
        private static void Prefix(Skills __instance)
        {
            try
            {
                // A prefix, so the levels are read before OnDeath lowers them.
                SmartSkills.BeforeDeath(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>The recovery and catch-up bonuses, active on the server or when the server has the mod.</summary>
    internal static class SmartSkills
    {
        // The character's own best level per skill, kept in the player's custom data under the prefix plus the
        // skill number.
        private const string BestPrefix = "uq_best_";

        private static readonly Skills.SkillType[] Weapons =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows,
            Skills.SkillType.Unarmed, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic
        };

        /// <summary>
        /// A cache by skill number for _bestFor, filled from custom data on first read.
        /// </summary>
        private static readonly Dictionary<int, int> Best = new Dictionary<int, int>();
        private static Player? _bestFor;

        private static bool Active => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

        internal static int Recovery => Cfg.SkillRecovery == null || !Active ? 0 : Mathf.Clamp(Cfg.SkillRecovery.Value, 0, 200);
        internal static int CatchUp => Cfg.SkillCatchUp == null || !Active ? 0 : Mathf.Clamp(Cfg.SkillCatchUp.Value, 0, 200);

        private static bool IsWeapon(Skills.SkillType t)
        {
            for (int i = 0; i < Weapons.Length; i++)
            {
                if (Weapons[i] == t)
                    return true;
            }
            return false;
        }

        /// <summary>The record is per character and is read per gain, so a new local player clears it.</summary>
        private static void Sync(Player p)
        {
            if (p != _bestFor)
            {
                _bestFor = p;
                Best.Clear();
            }
        }

        private static int BestOf(Player p, Skills.SkillType t)
        {
            Sync(p);
            if (Best.TryGetValue((int)t, out int cached))
                return cached;
            int b = 0;
            // A missing or unreadable value counts as 0, so there is no recovery bonus until a
            // level has been recorded.
            if (p.m_customData != null && p.m_customData.TryGetValue(BestPrefix + ((int)t).ToString(), out string? s))
                int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
            Best[(int)t] = b;
            return b;
        }

        private static void Remember(Player p, Skills.SkillType t, int level)
        {
            // Without custom data nothing is recorded, not even in the cache.
            if (level <= BestOf(p, t) || p.m_customData == null)
                return;
            Best[(int)t] = level;
            // Written in the invariant culture to match the parse in BestOf.
            p.m_customData[BestPrefix + ((int)t).ToString()] = level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The percentage a gain of the local player is worth more: the recovery percentage while the skill is
        /// below its best level, or the catch-up percentage, when larger, for a weapon skill below the highest
        /// weapon skill.
        /// </summary>
        internal static int Bonus(Skills skills, Skills.SkillType t)
        {
            Player? p = Player.m_localPlayer;
            if (p == null || p.GetSkills() != skills)
                return 0;
            int r = Recovery;
            int c = CatchUp;
            if (r <= 0 && c <= 0)
                return 0;
            float level = SkillRules.RawLevel(skills, t);
            if (level < 0.0f)                                                // the skill is not in the instance
                return 0;
            int bonus = 0;
            // The whole best is compared with the fractional level. A best of 20 gives a bonus at
            // 19.9 but not at 20.0.
            if (r > 0 && BestOf(p, t) > level)
                bonus = r;
            // Catch-up replaces the recovery bonus only when larger; the two are never added.
            if (c > 0 && bonus < c && IsWeapon(t))
            {
                float high = 0.0f;
                for (int i = 0; i < Weapons.Length; i++)
                    high = Mathf.Max(high, SkillRules.RawLevel(skills, Weapons[i]));
                if (high > level)
                    bonus = c;
            }
            return bonus;
        }

        /// <summary>
        /// While recovery is on, records the whole level of a skill the local player just raised as its best
        /// when it is higher.
        /// </summary>
        internal static void Raised(Skills skills, Skills.SkillType t)
        {
            if (Recovery <= 0)
                return;
            Player? p = Player.m_localPlayer;
            if (p == null || p.GetSkills() != skills)
                return;
            float v = SkillRules.RawLevel(skills, t);
            // Only levels above 0 are recorded, floored. For example, 24.7 is recorded as 24.
            if (v > 0.0f)
                Remember(p, t, Mathf.FloorToInt(v));
        }

        /// <summary>
        /// While recovery is on, records the whole level of every skill of the local player before the death
        /// penalty lowers them.
        /// </summary>
        internal static void BeforeDeath(Skills skills)
        {
            if (Recovery <= 0)
                return;
            Player? p = Player.m_localPlayer;
            if (p == null || p.GetSkills() != skills)
                return;
            for (int i = 0; i < SkillRules.Types.Count; i++)
            {
                float v = SkillRules.RawLevel(skills, SkillRules.Types[i]);
                if (v > 0.0f)
                    Remember(p, SkillRules.Types[i], Mathf.FloorToInt(v));
            }
        }
    }
}
