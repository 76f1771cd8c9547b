// Stand-in for the game's SE_Demister: the wisp light that clears the mist around its carrier.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ballInstance == null && m_ballPrefab != null && m_character != null)
        {
            m_ballInstance = Object.Instantiate(m_ballPrefab, m_character.GetCenterPoint(), Quaternion.identity);
        }
    }
}
