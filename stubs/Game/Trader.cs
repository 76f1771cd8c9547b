// Stand-in for the game's Trader: a merchant with a list of items for sale, some only once a world key is set.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                available.Add(item);
            }
        }
        return available;
    }
}
