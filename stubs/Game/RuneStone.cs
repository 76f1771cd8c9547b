// Stand-in for the game's RuneStone: a stone with lore text the player reads.
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_text = "";

    public string GetHoverText()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        character.Message(MessageHud.MessageType.Center, m_text);
        return true;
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
