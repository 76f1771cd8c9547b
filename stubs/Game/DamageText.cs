// Stand-in for the game's DamageText: the floating damage and status texts, recorded as they are shown.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public string m_text = "";
        public TextType m_type;
        public float m_timer;
    }

    public static DamageText instance;

    public float m_maxTextDistance = 30f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        AddInworldText(type, pos, 0f, text, player);
    }

    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        // Texts are only recorded here and never drawn, while the game shows each one as floating
        // text in the world.
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_text = text, m_type = type });
    }

    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += dt;
            if (m_worldTexts[i].m_timer > 1.5f) m_worldTexts.RemoveAt(i);
        }
    }
}
