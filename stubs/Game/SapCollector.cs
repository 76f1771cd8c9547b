// Stand-in for the game's SapCollector: the sap extractor on an ancient root; fills one unit every m_secPerUnit while the root has sap.
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sap extractor";
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public ResourceRoot m_root;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetLevel() >= m_maxLevel) return;
        if (m_root == null || !m_root.CanDrain(1f)) return;
        ZDO zdo = m_nview.GetZDO();
        float timer = zdo.GetFloat(ZDOVars.s_product) + Time.deltaTime;
        if (timer >= m_secPerUnit && m_root.Drain(1f))
        {
            timer = 0f;
            zdo.Set(ZDOVars.s_level, GetLevel() + 1);
        }
        zdo.Set(ZDOVars.s_product, timer);
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetLevel() <= 0) return false;
        RPC_Extract(0L);
        return true;
    }

    // Every stored unit drops as an item.
    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (level <= 0 || m_spawnItem == null) return;
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        ItemDrop.DropItem(m_spawnItem.m_itemData, level, at.position, at.rotation);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
