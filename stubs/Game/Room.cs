// Stand-in for the game's Room: one room of a generated dungeon.
using UnityEngine;

public class Room : MonoBehaviour
{
}
