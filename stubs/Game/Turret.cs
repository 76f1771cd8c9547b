// Stand-in for the game's Turret: loaded with ammo, it shoots at the enemies in range.
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 40;
    public float m_viewDistance = 10f;
    public float m_attackCooldown = 1f;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetTamedConfig;
    public Character m_target;
    public ZNetView m_nview;
    public float m_attackTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_attackTimer += Time.deltaTime;
        UpdateTarget();
        if (m_target != null && GetAmmo() > 0 && m_attackTimer >= m_attackCooldown)
        {
            m_attackTimer = 0f;
            ShootProjectile();
        }
    }

    /// <summary>
    /// The stub takes the first living character in range that passes the filters, with no
    /// line-of-sight check and no turning; the game's turret turns toward a target it can see
    /// before shooting.
    /// </summary>
    public void UpdateTarget()
    {
        m_target = null;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character.IsDead() || Vector3.Distance(character.transform.position, transform.position) > m_viewDistance) continue;
            if (character.IsPlayer() ? !m_targetPlayers : character.IsTamed() ? !m_targetTamed : character.GetFaction() == Character.Faction.Players) continue;
            m_target = character;
            return;
        }
    }

    public int GetAmmo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo) : 0;
    }

    public string GetAmmoType()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, "") : "";
    }

    public AmmoType FindAmmo(string name)
    {
        return m_allowedAmmo.Find(a => a.m_ammo != null && (a.m_ammo.gameObject.name == name || a.m_ammo.m_itemData.m_shared.m_name == name));
    }

    // One bolt of an allowed ammo at a time; only the kind that is loaded, until it runs out.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || GetAmmo() >= m_maxAmmo) return false;
        AmmoType ammo = FindAmmo(item.m_shared.m_name);
        if (ammo == null || (GetAmmo() > 0 && GetAmmoType() != ammo.m_ammo.gameObject.name)) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        RPC_AddAmmo(0L, ammo.m_ammo.gameObject.name);
        return true;
    }

    public void RPC_AddAmmo(long sender, string name)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ammo, GetAmmo() + 1);
        zdo.Set(ZDOVars.s_ammoType, name);
        UpdateVisualBolt();
    }

    public void ShootProjectile()
    {
        AmmoType ammo = FindAmmo(GetAmmoType());
        m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() - 1);
        if (ammo != null && ammo.m_ammo.m_itemData.m_shared.m_attack != null && ammo.m_ammo.m_itemData.m_shared.m_attack.m_attackProjectile != null)
        {
            Vector3 dir = (m_target.GetCenterPoint() - transform.position).normalized;
            GameObject shot = Object.Instantiate(ammo.m_ammo.m_itemData.m_shared.m_attack.m_attackProjectile, transform.position, Quaternion.identity);
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(null, dir * 50f, -1f, null, null, ammo.m_ammo.m_itemData);
        }
        UpdateVisualBolt();
    }

    public void UpdateVisualBolt()
    {
        string loaded = GetAmmo() > 0 ? GetAmmoType() : "";
        foreach (AmmoType ammo in m_allowedAmmo)
        {
            if (ammo.m_visual != null) ammo.m_visual.SetActive(ammo.m_ammo != null && ammo.m_ammo.gameObject.name == loaded);
        }
    }

    // The hover text the game shows over the device.
    public string GetHoverText()
    {
        // The stub's hover text is only the object name; the game's shows the loaded ammo and how
        // to add more.
        return name;
    }
}
