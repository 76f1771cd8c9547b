// Stand-in for the game's Character: any creature or player, with its health, level and faction.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    // Played where the creature dies; a ragdoll among them takes the creature's loot.
    public EffectList m_deathEffects = new EffectList();
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor = 0.5f;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Behaviour m_animator;
    public ZSyncAnimation m_zanim;
    public bool m_attackHold;
    public Transform m_eye;
    public HitData m_lastHit;
    public int m_level = 1;
    public float m_maxAirAltitude = -10000f;

    // Stand-in state the game keeps in the object's ZDO.
    public float m_currentHealth = -1f;
    public float m_maxHealth = -1f;
    public bool m_tamed;
    public bool m_dead;
    public bool m_swimming;
    public float m_staggerDamage;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_eye == null) m_eye = transform;
        if (m_maxHealth < 0f) m_maxHealth = GetMaxHealthBase() * m_level;
        if (m_currentHealth < 0f) m_currentHealth = m_maxHealth;
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static bool InInterior(Vector3 position) { return position.y > 3000f; }
    public bool InInterior() { return InInterior(transform.position); }

    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public bool IsDead() { return m_dead; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        // The game keeps the tamed flag on the creature's ZDO, where the world's counts read it.
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
    public bool IsSwimming() { return m_swimming; }
    public virtual bool IsDrawingBow() { return false; }
    public bool IsOwner() { return m_nview == null || m_nview.IsOwner(); }
    public Faction GetFaction() { return m_faction; }
    public int GetLevel() { return m_level; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public virtual Skills GetSkills() { return null; }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        // The game keeps the level on the creature's ZDO, so every peer reads the same stars.
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetMaxHealth(GetMaxHealthBase() * level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealthBase() { return m_health; }
    public float GetHealth() { return m_currentHealth; }
    public float GetMaxHealth() { return m_maxHealth; }
    public void SetMaxHealth(float health) { m_maxHealth = health; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Min(health, m_maxHealth); }
    public float GetHealthPercentage() { return m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f; }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        SetHealth(m_currentHealth + hp);
    }

    public float GetRadius() { return m_collider != null ? m_collider.radius : 0.5f; }
    public float GetHeight() { return m_collider != null ? m_collider.height : 2f; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (GetHeight() * 0.5f); }
    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : Vector3.zero; }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (IsPlayer() && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        Character attacker = hit.GetAttacker();
        // A player's hit is noted on the victim's ZDO, one flag per player name.
        Player byPlayer = attacker as Player;
        if (byPlayer != null && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attackers.ToString() + byPlayer.GetPlayerName(), true);
        // The world's damage rates: a player's hit at the player rate, a creature's at the enemy rate.
        if (attacker != null) hit.m_damage.Modify(attacker.IsPlayer() ? Game.m_playerDamageRate : Game.m_enemyDamageRate);
        // A blockable hit on a raised block loses what the block stops.
        Humanoid humanoid = this as Humanoid;
        if (hit.m_blockable && humanoid != null && humanoid.IsBlocking()) humanoid.BlockAttack(hit, attacker);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        // Death is checked once the hit is applied.
        if (m_currentHealth <= 0f) OnDeath();
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_lastHit = hit;
        SetHealth(m_currentHealth - hit.GetTotalDamage());
        // The hit staggers by its stagger damage.
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
    }

    /// <summary>Adds up stagger damage; true when it crosses the stagger threshold.</summary>
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f;
        return true;
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        // A boss moves the world's progress on (the server keeps the world keys).
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        bool body = false;
        foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
            if (ragdoll == null) continue;
            ragdoll.Setup(drop);
            body = true;
        }
        if (drop != null && !body) drop.OnDeath();
        // A networked creature goes with its ZDO, so the scene does not build it again.
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
