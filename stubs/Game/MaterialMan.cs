// Stand-in for the game's MaterialMan: per-object material property overrides (such as an emission glow).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    public Dictionary<int, Dictionary<int, object>> m_values = new Dictionary<int, Dictionary<int, object>>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Values are only stored here and never applied to any renderer, and clearWhenDisabled is
    /// ignored.
    /// </summary>
    public void SetValue<T>(GameObject go, int nameID, T value, bool clearWhenDisabled = false)
    {
        int id = go.GetInstanceID();
        Dictionary<int, object> values;
        if (!m_values.TryGetValue(id, out values)) m_values[id] = values = new Dictionary<int, object>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        Dictionary<int, object> values;
        if (m_values.TryGetValue(go.GetInstanceID(), out values)) values.Remove(nameID);
    }
}
