// Stand-in for the game's TeleportWorld: a portal, linked to the portal with the same tag, that sends a player there.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return "$piece_portal_tag: \"" + GetText() + "\"";
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        return false;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_SetTag(0L, text);
    }

    public void RPC_SetTag(long sender, string tag)
    {
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    public bool HaveTarget()
    {
        return m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    }

    public void SetTarget(TeleportWorld target)
    {
        m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, target.m_nview.GetZDO().m_uid);
    }

    // Sends the player to the linked portal, in front of it.
    public void Teleport(Player player)
    {
        if (!HaveTarget()) return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }
}
