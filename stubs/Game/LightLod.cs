// Stand-in for the game's LightLod: turns a light off beyond its light distance.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public static HashSet<LightLod> m_lights = new HashSet<LightLod>();

    public float m_lightDistance = 40f;
    public float m_shadowDistance = 20f;
    public Light m_light;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        m_lights.Add(this);
    }

    public void OnDestroy()
    {
        m_lights.Remove(this);
    }

    public void UpdateLoD(Vector3 cameraPos)
    {
        if (m_light != null) m_light.enabled = Vector3.Distance(cameraPos, transform.position) < m_lightDistance;
    }
}
