// Stand-in for the game's MonsterAI: a hostile or tameable creature's target, follow and eating behaviour.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_minAttackInterval;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;

    public Character m_targetCreature;
    public GameObject m_follow;
    public float m_consumeSearchTimer;
    public ItemDrop m_consumeTarget;
    public float m_attackTimer;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSeeTarget(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null) Alert();
        else if (!UpdateConsumeItem(dt) && m_follow != null) Follow(m_follow, dt);
        if (m_targetCreature != null) UpdateAttack(dt);
        return true;
    }

    // A creature told to follow walks after its target (over the flat ground) until within 3 m of it.
    public void Follow(GameObject go, float dt)
    {
        Vector3 at = go.transform.position;
        at.y = transform.position.y;
        if (Vector3.Distance(at, transform.position) > 3f) transform.position = Vector3.MoveTowards(transform.position, at, m_character.m_runSpeed * dt);
    }

    // A creature with a weapon in hand strikes its target within the weapon's reach, at most once an attack interval.
    public void UpdateAttack(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null || weapon.m_shared.m_attack == null) return;
        humanoid.UpdateAttack(dt);
        m_attackTimer += dt;
        if (m_attackTimer < m_minAttackInterval || Vector3.Distance(m_targetCreature.transform.position, transform.position) > weapon.m_shared.m_attack.m_attackRange) return;
        if (humanoid.StartAttack(m_targetCreature, false)) m_attackTimer = 0f;
    }

    // A hungry tameable looks for a food of its list lying within its search range every search interval, walks to it
    // (over the flat ground) and eats it once within reach, which feeds it.
    public bool UpdateConsumeItem(float dt)
    {
        Tameable tameable = GetComponent<Tameable>();
        if (m_consumeItems.Count == 0 || tameable == null || !m_character.IsOwner() || !tameable.IsHungry()) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        Vector3 at = m_consumeTarget.transform.position;
        at.y = transform.position.y;
        if (Vector3.Distance(at, transform.position) > m_consumeRange)
        {
            transform.position = Vector3.MoveTowards(transform.position, at, m_character.m_walkSpeed * dt);
            return true;
        }
        if (m_consumeTarget.RemoveOne()) tameable.OnConsumedItem(m_consumeTarget);
        m_consumeTarget = null;
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float best = maxRange;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance > best || !m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            best = distance;
            closest = drop;
        }
        return closest;
    }

    public GameObject GetFollowTarget() { return m_follow; }

    public void SetFollowTarget(GameObject go) { m_follow = go; }
}
