// Stands in for the game's ZSyncAnimation: animator bools and triggers, kept on the object and its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public ZNetView m_nview;
    public Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public List<string> m_triggers = new List<string>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("anim_" + name, value);
    }

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }
}
