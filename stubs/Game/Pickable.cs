// Stand-in for the game's Pickable: a resource that can be picked by hand (berries, stones, crops) and grows back.
using System;
using UnityEngine;

/// <summary>
/// Interact calls RPC_Pick directly, which spawns m_amount plus bonus copies of the item prefab
/// stacked upward and, when a respawn time is set, saves a "picked" flag and the pick time in the
/// ZDO; otherwise the object is destroyed. Update clears the flag once that many minutes have
/// passed.
/// </summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;
    public long m_pickedTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
    }

    // Grows back once its respawn time has passed since it was picked.
    public void Update()
    {
        if (!GetPicked() || m_respawnTimeMinutes <= 0f || ZNet.instance == null) return;
        if (TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - m_pickedTime).TotalMinutes >= m_respawnTimeMinutes) SetPicked(false);
    }

    public string GetHoverText()
    {
        return GetPicked() ? "" : GetHoverName();
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        RPC_Pick(0L, 0);
        return true;
    }

    public bool CanBePicked()
    {
        return m_nview != null && m_nview.IsValid() && !GetPicked();
    }

    public bool GetPicked()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked");
    }

    // Drops the items and marks the pickable picked until it grows back; one that never grows back is removed.
    public void RPC_Pick(long sender, int bonus)
    {
        if (GetPicked() || m_itemPrefab == null) return;
        for (int i = 0; i < m_amount + bonus; i++)
        {
            UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * (0.5f + i * 0.2f), Quaternion.identity);
        }
        if (m_respawnTimeMinutes > 0f) SetPicked(true);
        else m_nview.Destroy();
    }

    public void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("picked", picked);
        if (picked && ZNet.instance != null)
        {
            m_pickedTime = ZNet.instance.GetTime().Ticks;
            zdo.Set(ZDOVars.s_pickedTime, m_pickedTime);
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
