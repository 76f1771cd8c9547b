// Stand-in for the game's Teleport: a dungeon entrance or exit that moves the player to its target point.
using UnityEngine;

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        Player player = character as Player;
        return player != null && player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
    }

    public void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && player == Player.m_localPlayer) Interact(player, false, false);
    }

    public string GetHoverText()
    {
        return GetHoverName();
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
