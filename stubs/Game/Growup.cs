// Stand-in for the game's Growup: a young creature that turns into its grown prefab after a time.
using System;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    public ZNetView m_nview;
    public float m_age;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        GrowUpdate(Time.deltaTime);
    }

    /// <summary>
    /// Age sums local frame time and restarts on reload, unlike the game's spawn-time clock.
    /// </summary>
    public void GrowUpdate(float dt)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_age += dt;
        if (m_age < m_growTime || m_grownPrefab == null) return;
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        Character young = GetComponent<Character>();
        if (grown != null && young != null) grown.SetTamed(young.IsTamed());
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}
