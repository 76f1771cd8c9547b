// Stand-in for the game's Ship: a boat with a sail setting, the players on board and the forces of wind and water.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public static List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_sailObject;
    public BoxCollider m_floatCollider;
    public EffectList m_waterImpactEffect = new EffectList();
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 1f;
    public float m_dampingForward = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_angularDamping = 0.01f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public bool m_windControl;

    public List<Player> m_players = new List<Player>();
    public Rigidbody m_body;
    public ZNetView m_nview;
    public Speed m_speed;
    public bool m_forwardPressed;
    public bool m_backwardPressed;
    // The sail's settings from backward to full.
    private static readonly Speed[] s_sail = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
        s_currentShips.Add(this);
    }

    public void OnDestroy()
    {
        Instances.Remove(this);
        s_currentShips.Remove(this);
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // The players on deck are the ones standing within the hull; the sail setting pushes the boat, water drag slows it.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 d = player.transform.position - transform.position;
            if (Mathf.Abs(d.y) < 3f && new Vector2(d.x, d.z).magnitude < 5f) m_players.Add(player);
        }
        if (m_body == null) return;
        float push = m_speed == Speed.Back ? -m_backwardForce : m_speed == Speed.Slow ? 0.3f : m_speed == Speed.Half ? 0.6f : m_speed == Speed.Full ? 1f : 0f;
        Vector3 velocity = m_body.linearVelocity + transform.forward * (push * m_sailForceFactor * 100f * fixedDeltaTime);
        velocity -= velocity * (m_dampingForward * fixedDeltaTime);
        m_body.linearVelocity = velocity;
    }

    // The helm's keys: a press of forward sets the sail a step up, one of backward a step down.
    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f, backward = dir.z < -0.5f;
        int step = (forward && !m_forwardPressed ? 1 : 0) - (backward && !m_backwardPressed ? 1 : 0);
        m_speed = s_sail[Mathf.Clamp(System.Array.IndexOf(s_sail, m_speed) + step, 0, s_sail.Length - 1)];
        m_forwardPressed = forward;
        m_backwardPressed = backward;
    }

    public float GetSpeed()
    {
        return m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    }

    public Speed GetSpeedSetting()
    {
        return m_speed;
    }

    public bool IsWindControllActive()
    {
        return m_windControl;
    }

    public bool HasPlayerOnboard()
    {
        return m_players.Count > 0;
    }

    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (Ship ship in s_currentShips)
        {
            if (ship.m_players.Contains(player)) return ship;
        }
        return null;
    }
}
