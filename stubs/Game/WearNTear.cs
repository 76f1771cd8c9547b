// Stand-in for the game's WearNTear: the health, support, roof and weather wear of a built piece.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public Action m_onDestroyed;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_roof;
    public GameObject m_ashroof;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public MaterialType m_materialType;
    public float m_health = 100f;

    public ZNetView m_nview;
    public Piece m_piece;
    public float m_support;
    public bool m_clearCachedSupport;
    public float m_rainTimer;
    public float m_updateWearTime;

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_support = GetMaxSupport();
        s_allInstances.Add(this);
    }

    public void Start()
    {
        UpdateSupport();
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
        if (m_onDestroyed != null) m_onDestroyed();
    }

    public void Update()
    {
        UpdateWear(Time.time);
    }

    public void OnPlaced()
    {
        m_clearCachedSupport = true;
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
    }

    public float GetHealthPercentage()
    {
        return Mathf.Clamp01(GetHealth() / m_health);
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        SetHealth(m_health);
        return true;
    }

    public void Damage(HitData hit)
    {
        // Damage applies at once here; the game sends it by RPC to the piece's owner, which first
        // applies the material's damage modifiers.
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    // True when the piece broke.
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health > 0f) return false;
        Remove();
        return true;
    }

    public void Remove()
    {
        if (m_piece != null) m_piece.DropResources();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    // Every ten seconds: rain wears a piece without roof, a piece without support breaks.
    public void UpdateWear(float time)
    {
        if (time < m_updateWearTime) return;
        m_updateWearTime = time + 10f;
        UpdateSupport();
        if (!m_noSupportWear && !HaveSupport())
        {
            ApplyDamage(m_health);
            return;
        }
        // Roof wear here ignores the weather; the game wears a roofless piece only while it is
        // wet.
        if (!m_noRoofWear && !HaveRoof())
        {
            m_rainTimer += 10f;
            if (m_rainTimer >= 60f)
            {
                m_rainTimer = 0f;
                ApplyDamage(m_health * 0.05f);
            }
        }
    }

    // A roof is another piece right above this one.
    public bool HaveRoof()
    {
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this) continue;
            Vector3 d = other.transform.position - transform.position;
            if (d.y > 0.5f && d.y < 10f && Mathf.Abs(d.x) < 1f && Mathf.Abs(d.z) < 1f) return true;
        }
        return false;
    }

    public bool HaveAshRoof()
    {
        return HaveRoof();
    }

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
                maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f;
                break;
            case MaterialType.Iron:
                maxSupport = 1500f; minSupport = 20f; verticalLoss = 0.0769f; horizontalLoss = 0.0769f;
                break;
            // Hardwood, marble and every other material not named above get the wood values here;
            // the game gives them their own.
            default:
                maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f;
                break;
        }
    }

    public float GetMaxSupport()
    {
        float maxSupport, minSupport, horizontalLoss, verticalLoss;
        GetMaterialProperties(out maxSupport, out minSupport, out horizontalLoss, out verticalLoss);
        return maxSupport;
    }

    public float GetMinSupport()
    {
        float maxSupport, minSupport, horizontalLoss, verticalLoss;
        GetMaterialProperties(out maxSupport, out minSupport, out horizontalLoss, out verticalLoss);
        return minSupport;
    }

    public float GetSupport()
    {
        return m_support;
    }

    public bool HaveSupport()
    {
        return m_support >= GetMinSupport();
    }

    // A piece on the ground has full support; a piece on others gets the best support below it, less the vertical loss.
    public void UpdateSupport()
    {
        m_clearCachedSupport = false;
        float maxSupport, minSupport, horizontalLoss, verticalLoss;
        GetMaterialProperties(out maxSupport, out minSupport, out horizontalLoss, out verticalLoss);
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
        if (transform.position.y - ground < 1f)
        {
            m_support = maxSupport;
            return;
        }
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this || !other.m_supports) continue;
            Vector3 d = transform.position - other.transform.position;
            // Only pieces up to 4 below and 2 across give support here, and only vertical loss
            // applies; the game finds touching colliders and weighs the loss by their angle.
            if (d.y > 0f && d.y < 4f && Mathf.Abs(d.x) < 2f && Mathf.Abs(d.z) < 2f)
            {
                best = Mathf.Max(best, Mathf.Min(other.m_support, maxSupport) * (1f - verticalLoss));
            }
        }
        m_support = best;
    }
}
