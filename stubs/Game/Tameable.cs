// Stand-in for the game's Tameable: a creature that becomes tame when fed long enough, and then gets hungry again.
using UnityEngine;

public class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public bool m_commandable;
    public float m_unsummonDistance;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();

    public Character m_character;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        // The taming step runs every three seconds.
        InvokeRepeating("TamingUpdate", 3f, 3f);
    }

    public string GetHoverText()
    {
        string text = m_character != null ? m_character.GetHoverName() : name;
        if (IsTamed()) return text + (IsHungry() ? " ($hud_tamehungry)" : " ($hud_tamehappy)");
        int left = (int)(100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)));
        return text + " ($hud_tameness " + left + "%)";
    }

    // Using a tame that takes commands makes it follow the user; using it again makes it stay where it stands.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        MonsterAI ai = GetComponent<MonsterAI>();
        if (!m_commandable || ai == null) return true;
        if (ai.GetFollowTarget() == user.gameObject)
        {
            ai.SetFollowTarget(null);
            ai.SetPatrolPoint(transform.position);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            ai.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
        return true;
    }

    // Feeding food the creature likes (its AI's consume list) resets its feeding timer.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai == null || !ai.m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        if (m_nview == null || !m_nview.IsValid() || !IsHungry()) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        ResetFeedingTimer();
        return true;
    }

    // A food it ate off the ground feeds it and soothes it while hungry.
    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect.Create(transform.position, transform.rotation, null, 1f);
        ResetFeedingTimer();
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime().Ticks - fed) / 10000000.0 > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    public float GetRemainingTime()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_tamed, m_tamingTime);
    }

    public void DecreaseRemainingTime(float time)
    {
        float remaining = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set(ZDOVars.s_tamed, remaining);
    }

    // While fed, the taming time runs down by the three seconds of a step; at zero the creature is tame.
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
    }

    // Tamed, the creature tells the closest player.
    public void Tame()
    {
        if (m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation, null, 1f);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    public string GetHoverName()
    {
        return m_character != null ? m_character.GetHoverName() : name;
    }
}
