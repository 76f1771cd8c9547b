// Stand-in for the game's ParticleMist: the mist particles around the player.
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    public ParticleSystem m_ps;

    public void Awake()
    {
        instance = this;
        m_ps = GetComponent<ParticleSystem>();
    }

    public void Update()
    {
    }
}
