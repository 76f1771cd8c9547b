// Stand-in for the game's Chair: a seat a player can sit on (also the seats of a ship).
using System;
using UnityEngine;

public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public bool m_inShip;
}
