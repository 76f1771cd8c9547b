// Stand-in for the game's TeleportWorld: a portal, linked to the portal with the same tag, that sends a player there.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public ZNetView m_nview;
    public bool m_playerInside;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The local player stepping into the portal's trigger volume (its doorway: 2 m wide, 1 m deep, from 2 m below to
    // 2 m above its centre) is sent through it.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        Vector3 local = player != null ? transform.InverseTransformPoint(player.transform.position) : Vector3.zero;
        bool inside = player != null && Mathf.Abs(local.x) < 1f && Mathf.Abs(local.z) < 0.5f && Mathf.Abs(local.y) < 2f;
        if (inside && !m_playerInside) Teleport(player);
        m_playerInside = inside;
    }

    public string GetHoverText()
    {
        return "$piece_portal_tag: \"" + GetText() + "\"";
    }

    // Use asks for the portal's tag.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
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

    // Sends the player to the linked portal, in front of it; one carrying what may not travel stays, unless the portal
    // takes all items.
    public void Teleport(Player player)
    {
        if (!HaveTarget()) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }

    public string GetHoverName()
    {
        return name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
