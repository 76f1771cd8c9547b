// Stand-in for the game's SEMan: the status effects a character has.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                effect.Stop();
                m_statusEffects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The itemLevel, skillLevel and variant arguments are not used here; the game's SEMan passes
    /// the levels on to the new effect.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab != null ? AddStatusEffect(prefab, resetTime, itemLevel, skillLevel) : null;
    }

    // A running effect of that name is reset instead of added twice.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect effect = statusEffect.Clone();
        effect.m_nameHash = statusEffect.NameHash();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash) return effect;
        }
        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    // The stand-in's effects change no costs: each modifier passes the value through.
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public void ModifyFallDamage(float baseDamage, ref float damage) { }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }
}
