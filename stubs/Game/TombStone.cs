// Stand-in for the game's TombStone: the grave that holds a dead player's items until the owner takes them.
using UnityEngine;

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_container != null) m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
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

    // The owner takes everything back at once, through the container's take all.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        if (!IsOwner()) return m_container.Interact(character, false, false);
        return m_container.TakeAll(character);
    }

    public void OnTakeAllSuccess()
    {
        // Unlike the game, which also gives the owner who loots the grave its corpse-run status
        // effect, the stub only removes the grave.
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
