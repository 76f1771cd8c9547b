// Stand-in for the game's EnvMan: day/night time, the current biome and weather environment, and wind.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public Light m_dirLight;
    public float m_sunHorizonTransitionH = 0.08f;
    public float m_sunHorizonTransitionL = 0.02f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeSector> m_biomes = new List<BiomeSector>();

    public bool m_skipTime;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public EnvSetup m_currentEnv;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    public bool m_interiorBuildingOverride;
    public float m_smoothDayFraction;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        if (m_skipTime && ZNet.instance != null)
        {
            double now = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
            if (now >= m_skipToTime)
            {
                now = m_skipToTime;
                m_skipTime = false;
            }
            ZNet.instance.m_netTime = now;
        }
        m_smoothDayFraction = GetDayFraction();
        UpdateEnvironment(dt);
    }

    private void UpdateEnvironment(float dt)
    {
        if (Player.m_localPlayer != null)
        {
            m_currentBiome = Heightmap.FindBiome(Player.m_localPlayer.transform.position);
        }
        BiomeSector sector = m_biomes.Find(b => b.Biome == m_currentBiome);
        List<EnvEntry> available = sector != null ? GetAvailableEnvironments(sector) : new List<EnvEntry>();
        // This keeps the current environment while the biome lists it, and otherwise takes the
        // first entry, ignoring m_weight, unlike the game, which picks environments by weight.
        if (available.Count > 0 && (m_currentEnv == null || !available.Exists(e => e.m_env == m_currentEnv)))
        {
            m_currentEnv = available[0].m_env;
        }
        float day = GetDayFraction();
        float night = IsNight() ? 1f : 0f;
        SetEnv(m_currentEnv, 1f - night, night, day < 0.5f ? 1f - night : 0f, day >= 0.5f ? 1f - night : 0f, dt);
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        return new List<EnvEntry>(biome.m_environments);
    }

    /// <summary>
    /// Only the fog density follows the environment here, and the morning, evening and dt arguments
    /// go unused, while the game also blends light, fog colour and wind from the environment.
    /// </summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        // The fog is the environment's own, set afresh each update.
        if (env != null) RenderSettings.fogDensity = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt;
        SetTargetWind(m_windDir, m_windIntensity);
    }

    public void SetTargetWind(Vector3 dir, float intensity)
    {
        m_windDir = dir.normalized;
        m_windIntensity = intensity;
    }

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }

    public bool CheckInteriorBuildingOverride() { return m_interiorBuildingOverride; }

    public float GetDayFraction()
    {
        if (ZNet.instance == null) return 0.5f;
        double time = ZNet.instance.GetTimeSeconds();
        return RescaleDayFraction((float)(time % m_dayLengthSec / m_dayLengthSec));
    }

    /// <summary>Stretches the day part of the cycle: 0.15..0.85 of the raw cycle becomes 0.25..0.75.</summary>
    public float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f)
        {
            return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        }
        return fraction < 0.5f ? fraction / 0.15f * 0.25f : 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }

    public int GetDay() { return GetCurrentDay(); }

    public int GetCurrentDay() { return GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0); }

    public double GetMorningStartSec(int day) { return day * m_dayLengthSec + m_dayLengthSec * 0.15; }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() { return !IsNight(); }

    public static bool IsFreezing()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return env != null && (env.m_isFreezing || (env.m_isFreezingAtNight && IsNight()));
    }

    public static bool IsCold()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return env != null && env.m_isColdAtNight && IsNight();
    }

    public static bool CanSleep()
    {
        return IsNight() || (instance != null && instance.GetDayFraction() > 0.7f);
    }

    public void SkipToMorning()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        int day = GetDay(now);
        double morning = GetMorningStartSec(day + 1);
        m_skipTime = true;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
    }
}
