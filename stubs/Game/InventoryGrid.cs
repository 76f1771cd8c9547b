// Stand-in for the game's InventoryGrid: the on-screen grid of cells that shows one Inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Drops a dragged stack (or part of it) on a cell of this grid.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // A click on a cell of the shown inventory: the left button picks up or drops there, the right button uses.
    public void Update()
    {
        if (!InventoryGui.IsVisible() || m_inventory == null) return;
        bool left = ZInput.GetMouseButtonDown(0), right = ZInput.GetMouseButtonDown(1);
        if (!left && !right) return;
        Vector3 p = ZInput.pointerPosition;
        Vector3[] corners = new Vector3[4];
        foreach (InventoryElement element in m_elements)
        {
            ((RectTransform)element.transform).GetWorldCorners(corners);
            if (p.x < corners[0].x || p.x > corners[2].x || p.y < corners[0].y || p.y > corners[2].y) continue;
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            if (left) InventoryGui.instance.OnSelectedItem(this, item, element.m_pos);
            else InventoryGui.instance.OnRightClickItem(this, item, element.m_pos);
            return;
        }
    }

    /// <summary>Keeps one element per cell, row by row m_elementSpace apart, and marks the cells that hold an item and
    /// those whose item may not travel through a portal.</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth();
        int count = width * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, transform) : new GameObject("element");
            InventoryElement element = go.GetComponent<InventoryElement>();
            if (element == null) element = go.AddComponent<InventoryElement>();
            element.m_pos = new Vector2i(m_elements.Count % width, m_elements.Count / width);
            RectTransform rt = go.transform as RectTransform;
            if (rt != null) rt.anchoredPosition = new Vector2(element.m_pos.x * m_elementSpace, -element.m_pos.y * m_elementSpace);
            m_elements.Add(element);
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_used = item != null;
            if (element.m_noteleport != null) element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
        }
    }
}
