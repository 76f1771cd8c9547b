// Stand-in for the game's TreeLog: a fallen log; chopped up, it splits into smaller logs or drops its wood.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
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
        // Only chop damage counts here; the game also applies damage modifiers and a minimum tool
        // tier to logs.
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.m_chop;
        zdo.Set("health", health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hitData)
    {
        if (m_subLogPrefab != null)
        {
            Object.Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        }
        else
        {
            foreach (DropTable.DropData drop in m_dropWhenDestroyed.m_drops)
            {
                if (drop.m_item == null) continue;
                int amount = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
                for (int i = 0; i < amount; i++) Object.Instantiate(drop.m_item, transform.position + Vector3.up * (0.5f + i * 0.3f), Quaternion.identity);
            }
        }
        m_nview.Destroy();
    }
}
