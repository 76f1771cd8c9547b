// Stand-in for the game's CreatureSpawner: a fixed spawn point that keeps one creature alive.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;

    public ZNetView m_nview;
    public GameObject m_spawned;
    public float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// The respawn time is ignored here, so a lost creature comes back at the next two-second
    /// check, while the game waits out its respawn time first.
    /// </summary>
    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 2f) return;
        m_timer = 0f;
        UpdateSpawner();
    }

    public void UpdateSpawner()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_spawned != null || m_creaturePrefab == null) return;
        bool night = EnvMan.IsNight();
        if ((night && !m_spawnAtNight) || (!night && !m_spawnAtDay)) return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
    }
}
