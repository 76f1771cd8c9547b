// Stand-in for the game's ReflectionUpdate: the updater of the scene's reflection probes.
using UnityEngine;

public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public float m_interval = 3f;
    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;

    public void Awake()
    {
        instance = this;
    }
}
