// Stand-in for the game's StatusEffect: a timed effect on a character (rested, wet, cold, ...).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    public float m_ttl;
    public bool m_hidden;
    public Character m_character;
    public float m_time;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    /// <summary>
    /// This does nothing in this stub, while the game's Stop removes the effect's start effects and
    /// plays its stop effects.
    /// </summary>
    public virtual void Stop()
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    }

    public StatusEffect Clone()
    {
        return Object.Instantiate(this);
    }
}
