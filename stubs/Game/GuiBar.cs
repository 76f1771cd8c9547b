// Stand-in for the game's GuiBar: a filled bar (health, stamina...) on the HUD.
using System;
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public float m_maxValue = 1f;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp(value, 0f, m_maxValue);
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
    }
}
