// Stand-in for the game's TombStone: the grave that holds a dead player's items until the owner takes them.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set("ownerName", ownerName);
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public bool IsOwner()
    {
        long owner = GetOwner();
        if (Game.instance != null && Game.instance.GetPlayerProfile() != null) return owner == Game.instance.GetPlayerProfile().GetPlayerID();
        return Player.m_localPlayer != null && owner == Player.m_localPlayer.GetPlayerID();
    }

    // The owner takes everything back at once.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        if (!IsOwner()) return m_container.Interact(character, false, false);
        Inventory from = m_container.GetInventory();
        Inventory to = character.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
        {
            if (!to.AddItem(item)) return false;
            from.RemoveItem(item);
        }
        OnTakeAllSuccess();
        return true;
    }

    public void OnTakeAllSuccess()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}
