// Stand-in for the game's ShipControlls: the helm of a ship, where a player steers.
using UnityEngine;

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Ship m_ship;

    public void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
    }

    // Using the helm makes the player the ship's controller; using it again leaves the helm.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player player = character as Player;
        if (repeat || player == null || m_ship == null) return false;
        player.m_controlledShip = player.GetControlledShip() == m_ship ? null : m_ship;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return name;
    }
}
