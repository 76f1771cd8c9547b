using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Per-skill gain rate and per-skill death loss. A loss setting of 100 means the skill uses
    /// the shared SkillDeathLoss fraction; a level floor still applies on top.
    ///
    /// Gain multiplies the factor handed to Skills.RaiseSkill before it runs, so every caller is
    /// covered by one patch.
    /// </summary>
    internal static class SkillRules
    {
        // Null when the field cannot be bound, which leaves death loss to the game.
        private static AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SafeRef()
        { try { return AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData"); } catch { return null; } }
        /// <summary>
        /// Bound once at type load; if the field is missing every LowerOnDeath returns false.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> DataRef = SafeRef();

        /// <summary>
        /// Only active when enabled and this instance is the config authority or the server runs
        /// the mod, so a plain server's rules are left alone.
        /// </summary>
        internal static bool On { get { return Cfg.SkillsCustom != null && Cfg.SkillsCustom.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); } }

        internal static readonly List<Skills.SkillType> Types = new List<Skills.SkillType>();
        internal static readonly Dictionary<Skills.SkillType, IntSetting> Gain = new Dictionary<Skills.SkillType, IntSetting>();
        internal static readonly Dictionary<Skills.SkillType, IntSetting> Loss = new Dictionary<Skills.SkillType, IntSetting>();

        /// <summary>Walks every enum value rather than a hardcoded list, so a skill added by
        /// another mod gets a row too. None and the 999 value are skipped.</summary>
        internal static void CollectTypes()
        {
            Types.Clear();
            foreach (var v in (Skills.SkillType[])Enum.GetValues(typeof(Skills.SkillType)))
            {
                // Types.Contains guards against enum aliases, where two names share one value and
                // GetValues returns it twice.
                if (v == Skills.SkillType.None || (int)v == 999) continue;
                if (Types.Contains(v)) continue;
                Types.Add(v);
            }
        }

        internal static string Name(Skills.SkillType t)
        {
            string key = "$skill_" + t.ToString().ToLowerInvariant();
            string loc = GameAccess.Localize(key);
            // An empty result or one still holding '$' means no translation was found, so the enum
            // name is shown.
            return string.IsNullOrEmpty(loc) || loc.IndexOf('$') >= 0 ? t.ToString() : loc;
        }

        /// <summary>The multiplier applied to a RaiseSkill factor; 1 when the skill has no
        /// setting.</summary>
        internal static float GainFactor(Skills.SkillType t)
        {
            IntSetting s;
            if (!Gain.TryGetValue(t, out s) || s == null) return 1f;
            // Negative settings count as 0; for example 150 gives 1.5 and 0 gives 0, which turns
            // gain off.
            return Mathf.Max(0, s.Value) / 100f;
        }

        /// <summary>Fraction of this skill lost on a death, 0 keeps everything and 1 loses it
        /// fully. SkillDeathLoss is scaled by the per-skill percentage.</summary>
        internal static float LossFraction(Skills.SkillType t)
        {
            float shared = Cfg.SkillDeathLoss != null ? Mathf.Clamp(Cfg.SkillDeathLoss.Value, 0, 100) / 100f : 0.05f;
            IntSetting s;
            float mult = Loss.TryGetValue(t, out s) && s != null ? Mathf.Max(0, s.Value) / 100f : 1f;
            // With SkillDeathLoss 5 and a per-skill 200, 0.05 × 2 = 0.1 of the level is lost; the
            // result is clamped to at most 1.
            return Mathf.Clamp01(shared * mult);
        }

        /// <summary>Lowers each skill and returns true when game handling should be skipped.</summary>
        internal static bool LowerOnDeath(Skills skills)
        {
            if (DataRef == null || skills == null) return false;
            Dictionary<Skills.SkillType, Skills.Skill> data = DataRef(skills);
            if (data == null) return false;

            // A level floor, clamped to 0..100. Example: level 30, loss 0.5, floor 20 gives 20,
            // not 15; level 10 with floor 20 stays 10.
            float floor = Cfg.SkillLossFloor != null ? Mathf.Clamp(Cfg.SkillLossFloor.Value, 0, 100) : 0f;
            bool anyLowered = false;
            foreach (var kv in data)
            {
                Skills.Skill s = kv.Value;
                if (s == null) continue;
                float before = s.m_level;
                float after = before - before * LossFraction(kv.Key);
                // Never below the floor, but the floor never raises a skill that sat beneath it.
                if (before > floor) after = Mathf.Max(after, floor); else after = before;
                if (after < before - 0.0001f) anyLowered = true;
                s.m_level = Mathf.Max(0f, after);
                // The progress toward the next level is reset for every skill, even one the floor
                // left unchanged.
                s.m_accumulator = 0f;
            }

            Player player = skills.GetComponent<Player>();
            if (anyLowered && player != null)
                player.Message(MessageHud.MessageType.Center, "$msg_skills_lowered", 0, null, false);
            // Returns true even when nothing was lowered, so the game's own death loss never runs
            // on top.
            return true;
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class SkillGainPatch
    {
        static bool Prefix(Skills.SkillType skillType, ref float factor)
        {
            if (!SkillRules.On) return true;
            float mult = SkillRules.GainFactor(skillType);
            // Returning false skips RaiseSkill completely for that call.
            if (mult <= 0f) return false; // gain off entirely
            factor = factor * mult;
            return true;
        }
    }

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class SkillDeathPatch
    {
        static bool Prefix(Skills __instance)
        {
            if (!SkillRules.On) return true;
            // A throw returns false, so the game's own loss is also skipped and that death loses
            // no skills.
            try { return !SkillRules.LowerOnDeath(__instance); }
            catch (Exception e) { Plugin.Warn("Skill loss on death: " + e.Message); return false; }
        }
    }
}
