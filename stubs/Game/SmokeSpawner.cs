// Stand-in for the game's SmokeSpawner: puffs smoke from a fire place now and then, unless a roof blocks it.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public float m_lastSpawnTime;

    public void Update()
    {
        Spawn(Time.time);
    }

    public void Spawn(float time)
    {
        if (m_smokePrefab == null || time - m_lastSpawnTime < m_interval || TestBlocked()) return;
        m_lastSpawnTime = time;
        Object.Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }

    // A piece straight above blocks the smoke.
    public bool TestBlocked()
    {
        foreach (WearNTear wear in WearNTear.GetAllInstances())
        {
            Vector3 d = wear.transform.position - transform.position;
            if (d.y > 0.5f && d.y < 3f && Mathf.Abs(d.x) < 0.5f && Mathf.Abs(d.z) < 0.5f) return true;
        }
        return false;
    }
}
