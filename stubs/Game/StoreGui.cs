// Stand-in for the game's StoreGui: the trader's store window.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;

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
    }

    public void SellItem()
    {
    }

    public int GetPlayerCoins()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems("$item_coins") : 0;
    }
}
