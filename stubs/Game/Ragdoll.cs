// Stand-in for the game's Ragdoll: the body a dead creature leaves, which drops its loot when it vanishes.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    public void Awake()
    {
    }
}
