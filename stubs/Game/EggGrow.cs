// Stand-in for the game's EggGrow: an egg that hatches into a creature after a warm grow time.
using System;
using UnityEngine;

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    public ZNetView m_nview;
    public float m_grown;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        GrowUpdate(Time.deltaTime);
    }

    public void GrowUpdate(float dt)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_grown += dt;
        if (m_grown < m_growTime || m_grownPrefab == null) return;
        Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}
