// Stand-in for the game's DropOnDestroyed: drops a table of items when its object breaks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Vector2 off = UnityEngine.Random.insideUnitCircle * 0.5f;
            Instantiate(item, transform.position + new Vector3(off.x, m_spawnYOffset, off.y), Quaternion.identity);
        }
    }
}
