// Stand-in for the game's EnemyHud: the health plates shown over nearby creatures and bosses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public GuiBar m_healthSlow;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public float m_maxShowDistance = 10f;

    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player) continue;
            bool near = Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance;
            if (TestShow(c, near)) ShowHud(c, false);
        }
        UpdateHuds(player, Time.deltaTime);
    }

    public bool TestShow(Character c, bool isVisible)
    {
        return c != null && !c.IsDead() && (isVisible || c.IsBoss());
    }

    public void ShowHud(Character c, bool isMount)
    {
        HudData data;
        if (m_huds.TryGetValue(c, out data)) return;
        GameObject template = c.IsBoss() && m_baseHudBoss != null ? m_baseHudBoss : m_baseHud;
        data = new HudData
        {
            m_character = c,
            m_gui = template != null ? Instantiate(template, transform) : new GameObject("hud")
        };
        Transform l2 = data.m_gui.transform.Find("level_2");
        Transform l3 = data.m_gui.transform.Find("level_3");
        data.m_level2 = l2 as RectTransform;
        data.m_level3 = l3 as RectTransform;
        data.m_healthSlow = data.m_gui.GetComponentInChildren<GuiBar>();
        m_huds.Add(c, data);
    }

    public void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            if (kv.Key == null || kv.Key.IsDead())
            {
                gone.Add(kv.Key);
                continue;
            }
            if (kv.Value.m_healthSlow != null) kv.Value.m_healthSlow.SetValue(kv.Key.GetHealthPercentage());
        }
        foreach (Character c in gone)
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    public Character GetActiveBoss()
    {
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            if (kv.Key != null && kv.Key.IsBoss()) return kv.Key;
        }
        return null;
    }
}
