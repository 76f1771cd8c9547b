// Stand-in for the game's build menu piece button: one piece's cell in the build menu.
using System;
using UnityEngine;

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }
}
