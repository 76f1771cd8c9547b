// Stand-in for the game's EnvSetup: one weather environment.
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
    public float m_snowBuildup;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityNight = 0.01f;
    public GameObject[] m_psystems = new GameObject[0];
    public GameObject m_envObject;
}
