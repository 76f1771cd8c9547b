// Stand-in for the game's ShipControlls: the helm of a ship, where a player steers.
using UnityEngine;

public class ShipControlls : MonoBehaviour
{
}
