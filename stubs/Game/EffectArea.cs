// Stand-in for the game's EffectArea: an area (fire heat, player base, ...) and the characters inside it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    public static List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public string m_statusEffect = "";

    public Collider m_collider;
    public List<Character> m_collidedWithCharacter = new List<Character>();
    public bool m_isHeatType;
    public int m_statusEffectHash;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        m_isHeatType = (m_type & Type.Heat) != 0;
        m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        s_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // The first active area of that type whose collider holds the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area.isActiveAndEnabled && (area.m_type & type) != 0 && area.m_collider != null && area.m_collider.bounds.Contains(point)) return area;
        }
        return null;
    }
}
