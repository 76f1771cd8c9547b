// Stand-in for the game's SE_Stats: a status effect that changes regeneration, resistances and skills.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This stub only holds the values and nothing in it reads them; the game's SE_Stats applies them
/// in its update and modifier methods.
/// </summary>
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public Skills.SkillType m_skillLevel;
    public Skills.SkillType m_skillLevel2;
    // Read and written by name by the plug-in's item editor.
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_damageModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_runStaminaUseModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_swimSpeedModifier;
    public float m_staggerModifier;
    public float m_timedBlockBonus;
    public float m_skillLevelModifier;
    public float m_skillLevelModifier2;
    public float m_raiseSkillModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}
