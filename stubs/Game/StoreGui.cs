// Stand-in for the game's StoreGui: the trader's store window.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;
    // The coins the store pays and asks for (set on the window's prefab), and the row the user picked.
    public ItemDrop m_coinPrefab;
    public Trader.TradeItem m_selectedItem;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_trader != null;
    }

    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || player == null || GetPlayerCoins() < m_selectedItem.m_price) return;
        ItemDrop.ItemData item = m_selectedItem.m_prefab.m_itemData;
        int stack = Mathf.Min(m_selectedItem.m_stack, item.m_shared.m_maxStackSize);
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.name, stack, item.m_quality, item.m_variant, 0L, "", false, false) == null) return;
        player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
    }

    // Sells the first valuable item the player carries for its value in coins.
    public void SellItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_value <= 0 || item.m_shared.m_name == m_coinPrefab.m_itemData.m_shared.m_name) continue;
            int price = item.m_shared.m_value * item.m_stack;
            player.GetInventory().RemoveItem(item);
            player.GetInventory().AddItem(m_coinPrefab.gameObject.name, price, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "", false, false);
            return;
        }
    }

    public int GetPlayerCoins()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems("$item_coins") : 0;
    }
}
