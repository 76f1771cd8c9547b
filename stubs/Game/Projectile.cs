// Stand-in for the game's Projectile: an arrow, bolt or spell in flight that hits what it touches and may leave its item there.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public bool m_respawnItemOnHit = true;
    public bool m_spawnOnTerrain;
    public bool m_spawnOnCharacters;
    public bool m_spawnOnWearNTear;
    public GameObject m_spawnOnHit;
    public ItemDrop.ItemData m_spawnItem;

    public Character m_owner;
    public Vector3 m_vel;
    public bool m_didHit;

    /// <summary>
    /// The hitNoise and ammo arguments are ignored here; the game's Projectile keeps the noise and
    /// makes it when it hits.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
        }
        if (item != null && m_respawnItemOnHit) m_spawnItem = item;
    }

    // Moves along its velocity; it falls with gravity and hits what it reaches within a step.
    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * (9.81f * m_gravity * dt);
        m_vel -= m_vel * (m_drag * dt);
        Vector3 step = m_vel * dt;
        RaycastHit hit;
        if (Physics.Raycast(transform.position, step.normalized, out hit, step.magnitude))
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position += step;
    }

    public static GameObject FindHitObject(Collider collider)
    {
        Character character = collider.GetComponentInParent<Character>();
        if (character != null) return character.gameObject;
        WearNTear wear = collider.GetComponentInParent<WearNTear>();
        if (wear != null) return wear.gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        GameObject target = collider != null ? FindHitObject(collider) : null;
        Character character = target != null ? target.GetComponent<Character>() : null;
        WearNTear wear = target != null ? target.GetComponent<WearNTear>() : null;
        if (character != null || wear != null)
        {
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_skill = m_skill;
            hit.SetAttacker(m_owner);
            if (character != null) character.Damage(hit);
            else wear.Damage(hit);
        }
        bool leaveItem = character != null ? m_spawnOnCharacters : wear != null ? m_spawnOnWearNTear : m_spawnOnTerrain;
        if (m_spawnItem != null && leaveItem) ItemDrop.DropItem(m_spawnItem, 0, hitPoint, transform.rotation);
        if (m_spawnOnHit != null) Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        // A grappling hook catches where it hits, for its thrower.
        GrapplingPoint hook = GetComponent<GrapplingPoint>();
        if (hook != null && m_owner != null) hook.Activate(m_owner);
        ZNetScene.instance.Destroy(gameObject);
    }
}
