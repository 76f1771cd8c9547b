// Stand-in for the game's WaterVolume: a body of water.
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
}
