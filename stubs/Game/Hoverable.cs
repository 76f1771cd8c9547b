// Stand-in for the game's Hoverable (hover text interface).
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
