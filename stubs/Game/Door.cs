// Stand-in for the game's Door: opens and closes (state in its ZDO), optionally needing a key item.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public GameObject m_openEnable;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public void Update()
    {
        UpdateState();
    }

    public int GetState()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;
    }

    public void UpdateState()
    {
        if (m_openEnable != null) m_openEnable.SetActive(GetState() != 0);
    }

    public bool CanInteract()
    {
        return !(m_canNotBeClosed && GetState() != 0);
    }

    public bool HaveKey(Humanoid player, bool message = true)
    {
        if (m_keyItem == null) return true;
        if (player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name, true)) return true;
        if (message) player.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name);
        return false;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!HaveKey(character, true)) return true;
        if (m_consumeKey && m_keyItem != null) character.GetInventory().RemoveItem(m_keyItem.m_itemData.m_shared.m_name, 1, -1, true);
        Vector3 toUser = (character.transform.position - transform.position).normalized;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, toUser) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_keyItem == null || item.m_shared.m_name != m_keyItem.m_itemData.m_shared.m_name) return false;
        if (!CanInteract()) return false;
        if (m_consumeKey) user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("UseDoor", true);
        return true;
    }

    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, GetState() == 0 ? (forward ? 1 : -1) : 0);
        UpdateState();
    }

    public string GetHoverText()
    {
        // The hover text here is only the name, with no open or close prompt as the game shows.
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
