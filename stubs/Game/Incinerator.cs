// Stand-in for the game's Incinerator (obliterator): burns what its container holds.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Incinerator : MonoBehaviour
{
    public Container m_container;
    public Switch m_incinerateSwitch;
    public float m_effectDelayMin = 1f;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_container == null) m_container = GetComponentInChildren<Container>();
        // Pulling the lever burns the contents.
        if (m_incinerateSwitch == null) m_incinerateSwitch = GetComponentInChildren<Switch>();
        if (m_incinerateSwitch != null) m_incinerateSwitch.m_onUse = OnIncinerate;
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long>("RPC_RequestIncinerate", RPC_RequestIncinerate);
    }

    public bool OnIncinerate(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        long uid = user is Player ? ((Player)user).GetPlayerID() : 0L;
        m_nview.InvokeRPC("RPC_RequestIncinerate", uid);
        return true;
    }

    public void RPC_RequestIncinerate(long sender, long uid)
    {
        if (!m_nview.IsOwner() || m_container == null || m_container.IsInUse()) return;
        StartCoroutine(Incinerate(uid));
    }

    /// <summary>
    /// Here every item is simply removed; the game's obliterator turns some items into others, such
    /// as coal.
    /// </summary>
    public IEnumerator Incinerate(long uid)
    {
        yield return new WaitForSeconds(m_effectDelayMin);
        // The step after the delay burns everything the container holds.
        Inventory inventory = m_container.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            inventory.RemoveItem(item);
        }
    }
}
