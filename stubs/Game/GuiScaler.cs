// Stand-in for the game's GuiScaler: the GUI scale the player picked.
using System;
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
    public static float m_largeGuiScale = 1f;
}
