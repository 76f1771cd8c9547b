// Stand-in for the game's TerrainModifier: a terrain change a placed piece carries; while the placed trigger is on, new ones apply at once.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public static bool m_triggerOnPlaced;

    public static void SetTriggerOnPlaced(bool trigger)
    {
        m_triggerOnPlaced = trigger;
    }
}
