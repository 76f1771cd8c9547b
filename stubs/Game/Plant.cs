// Stand-in for the game's Plant: a sapling or crop that grows into its grown prefab after its grow time.
using System;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotCultivated,
        WrongBiome,
        NoSpace,
        TooHot,
        TooCold
    }

    public string m_name = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public float m_attachDistance;
    public ZNetView m_nview;
    public float m_updateTime;
    public Status m_status;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("plantTime") == 0L && ZNet.instance != null)
        {
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
    }

    public void Update()
    {
        SUpdate(Time.time);
    }

    // The name and the growth status, as "( $piece_plant_healthy )" (the status's tokens are its names in lower case).
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public Status GetStatus()
    {
        return m_status;
    }

    /// <summary>
    /// This stub gives a fixed grow time. The game picks each plant's time between m_growTime and
    /// m_growTimeMax, seeded from its ZDO so the time stays the same for that plant.
    /// </summary>
    public float GetGrowTime()
    {
        return m_growTime;
    }

    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0.0;
        return (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("plantTime"))).TotalSeconds;
    }

    // The plant is healthy when its biome allows it.
    public void UpdateHealth(double timeSincePlanted)
    {
        // This stub checks only the biome. The game also checks for sun, cultivated ground, free
        // space, and heat or cold against the tolerate flags.
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        m_status = (m_biome & biome) != 0 ? Status.Healthy : Status.WrongBiome;
    }

    public void SUpdate(float time)
    {
        if (time < m_updateTime) return;
        m_updateTime = time + 10f;
        double planted = TimeSincePlanted();
        UpdateHealth(planted);
        if (m_status == Status.Healthy && planted > GetGrowTime()) Grow();
    }

    public void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        UnityEngine.Object.Instantiate(grown, transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }

    public bool GetClosestAttachPosRot(Vector3 pos, out Vector3 attachPos, out Quaternion attachRot, out Vector3 attachNormal)
    {
        attachPos = pos;
        attachRot = Quaternion.identity;
        attachNormal = Vector3.up;
        return false;
    }
}
