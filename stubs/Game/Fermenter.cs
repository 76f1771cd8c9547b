// Stand-in for the game's Fermenter: turns one item into a batch of another over time, kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    public ZNetView m_nview;
    public bool m_exposed;
    public bool m_hasRoof = true;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    public ItemConversion GetConversion(int hash)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.gameObject.name.GetStableHashCode() == hash) return conversion;
        }
        return null;
    }

    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        if (start == 0L) return -1.0;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return now - start;
    }

    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) == 0) return Status.Empty;
        // Exposure here comes only from these two fields; the game's fermenter works out roof
        // cover on its own.
        if (m_exposed || !m_hasRoof) return Status.Exposed;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() != Status.Ready) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty) return false;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (GetConversion(name.GetStableHashCode()) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty) return;
        int hash = name.GetStableHashCode();
        if (GetConversion(hash) == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, hash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, (long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0));
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion conversion = GetConversion(m_nview.GetZDO().GetInt(ZDOVars.s_content, 0));
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        if (conversion == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++) Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        // Only the name here; the game's fermenter also shows its state and contents in the hover
        // text.
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return AddItem(user, item);
    }
}
