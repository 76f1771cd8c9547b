/*
 * Applies per-skill percentages to skill gain and to the loss taken on death. One patch scales
 * each RaiseSkill call or cancels it, and the other replaces OnDeath with LowerOnDeath, which cuts
 * each level by a fraction but keeps it at or above a floor. The skill table is reached through a
 * reflected field reference that is null if m_skillData cannot be found.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class SkillRules
{
    internal static readonly List<Skills.SkillType> Types = new();
    internal static readonly Dictionary<Skills.SkillType, IntSetting> Gain = new();
    internal static readonly Dictionary<Skills.SkillType, IntSetting> Loss = new();

    /// <summary>
    /// Active only when enabled in config and this side is the authority or the server has the mod.
    /// </summary>
    internal static bool On => Cfg.SkillsCustom != null && Cfg.SkillsCustom.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);

    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> DataRef = SafeRef();

    private static AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SafeRef()
    {
        try { return AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData"); }
        catch { return null; }
    }

    internal static void CollectTypes()
    {
        Types.Clear();
        foreach (Skills.SkillType t in System.Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (t == Skills.SkillType.None || t == Skills.SkillType.All) continue;
            // The Contains check keeps enum members that share a value from being listed twice.
            if (!Types.Contains(t)) Types.Add(t);
        }
    }

    internal static float RawLevel(Skills skills, Skills.SkillType t)
    {
        // Returns -1 when the skill table cannot be read, and 0 for a skill not yet in it.
        if (DataRef == null || skills == null) return -1f;
        Dictionary<Skills.SkillType, Skills.Skill> data = DataRef(skills);
        if (data == null) return -1f;
        if (!data.TryGetValue(t, out Skills.Skill s) || s == null) return 0f;
        return s.m_level;
    }

    internal static string Name(Skills.SkillType t)
    {
        string key = "$skill_" + t.ToString().ToLowerInvariant();
        string loc = GameAccess.Localize(key);
        // Falls back to the enum name when localization gives nothing or leaves a $ token
        // unresolved.
        return !string.IsNullOrEmpty(loc) && loc.IndexOf('$') < 0 ? loc : t.ToString();
    }

    internal static float GainFactor(Skills.SkillType t)
    {
        // Turns a percent setting into a factor: 150 gives 1.5, negatives count as 0, and a skill
        // with no setting keeps 1.
        return Gain.TryGetValue(t, out IntSetting s) && s != null ? Mathf.Max(0, s.Value) / 100f : 1f;
    }

    internal static float LossFraction(Skills.SkillType t)
    {
        float baseLoss = Cfg.SkillDeathLoss != null ? Mathf.Clamp(Cfg.SkillDeathLoss.Value, 0, 100) / 100f : 0.05f;
        float mul = Loss.TryGetValue(t, out IntSetting s) && s != null ? Mathf.Max(0, s.Value) / 100f : 1f;
        // Example: a base of 10 percent and a skill loss of 150 gives 0.15, held within 0..1.
        return Mathf.Clamp01(baseLoss * mul);
    }

    internal static bool LowerOnDeath(Skills skills)
    {
        if (DataRef == null || skills == null) return false;
        Dictionary<Skills.SkillType, Skills.Skill> data = DataRef(skills);
        if (data == null) return false;
        bool lowered = false;
        float floor = Cfg.SkillLossFloor != null ? Mathf.Clamp(Cfg.SkillLossFloor.Value, 0, 100) : 0f;
        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> kv in data)
        {
            Skills.Skill sk = kv.Value;
            if (sk == null) continue;
            float lvl = sk.m_level;
            // Example with fraction 0.15 and floor 35: level 40 is cut to 34 and then raised to
            // 35, while level 30 is at or below the floor and stays 30.
            float cut = lvl - lvl * LossFraction(kv.Key);
            // A level above the floor is never cut below it; one at or below it is left alone.
            if (lvl > floor) cut = Mathf.Max(cut, floor);
            else cut = lvl;
            if (cut < lvl - 0.0001f) lowered = true;
            sk.m_level = Mathf.Max(0f, cut);
            // Progress toward the next level is cleared for every skill, even one whose level did
            // not change.
            sk.m_accumulator = 0f;
        }

        Player p = skills.GetComponent<Player>();
        if (lowered && p != null)
        {
            p.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
        }
        // Returns true whenever the table was read, so the game's own death loss is skipped; the
        // message appears only if some level actually dropped.
        return true;
    }
}

[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class SkillGainPatch
{
    private static bool Prefix(Skills.SkillType skillType, ref float factor)
    {
        if (!SkillRules.On) return true;
        float f = SkillRules.GainFactor(skillType);
        // A factor of zero or less skips RaiseSkill entirely, so the skill gains nothing.
        if (f <= 0f) return false;
        factor *= f;
        return true;
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
internal static class SkillDeathPatch
{
    private static bool Prefix(Skills __instance)
    {
        if (PlayerRules.SkipSkillLoss()) return false;
        if (!SkillRules.On) return true;
        // The original runs only when LowerOnDeath could not read the table; after an exception it
        // is skipped too, so no loss is applied.
        try { return !SkillRules.LowerOnDeath(__instance); }
        catch (System.Exception ex) { Plugin.Warn("Skill loss on death: " + ex.Message); return false; }
    }
}
