// Stand-in for the game's StaticTarget: a static object monsters may choose to attack.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}
