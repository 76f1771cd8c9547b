// Stand-in for the game's Bed: a spawn point the owner can set and sleep in.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spawnPoint == null) m_spawnPoint = transform;
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetHoverText()
    {
        string text = GetOwner() != 0L ? "$piece_bed_sleep" : "$piece_bed_unclaimed";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = human as Player;
        if (player == null) return false;
        long id = player.GetPlayerID();
        if (GetOwner() == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, id);
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (GetOwner() != id) return false;
        if (!EnvMan.CanSleep())
        {
            human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }
}
