// Stand-in for the game's Beehive: makes honey over time in an allowed biome, kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public void Update()
    {
        UpdateBees();
    }

    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!CheckBiome() || !HaveFreeSpace()) return;
        ZDO zdo = m_nview.GetZDO();
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        // Counts only frame time while loaded and owned; the game's hive adds the world time
        // passed since its last stored update.
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + Time.deltaTime;
        if (product > m_secPerUnit)
        {
            product = 0f;
            zdo.Set(ZDOVars.s_level, Mathf.Min(GetHoneyLevel() + 1, m_maxHoney));
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public bool CheckBiome()
    {
        return (Heightmap.FindBiome(transform.position) & m_biome) != Heightmap.Biome.None;
    }

    public bool HaveFreeSpace()
    {
        // Free space here means room for more honey; in the game it means the hive is under its
        // maximum cover.
        return GetHoneyLevel() < m_maxHoney;
    }

    public int GetHoneyLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_honeyItem == null) return;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < level; i++) Instantiate(m_honeyItem.gameObject, at, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
