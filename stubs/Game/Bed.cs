// Stand-in for the game's Bed: a spawn point the owner can set and sleep in.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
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

    public bool IsMine()
    {
        return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    // Sleeping needs no enemy within 10 m, a heat area within 5 m and a dry sleeper; the stand-in world has no roofs to test.
    public bool CheckEnemies(Player human)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !BaseAI.IsEnemy(c, human) || Vector3.Distance(c.transform.position, transform.position) > 10f) continue;
            human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
            return false;
        }
        return true;
    }

    public bool CheckExposure(Player human)
    {
        return true;
    }

    public bool CheckFire(Player human)
    {
        foreach (EffectArea area in EffectArea.s_allAreas)
        {
            if (area.isActiveAndEnabled && (area.m_type & EffectArea.Type.Heat) != 0 && Vector3.Distance(area.transform.position, transform.position) <= 5f) return true;
        }
        human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
        return false;
    }

    public bool CheckWet(Player human)
    {
        if (!human.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedwet");
        return false;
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
            // Only records the owner; the game's bed also keeps the owner's name and sets the
            // claiming player's custom spawn point.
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
        if (!CheckEnemies(player) || !CheckExposure(player) || !CheckFire(player) || !CheckWet(player)) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }

    public string GetHoverName()
    {
        return "$piece_bed";
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
