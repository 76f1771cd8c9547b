// Stand-in for the game's Ragdoll: the body a dead creature leaves, which drops its loot when it vanishes.
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("DestroyNow", m_ttl, 1f);
    }

    // Keeps the creature's loot on the body's ZDO, to be dropped when the body goes.
    public void Setup(CharacterDrop characterDrop)
    {
        if (characterDrop == null || m_nview == null || !m_nview.IsOwner()) return;
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    public void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SpawnLoot(transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }

    public void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops);
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i));
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i)));
        }
        CharacterDrop.DropItems(drops, center + Vector3.up * 0.75f, 0.5f);
    }
}
