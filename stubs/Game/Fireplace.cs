// Stand-in for the game's Fireplace: a fire or torch that burns fuel kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public float m_holdRepeatInterval = 0.2f;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;

    public ZNetView m_nview;
    public float m_lastUseTime;
    public double m_lastFuelTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    public void Update()
    {
        UpdateFireplace();
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public bool IsOn()
    {
        return !m_canTurnOff || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1);
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || (IsOn() && GetFuel() > 0f);
    }

    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        if (m_nview.IsOwner() && !m_infiniteFuel && IsOn() && m_lastFuelTime > 0.0)
        {
            SetFuel(GetFuel() - (float)(now - m_lastFuelTime) / m_secPerFuel);
        }
        m_lastFuelTime = now;
        bool burning = IsBurning();
        float fuel = GetFuel();
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_enabledObjectLow != null) m_enabledObjectLow.SetActive(burning && fuel < m_maxFuel * 0.25f);
        if (m_enabledObjectHigh != null) m_enabledObjectHigh.SetActive(burning && fuel >= m_maxFuel * 0.25f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        if (alt && m_canTurnOff)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        Inventory inventory = user.GetInventory();
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (!inventory.HaveItem(fuelName, true))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName);
            return false;
        }
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        inventory.RemoveItem(fuelName, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) SetFuel(GetFuel() + 1f);
    }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        if (m_nview.IsOwner()) SetFuel(GetFuel() + amount);
    }

    public void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        // Only the name here; the game's fire also shows its fuel level in the hover text.
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
