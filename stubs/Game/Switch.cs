// Stand-in for the game's Switch: a spot on a station that takes an item or an interaction (add ore, add fuel, ...).
using UnityEngine;

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold && m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText()
    {
        return m_onHover != null ? m_onHover() : "";
    }

    public string GetHoverName()
    {
        return name;
    }
}
