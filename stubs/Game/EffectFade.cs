// Stand-in for the game's EffectFade: fades an effect's sound out before it is removed.
using System;
using UnityEngine;

public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;

    public AudioSource m_audioSource;
    public float m_baseVolume = 1f;
    public float m_time;

    public void Awake()
    {
        m_audioSource = GetComponentInChildren<AudioSource>();
        if (m_audioSource != null) m_baseVolume = m_audioSource.volume;
    }

    public void Update()
    {
        m_time += Time.deltaTime;
        if (m_audioSource != null) m_audioSource.volume = m_baseVolume * Mathf.Clamp01(1f - m_time / m_fadeDuration);
    }
}
