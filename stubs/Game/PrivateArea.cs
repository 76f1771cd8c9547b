// Stand-in for the game's PrivateArea: a ward that keeps everyone but its owner and permitted players from building and opening things in its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guardstone";
    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public CircleProjector m_areaMarker;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_areaMarker != null) m_areaMarker.m_radius = m_radius;
        // A placement ghost (a network view with no record) is no ward.
        if (m_nview == null || m_nview.IsValid()) m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public string GetHoverText()
    {
        ShowAreaMarker();
        return m_name + (IsEnabled() ? " ($piece_guardstone_active)" : " ($piece_guardstone_inactive)");
    }

    // The owner switches the ward on and off; anyone else is added to (or removed from) the permitted list.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = human as Player;
        if (player == null || m_nview == null || !m_nview.IsValid()) return false;
        if (m_piece != null && m_piece.GetCreator() == player.GetPlayerID())
        {
            m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
            return true;
        }
        if (IsEnabled()) return false;
        string permitted = m_nview.GetZDO().GetString(ZDOVars.s_permitted, "");
        string id = player.GetPlayerID().ToString();
        m_nview.GetZDO().Set(ZDOVars.s_permitted, IsPermitted(player.GetPlayerID()) ? permitted.Replace(id + ";", "") : permitted + id + ";");
        return true;
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    }

    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    public bool IsPermitted(long playerID)
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_permitted, "").Contains(playerID + ";");
    }

    public bool HaveLocalAccess()
    {
        if (Player.m_localPlayer == null) return false;
        long id = Player.m_localPlayer.GetPlayerID();
        return (m_piece != null && m_piece.GetCreator() == id) || IsPermitted(id);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Vector3.Distance(transform.position, point) < m_radius + radius;
    }

    public void ShowAreaMarker()
    {
        if (m_areaMarker != null) m_areaMarker.gameObject.SetActive(true);
    }

    public void FlashShield(bool flashConnected)
    {
    }

    // False when an enabled ward the local player has no access to covers the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool access = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsEnabled() || !area.IsInside(point, radius) || area.HaveLocalAccess()) continue;
            if (flash) area.FlashShield(false);
            access = false;
        }
        return access;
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
