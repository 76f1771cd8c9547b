// Stand-in for the game's Vagon: a cart that a player pulls, with a container on it.
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public Container m_container;
    public Character m_attachedTo;

    public void Awake()
    {
        m_instances.Add(this);
        if (m_container == null) m_container = GetComponentInChildren<Container>();
        if (m_attachPoint == null) m_attachPoint = transform;
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // Attaching only records the character here; the game's cart is joined to the character by
        // a physics joint, so it is pulled along.
        if (m_attachedTo == character) Detach();
        else m_attachedTo = character;
        return true;
    }

    public bool IsAttached(Character character)
    {
        return m_attachedTo != null && m_attachedTo == character;
    }

    public bool IsAttached()
    {
        return m_attachedTo != null;
    }

    public bool InUse()
    {
        return m_container != null && m_container.IsInUse();
    }

    public void Detach()
    {
        m_attachedTo = null;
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
