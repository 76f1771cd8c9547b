// Stand-in for the game's MineRock5: a large rock made of hit areas that each break on their own.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    public List<HitArea> m_hitAreas = new List<HitArea>();

    public void Awake()
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
        if (m_hitAreas.Count == 0) m_hitAreas.Add(new HitArea { m_health = m_health });
    }

    public void Damage(HitData hit)
    {
        int index = 0;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            if (hit.m_hitCollider != null && m_hitAreas[i].m_collider == hit.m_hitCollider) index = i;
        }
        DamageArea(index, hit);
    }

    /// <summary>
    /// Only pickaxe damage counts here, with no tool tier check such as the game's rock makes
    /// before an area takes damage.
    /// </summary>
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return false;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.m_damage.m_pickaxe;
        if (area.m_health > 0f) return true;
        foreach (GameObject item in m_dropItems.GetDropList())
        {
            Instantiate(item, hit.m_point + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
        }
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) Destroy(gameObject);
        return true;
    }
}
