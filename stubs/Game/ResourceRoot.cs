// Stand-in for the game's ResourceRoot: the ancient root that holds sap and slowly fills up again.
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 0.02f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel) : 0f;
    }

    public bool CanDrain(float amount)
    {
        return GetLevel() >= amount;
    }

    public bool Drain(float amount)
    {
        if (!CanDrain(amount)) return false;
        // Here the handler is called directly on this peer; the game's ResourceRoot sends it as a
        // network call to the ZDO's owner.
        RPC_Drain(0L, amount);
        return true;
    }

    public void RPC_Drain(long caller, float amount)
    {
        m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Max(0f, GetLevel() - amount));
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float level = GetLevel();
        if (level < m_maxLevel) m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Min(m_maxLevel, level + m_regenPerSec * Time.deltaTime));
    }
}
