// Stand-in for the game's Procreation: tame, fed animals with a partner near gather love points, become pregnant and give birth.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;

    public ZNetView m_nview;
    public Tameable m_tameable;
    public GameObject m_myPrefab;
    public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        m_myPrefab = ZNetScene.instance != null && m_nview != null && m_nview.IsValid() ? ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab()) : null;
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    public int GetLovePoints()
    {
        return m_nview.GetZDO().GetInt("lovePoints");
    }

    public bool IsPregnant()
    {
        return m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    }

    public void Procreate()
    {
        // Only the owner of the ZDO runs this, so love points and pregnancy are counted once per
        // animal, not once per peer.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_tameable == null || !m_tameable.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            double pregnant = (ZNet.instance.GetTime().Ticks - zdo.GetLong(ZDOVars.s_pregnant, 0L)) / 10000000.0;
            if (pregnant < m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GameObject child = m_offspring != null ? m_offspring : m_noPartnerOffspring;
            Character young = child != null ? Object.Instantiate(child, transform.position + transform.forward, transform.rotation).GetComponent<Character>() : null;
            // The young is tamed like its parent and takes its parent's level.
            if (young == null) return;
            young.SetTamed(m_tameable.IsTamed());
            young.SetLevel(m_tameable.m_character.GetLevel());
            return;
        }
        if (m_tameable.IsHungry() || m_myPrefab == null) return;
        int total = SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_totalCheckRange, false, false);
        if (m_offspring != null) total += SpawnSystem.GetNrOfInstances(m_offspring, transform.position, m_totalCheckRange, false, false);
        if (total >= m_maxCreatures) return;
        GameObject partner = m_seperatePartner != null ? m_seperatePartner : m_myPrefab;
        int partners = SpawnSystem.GetNrOfInstances(partner, transform.position, m_partnerCheckRange, false, true);
        if (m_noPartnerOffspring == null && partners < (partner == m_myPrefab ? 2 : 1)) return;
        int love = GetLovePoints() + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set("lovePoints", love);
    }
}
