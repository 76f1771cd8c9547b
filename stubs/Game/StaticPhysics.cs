// Stand-in for the game's StaticPhysics: lets a dropped static object (a stone, a log) settle onto the ground.
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_falling;
    public float m_updateTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        SUpdate(Time.time);
    }

    // Every few seconds the object drops onto the ground below it.
    public void SUpdate(float time)
    {
        if (time < m_updateTime) return;
        m_updateTime = time + 2f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZoneSystem.instance == null) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        Vector3 position = transform.position;
        m_falling = position.y > ground + 0.01f;
        if (!m_falling) return;
        position.y = ground;
        transform.position = position;
        m_falling = false;
    }
}
