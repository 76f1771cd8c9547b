// Stand-in for the game's ArmorStand: a stand with equipment slots, each with its own switch; items kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public Transform m_dropSpawnPoint;

    public ZNetView m_nview;
    public ItemDrop.ItemData m_queuedItem;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int>("RPC_DropItem", RPC_DropItem);
        // Each slot's switch hands what is used on it to the stand.
        foreach (ArmorStandSlot slot in m_slots)
        {
            if (slot.m_switch != null) slot.m_switch.m_onUse = UseItem;
        }
    }

    // Drops what hangs on one slot at the drop point and empties the slot.
    public void RPC_DropItem(long sender, int index)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem(index)) : null;
        if (prefab == null) return;
        Transform at = m_dropSpawnPoint != null ? m_dropSpawnPoint : transform;
        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, at.position, at.rotation);
        m_nview.GetZDO().Set(index + "_item", "");
    }

    public bool HaveAttachment(int index)
    {
        return GetAttachedItem(index) != "";
    }

    public string GetAttachedItem(int index)
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(index + "_item", "") : "";
    }

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        return slot.m_supportedTypes.Count == 0 || slot.m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int index = m_slots.FindIndex(s => s.m_switch == caller);
        if (index < 0 || item == null || HaveAttachment(index) || !CanAttach(m_slots[index], item)) return false;
        m_queuedItem = item;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        // A worn item leaves the hand as it goes onto the stand.
        user.UnequipItem(item);
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(index + "_item", name);
        m_queuedItem = null;
        return true;
    }
}
