// Stand-in for the game's Vegvisir: the boss stone that marks a boss altar on the map when read.
using UnityEngine;

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_vegvisir";
    public string m_pinName = "";
    public Minimap.PinType m_pinType;

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || Minimap.instance == null) return false;
        Minimap.instance.DiscoverLocation(transform.position, m_pinType, m_pinName, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
