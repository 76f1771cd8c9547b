// Stand-in for the game's Demister: the mist-clearing lamp, whose radius lives on its force field.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
}
