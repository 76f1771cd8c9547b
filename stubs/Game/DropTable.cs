// Stand-in for the game's DropTable: weighted items dropped together.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    /// <summary>Picks amount drops by weight (each once when m_oneOfEach), every one a stack of its size.</summary>
    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight;
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData d in pool)
            {
                pick -= d.m_weight;
                if (pick <= 0f)
                {
                    chosen = d;
                    break;
                }
            }
            int stack = Mathf.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1));
            for (int s = 0; s < stack; s++) list.Add(chosen.m_item);
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return list;
    }
}
