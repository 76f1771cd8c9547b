// Stand-in for the game's SiegeMachine: a battering ram or catapult a player moves.
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
}
