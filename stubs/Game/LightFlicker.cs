// Stand-in for the game's LightFlicker: makes a light's intensity flicker and fade out at the end of its life.
using System;
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_ttl;
    public Light m_light;
    public float m_baseIntensity = 1f;
    public float m_time;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }

    public void Update()
    {
        CustomUpdate(Time.deltaTime, Time.time);
    }

    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_light == null) return;
        m_time += deltaTime;
        float fade = m_ttl > 0f ? Mathf.Clamp01(1f - m_time / m_ttl) : 1f;
        m_light.intensity = m_baseIntensity * fade * (1f + Mathf.Sin(time * 10f) * m_flickerIntensity);
    }
}
