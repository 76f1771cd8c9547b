// Stand-in for the game's Attack: one weapon attack (melee or projectile) and its settings.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public string m_drawAnimationState = "";
    public bool m_bowDraw;
    public float m_drawDurationMin = 1f;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_recoilPushback;
    public float m_speedFactor = 0.2f;
    public float m_attackRange = 1.5f;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        // A player's attack costs stamina as its effects make it; without enough there is no attack.
        Player player = character as Player;
        if (player != null && m_attackStamina > 0f)
        {
            float staminaUse = m_attackStamina;
            player.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref staminaUse);
            if (!player.HaveStamina(staminaUse)) return false;
            player.UseStamina(staminaUse);
        }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (m_ammoItem == null) return false;
        }
        return true;
    }

    // The attack strikes (Humanoid.UpdateAttack), and pushes its attacker back by its recoil.
    public void OnAttackTrigger()
    {
        if (m_attackProjectile != null) FireProjectileBurst();
        else DoMeleeAttack();
        if (m_recoilPushback != 0f) m_character.transform.position -= m_character.transform.forward * m_recoilPushback;
    }

    // Hits every creature in range and every piece or rock within reach, with the weapon's damage and push force;
    // a hit that lands raises the weapon's skill.
    public void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position;
        bool landed = false;
        // Strikes every living character in range in all directions, with no attack angle or
        // line-of-sight test as the game's melee makes.
        foreach (Character other in Character.GetAllCharacters().ToArray())
        {
            if (other == m_character || other.IsDead()) continue;
            if (Vector3.Distance(other.transform.position, origin) > m_attackRange) continue;
            other.Damage(MeleeHit(other.GetCenterPoint(), null));
            landed = true;
        }
        List<IDestructible> done = new List<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(origin, m_attackRange))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || done.Contains(target)) continue;
            done.Add(target);
            target.Damage(MeleeHit(collider.ClosestPointOnBounds(origin), collider));
            landed = true;
        }
        Player player = m_character as Player;
        if (landed && player != null) player.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    public HitData MeleeHit(Vector3 point, Collider collider)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_point = point;
        hit.m_dir = m_character.transform.forward;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_blockable = true;
        hit.m_hitCollider = collider;
        hit.SetAttacker(m_character);
        return hit;
    }

    public void FireProjectileBurst()
    {
        if (m_ammoItem != null) m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        // It leaves from the eyes, along the look.
        Transform from = m_character.m_eye;
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, from.position, from.rotation);
        Projectile projectile = go.GetComponent<Projectile>();
        if (projectile == null) return;
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_ranged = true;
        hit.SetAttacker(m_character);
        // One projectile at full m_projectileVel along the eye's forward; the game's attack
        // spreads shots by its accuracy settings and scales speed with bow draw.
        projectile.Setup(m_character, from.forward * m_projectileVel, -1f, hit, m_weapon, m_ammoItem);
    }
}
