// Stand-in for the game's BaseAI: how a creature notices, judges and picks its targets.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;

    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public bool m_alerted;
    public bool m_huntPlayer;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    public void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead();
    }

    /// <summary>Creatures of one faction never fight each other; tamed ones side with the players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        bool aPlayerSide = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool bPlayerSide = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (aPlayerSide && bPlayerSide) return false;
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return aPlayerSide || bPlayerSide;
        return true;
    }

    public bool IsEnemy(Character other)
    {
        return IsEnemy(m_character, other);
    }

    public bool CanSeeTarget(Character target)
    {
        // Tests distance only; the game's check also needs the target within the view angle and in
        // line of sight.
        return target != null && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    }

    public bool CanHearTarget(Character target)
    {
        return target != null && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    }

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other.IsDead() || !IsEnemy(other)) continue;
            if (!CanSeeTarget(other) && !CanHearTarget(other)) continue;
            float d = Vector3.Distance(other.transform.position, transform.position);
            if (d < bestDistance)
            {
                best = other;
                bestDistance = d;
            }
        }
        return best;
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void Alert() { m_alerted = true; }
    public bool IsAlerted() { return m_alerted; }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
}
