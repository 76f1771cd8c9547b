// Stand-in for the game's ItemStand: a stand that holds one item (a trophy, or a boss stone's power item).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetAttachedItem()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_guardianPower != null && user is Player)
        {
            ((Player)user).m_guardianSE = m_guardianPower;
            user.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate");
            return true;
        }
        string attached = GetAttachedItem();
        if (attached == "") return false;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(attached) : null;
        if (prefab != null) user.GetInventory().AddItem(prefab, 1);
        m_nview.GetZDO().Set("item", "");
        return true;
    }

    public string GetHoverText()
    {
        return GetAttachedItem();
    }

    public string GetHoverName()
    {
        return name;
    }

    /// <summary>
    /// UseItem always refuses here, so nothing is ever placed on the stand, unlike the game, where
    /// a supported item is attached.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
