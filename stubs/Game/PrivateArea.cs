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
        if (IsPermitted(player.GetPlayerID())) RemovePermitted(player.GetPlayerID());
        else AddPermitted(player.GetPlayerID(), player.GetPlayerName());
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

    // The permitted players are kept in the ward's record as a count under "permitted" and pu_id0/pu_name0, pu_id1/pu_name1, ...
    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
        if (m_nview == null || !m_nview.IsValid()) return list;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++) list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
        return list;
    }

    private void SetPermittedPlayers(List<KeyValuePair<long, string>> list)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_permitted, list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            zdo.Set("pu_id" + i, list[i].Key);
            zdo.Set("pu_name" + i, list[i].Value);
        }
    }

    public void AddPermitted(long playerID, string playerName)
    {
        if (m_nview == null || !m_nview.IsValid() || IsPermitted(playerID)) return;
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        list.Add(new KeyValuePair<long, string>(playerID, playerName));
        SetPermittedPlayers(list);
    }

    public void RemovePermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        if (list.RemoveAll(p => p.Key == playerID) > 0) SetPermittedPlayers(list);
    }

    public bool IsPermitted(long playerID)
    {
        return GetPermittedPlayers().Exists(p => p.Key == playerID);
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
        // The marker is switched on and stays on in this stub, unlike the game, which hides it
        // again shortly after the hover ends.
        if (m_areaMarker != null) m_areaMarker.gameObject.SetActive(true);
    }

    /// <summary>
    /// The empty body shows no effect in this stub, whereas the game flashes the ward's shield
    /// effect here, and with flashConnected true also flashes the wards connected to it;
    /// CheckAccess still reports the denial either way.
    /// </summary>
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
