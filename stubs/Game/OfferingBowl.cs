// Stand-in for the game's OfferingBowl: the altar that takes an offering and summons a boss.
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    // An offering of the boss item (enough of it) is taken and the boss appears beside the altar.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || m_bossPrefab == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        Inventory inventory = user.GetInventory();
        if (inventory.CountItems(item.m_shared.m_name) < m_bossItems) return false;
        inventory.RemoveItem(item.m_shared.m_name, m_bossItems);
        Object.Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, Quaternion.identity);
        return true;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
