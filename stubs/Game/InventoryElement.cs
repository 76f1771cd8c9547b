// Stand-in for the game's inventory grid element: one cell of an inventory grid on screen.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
    public Image m_icon;
    public Image m_queued;
    public Image m_noteleport;

    public Vector2i Position { get { return m_pos; } }

    public RectTransform GetElementRectTransform()
    {
        return transform as RectTransform;
    }
}
