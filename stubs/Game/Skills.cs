// Stand-in for the game's Skills: a player's skill levels, raised by use and lowered on death.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Dodge,
        Sneak,
        Run,
        Swim,
        Fishing,
        Cooking,
        Farming,
        Crafting,
        Ride,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        // True when the skill went up a level.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        }

        public float GetLevelPercentage()
        {
            return m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    public float m_DeathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill;
        return m_skillData.TryGetValue(skillType, out skill) ? skill.m_level : 0f;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType + " " + (int)skill.m_level);
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }

    // Every skill loses its share of its level.
    public void OnDeath()
    {
        // No message is shown here, unlike the game, which tells the player that their skills were
        // lowered.
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    // Each skill's type, level and progress towards the next level.
    public void Save(ZPackage pkg)
    {
        // No version number is written ahead of the count in this stub, while the game's save
        // starts with one and its Load reads it back.
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }
}
