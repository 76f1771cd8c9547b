// Stand-in for the game's MineRock: a rock that breaks after enough mining damage and drops its items.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_hitEffect = new EffectList();

    public ZNetView m_nview;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Hit", RPC_Hit);
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Hit", hit);
        else RPC_Hit(0L, hit);
    }

    /// <summary>
    /// Only pickaxe damage counts here and m_minToolTier is never checked, unlike the game, where
    /// too weak a tool cannot mine the rock.
    /// </summary>
    public void RPC_Hit(long sender, HitData hit)
    {
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health > 0f) return;
        foreach (GameObject item in m_dropItems.GetDropList())
        {
            Instantiate(item, hit.m_point + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
        }
        Destroy(gameObject);
    }
}
