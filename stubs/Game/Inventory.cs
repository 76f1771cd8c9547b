// Stand-in for the game's Inventory: a grid of item stacks (chest, player bag, grave).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public void SetHeight(int height) { m_height = height; Changed(false, false); }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Tools and weapons go to the top row first, everything else fills from the bottom.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        return item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
    }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) return true;
        }
        return false;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) return true;
        }
        return false;
    }

    /// <summary>The items of the top row, the ones the hotkeys use.</summary>
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.y == 0) bound.Add(item);
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped) list.Add(item);
        }
        return list;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
        }
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool ammo = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (ammo && item.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
            {
                return item;
            }
        }
        return null;
    }

    public bool AnyCheatedItem()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_cheated) return true;
        }
        return false;
    }

    /// <summary>True when any item this set of requirements would take is a cheated one.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel, bool matchWorldLevel)
    {
        if (resources == null) return false;
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem == null) continue;
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                if (item.m_cheated && item.m_shared.m_name == req.m_resItem.m_itemData.m_shared.m_name) return true;
            }
        }
        return false;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (!item.m_shared.m_teleportable) return false;
        }
        return true;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int space = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
            {
                space += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            }
        }
        return space;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        // Top up stacks of the same item first; what is left goes into empty cells, the item
        // itself taking the last part.
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int move = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            item.m_stack -= move;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = item.m_shared.m_maxStackSize;
            part.m_gridPos = FindEmptySlot(TopFirst(item));
            item.m_stack -= part.m_stack;
            m_inventory.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot(TopFirst(item));
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData placed = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality
            && there.m_stack + amount <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed(false, false);
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp, bool isCheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = isCheated;
        return AddItem(item) ? item : null;
    }

    /// <summary>Puts one saved stack back into its cell, the stack cut to the item's stack size.</summary>
    public ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality,
        int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel,
        bool pickedUp, bool isCheated, bool keepPosition)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>();
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = isCheated;
        item.m_gridPos = keepPosition ? pos : FindEmptySlot(TopFirst(item));
        m_inventory.Add(item);
        Changed(false, false);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed(false, false);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed(false, false);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && fromInventory != this)
        {
            fromInventory.m_inventory.Remove(item);
            if (!AddItem(item, amount, x, y, false))
            {
                fromInventory.m_inventory.Add(item);
                return false;
            }
            fromInventory.Changed(false, false);
            return true;
        }
        if (!AddItem(item.Clone(), amount, x, y, false)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void Changed(bool save, bool notify)
    {
        if (m_onChanged != null) m_onChanged();
    }

    /// <summary>
    /// No version number leads the data here, unlike the game's format, so data saved by the game
    /// does not read back.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            AddItem(name.GetStableHashCode(), stack, durability, pos, equipped, quality, variant, crafterID, crafterName,
                customData, worldLevel, pickedUp, false, true);
        }
        Changed(false, false);
    }
}
