// Stand-in for the game's Thunder: the lightning flash and thunder sound of a stormy environment.
using UnityEngine;

public class Thunder : MonoBehaviour
{
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_thunderEffect = new EffectList();
}
