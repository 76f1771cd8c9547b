// Stand-in for the game's CookingStation: cooks items on slots (kept in its ZDO) over a fire or its own fuel.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 0.5f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_useFueldWhileEmpty;

    public ZNetView m_nview;
    public double m_lastUpdateTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    public void Update()
    {
        UpdateCooking();
    }

    public float GetDeltaTime()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        float dt = m_lastUpdateTime > 0.0 ? (float)(now - m_lastUpdateTime) : 0f;
        m_lastUpdateTime = now;
        return dt;
    }

    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = GetDeltaTime();
        bool lit = (!m_requireFire || IsFireLit()) && (!m_useFuel || GetFuel() > 0f);
        if (!lit) return;
        if (m_useFuel && (m_useFueldWhileEmpty || GetFreeSlot() < m_slots.Length - 1 || GetFreeSlot() < 0))
        {
            SetFuel(GetFuel() - dt / m_secPerFuel);
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (itemName == "" || status == Status.Burnt) continue;
            ItemConversion conversion = GetItemConversion(itemName);
            cookedTime += dt;
            if (conversion == null)
            {
                SetSlot(i, itemName, cookedTime, status);
                continue;
            }
            if (cookedTime > conversion.m_cookTime * 2f && m_canOvercookItems && m_overCookedItem != null)
            {
                SetSlot(i, m_overCookedItem.name, cookedTime, Status.Burnt);
            }
            else if (cookedTime > conversion.m_cookTime && status == Status.NotDone && itemName == conversion.m_from.name)
            {
                SetSlot(i, conversion.m_to.name, cookedTime, Status.Done);
            }
            else
            {
                SetSlot(i, itemName, cookedTime, status);
            }
        }
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.gameObject.name == itemName || conversion.m_to.gameObject.name == itemName) return conversion;
        }
        return null;
    }

    public bool IsFireLit()
    {
        // This stub scans every Fireplace within the radius plus one metre, while the game checks
        // its fire points for a burning effect area.
        foreach (Fireplace fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < m_fireCheckRadius + 1f) return true;
        }
        return false;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i, "") == "") return i;
        }
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (itemName != "" && status != Status.NotDone) return true;
        }
        return false;
    }

    public bool IsItemAllowed(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from.gameObject.name == itemName) return true;
        }
        return false;
    }

    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
            return true;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null) return OnUseItem(user, item);
        }
        return false;
    }

    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (!IsItemAllowed(name) || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && OnInteract(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return OnUseItem(user, item);
    }

    public string GetHoverText()
    {
        return HoverText();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuelName, true)) return false;
        user.GetInventory().RemoveItem(fuelName, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) SetFuel(GetFuel() + 1f);
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (itemName == "" || status == Status.NotDone) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (prefab != null) Instantiate(prefab, userPoint + Vector3.up, Quaternion.identity);
            SetSlot(i, "", 0f, Status.NotDone);
            return;
        }
    }

    // The hover text the game shows over the device.
    public string HoverText()
    {
        return m_name;
    }

    // The hover text the game shows over the device.
    public string OnHoverFuelSwitch()
    {
        return m_name;
    }
}
