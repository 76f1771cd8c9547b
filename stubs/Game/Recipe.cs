// Stand-in for the game's Recipe: what an item costs to craft and where it is crafted.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality)
    {
        if (m_craftingStation != null) return m_craftingStation;
        return quality > 1 ? m_repairStation : null;
    }

    // Each quality level above the first asks one station level more.
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + (quality - 1);
    }
}
