// Stand-in for the game's HotkeyBar: the row of the first eight inventory slots on the HUD.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public TMP_Text m_amount;
    }

    public GameObject m_elementPrefab;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    /// <summary>
    /// Sets only the stack count text here; the game's bar also shows each item's icon.
    /// </summary>
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        player.GetInventory().GetBoundItems(m_items);
        while (m_elements.Count < 8)
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, transform) : new GameObject("slot");
            Transform amount = go.transform.Find("amount");
            m_elements.Add(new ElementData { m_go = go, m_amount = amount != null ? amount.GetComponent<TMP_Text>() : null });
        }
        foreach (ElementData element in m_elements) element.m_used = false;
        foreach (ItemDrop.ItemData item in m_items)
        {
            int x = item.m_gridPos.x;
            if (x < 0 || x >= m_elements.Count) continue;
            ElementData element = m_elements[x];
            element.m_used = true;
            if (element.m_amount != null) element.m_amount.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
        }
    }
}
