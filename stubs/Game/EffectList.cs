// Stand-in for the game's EffectList: the effect prefabs played together at a point.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The variant and owner arguments are ignored here, while the game leaves out any effect whose
    /// variant does not match.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default(ZDOID))
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            go.transform.localScale = go.transform.localScale * scale;
            created.Add(go);
        }
        return created.ToArray();
    }

    public bool HasEffects()
    {
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab != null) return true;
        }
        return false;
    }
}
