// Stand-in for the game's ShieldGenerator: burns fuel to keep a dome up that protects what is inside it.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public float m_defaultFuel;
    public float m_radius = 30f;
    public Switch m_addFuelSwitch;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuel;
        m_instances.Add(this);
    }

    public void Start()
    {
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;
    }

    public bool OnAddFuel(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1) return false;
        foreach (ItemDrop fuel in m_fuelItems)
        {
            string name = fuel.m_itemData.m_shared.m_name;
            if (item != null && item.m_shared.m_name != name) continue;
            if (user.GetInventory().CountItems(name) < 1) continue;
            user.GetInventory().RemoveItem(name, 1);
            RPC_AddFuel(0L);
            return true;
        }
        return false;
    }

    public void RPC_AddFuel(long sender)
    {
        RPC_SetFuel(sender, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    public void RPC_SetFuel(long sender, float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public bool IsEnabled()
    {
        return GetFuel() > 0f;
    }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator generator in m_instances)
        {
            if (generator.IsEnabled() && Vector3.Distance(generator.transform.position, point) < generator.m_radius) return true;
        }
        return false;
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        // This gives only the object's name; the game's ShieldGenerator builds its hover text from
        // its name and its fuel.
        return name;
    }

    // The hover text the game shows over the device.
    public string OnHoverAddFuel()
    {
        return name;
    }
}
