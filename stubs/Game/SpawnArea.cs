// Stand-in for the game's SpawnArea: a spawner (a bone pile, a nest) that keeps spawning its creatures around it.
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public class Data
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<Data> m_prefabs = new List<Data>();
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public int m_maxNear = 3;
    public float m_nearRadius = 10f;

    public ZNetView m_nview;
    public float m_spawnTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < 2f) return;
        m_spawnTimer = 0f;
        UpdateSpawn();
    }

    // Spawns one creature every interval while a player is near and fewer than the maximum are around.
    public void UpdateSpawn()
    {
        if (m_prefabs.Count == 0 || !Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        float timer = (zdo != null ? zdo.GetFloat(ZDOVars.s_spawnTime) : 0f) + 2f;
        if (timer < m_spawnIntervalSec)
        {
            if (zdo != null) zdo.Set(ZDOVars.s_spawnTime, timer);
            return;
        }
        if (zdo != null) zdo.Set(ZDOVars.s_spawnTime, 0f);
        // The entry is picked uniformly and m_weight is never read, while the game's SpawnArea
        // picks at random weighted by m_weight.
        Data data = m_prefabs[Random.Range(0, m_prefabs.Count)];
        if (data.m_prefab == null || SpawnSystem.GetNrOfInstances(data.m_prefab, transform.position, m_nearRadius, false, false) >= m_maxNear) return;
        Vector3 at = transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * m_spawnRadius;
        GameObject spawned = Object.Instantiate(data.m_prefab, at, Quaternion.identity);
        Character character = spawned.GetComponent<Character>();
        if (character != null) character.SetLevel(Random.Range(data.m_minLevel, data.m_maxLevel + 1));
    }
}
