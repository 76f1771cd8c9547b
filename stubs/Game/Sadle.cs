// Stand-in for the game's Sadle: the saddle a player rides a tamed animal with.
using UnityEngine;

public class Sadle : MonoBehaviour
{
    public Player m_user;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 2f;
    public float m_stamina = 100f;

    // The mount's stamina comes back over time.
    public void UpdateStamina(float dt)
    {
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    public bool HaveValidUser()
    {
        return m_user != null;
    }
}
