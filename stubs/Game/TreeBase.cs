// Stand-in for the game's TreeBase: a standing tree; chopped down, it leaves its stub and falls as a log.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.m_chop;
        zdo.Set("health", health);
        if (health > 0f) return;
        if (m_stubPrefab != null) Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) Object.Instantiate(m_logPrefab, transform.position + Vector3.up * 2f, transform.rotation);
        m_nview.Destroy();
    }
}
