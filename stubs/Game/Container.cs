// Stand-in for the game's Container: a chest (or cart/ship hold) that owns an Inventory kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_open;
    public GameObject m_closed;
    public bool m_autoDestroyEmpty;
    public Action m_onTakeAllSuccess;

    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null)
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        }
        Load();
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public:
            case PrivacySetting.Group:
                return true;
            case PrivacySetting.Private:
                return m_piece == null || m_piece.GetCreator() == playerID;
            default:
                return false;
        }
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory.NrOfItems() == 0) text += " ( $piece_container_empty )";
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = character is Player ? ((Player)character).GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestOpen", playerID);
        else RPC_OpenResponse(0L, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) SetInUse(true);
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted)
        {
            if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        }
        else
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    public bool TakeAll(Humanoid character)
    {
        long playerID = character is Player ? ((Player)character).GetPlayerID() : 0L;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestTakeAll", playerID);
        else RPC_TakeAllResponse(0L, true);
        return true;
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Inventory own = Player.m_localPlayer.GetInventory();
        // Each item goes back to its cell where that is free; the rest then go to the first free cells.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            own.MoveItemToThis(m_inventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        }
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            own.MoveItemToThis(m_inventory, item);
        }
        // Emptied, the container tells its owner (a grave goes away).
        if (m_inventory.NrOfItems() == 0 && m_onTakeAllSuccess != null) m_onTakeAllSuccess();
    }

    public void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && m_nview != null && m_nview.IsValid()) m_nview.Destroy();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    // True when the stored items were read into the inventory.
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        string data = m_nview.GetZDO().GetString("items", "");
        if (string.IsNullOrEmpty(data)) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }
}
