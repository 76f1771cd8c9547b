// Stand-in for the game's Destructible: a breakable object (rock, stump...) with health.
using System;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        // The full total damage counts here, with none of the game's tool tier or resistance
        // checks.
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        DropOnDestroyed drop = GetComponent<DropOnDestroyed>();
        if (drop != null) drop.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}
