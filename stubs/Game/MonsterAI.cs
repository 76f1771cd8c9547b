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

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSeeTarget(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null) Alert();
        return true;
    }

    public GameObject GetFollowTarget() { return m_follow; }

    public void SetFollowTarget(GameObject go) { m_follow = go; }
}
