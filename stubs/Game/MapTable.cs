// Stand-in for the game's MapTable (cartography table): shares and reads the explored map.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MapTable : MonoBehaviour
{
    public Switch m_readSwitch;
    public Switch m_writeSwitch;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_readSwitch != null) m_readSwitch.m_onUse = OnRead;
        if (m_writeSwitch != null) m_writeSwitch.m_onUse = OnWrite;
        if (m_readSwitch != null) m_readSwitch.m_onHover = () => "$piece_cartographytable_read";
        if (m_writeSwitch != null) m_writeSwitch.m_onHover = () => "$piece_cartographytable_write";
    }

    /// <summary>
    /// The table's data replaces the whole map here, saved pins included, where the game merges the
    /// shared exploration into the player's own map.
    /// </summary>
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        byte[] data = m_nview.GetZDO().GetByteArray("data", null);
        if (data != null) Minimap.instance.SetMapData(data);
        user.Message(MessageHud.MessageType.Center, "$piece_mapsaved");
        return true;
    }

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        m_nview.GetZDO().Set("data", Minimap.instance.GetMapData());
        return true;
    }
}
