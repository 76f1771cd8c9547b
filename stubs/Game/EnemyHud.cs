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
        public GuiBar m_healthFast;
        public GuiBar m_healthFastFriendly;
        public GuiBar m_healthSlow;
        public TMPro.TextMeshProUGUI m_healthText;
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
        // m_hoverTimer is never advanced, so a plate stays until its creature dies or is
        // destroyed, even out of range, while the game drops plates for creatures that leave its
        // show range.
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
        data.m_healthFast = Part<GuiBar>(data.m_gui, "Health/health_fast");
        data.m_healthFastFriendly = Part<GuiBar>(data.m_gui, "Health/health_fast_friendly");
        data.m_healthSlow = Part<GuiBar>(data.m_gui, "Health/health_slow");
        data.m_healthText = Part<TMPro.TextMeshProUGUI>(data.m_gui, "Health/HealthText");
        m_huds.Add(c, data);
    }

    private static T Part<T>(GameObject gui, string path) where T : Component
    {
        Transform part = gui.transform.Find(path);
        return part != null ? part.GetComponent<T>() : null;
    }

    // Each plate stands over its creature's head where the main camera shows it (hidden off the screen), with its bars
    // and health number.
    public void UpdateHuds(Player player, float dt)
    {
        Camera camera = Utils.GetMainCamera();
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            if (kv.Key == null || kv.Key.IsDead())
            {
                gone.Add(kv.Key);
                continue;
            }
            HudData hud = kv.Value;
            if (camera != null)
            {
                Vector3 at = Utils.WorldToScreenPointScaled(camera, kv.Key.transform.position + Vector3.up * (kv.Key.GetHeight() + 0.3f));
                bool shown = at.z > 0f && at.x >= 0f && at.x <= Screen.width && at.y >= 0f && at.y <= Screen.height;
                hud.m_gui.SetActive(shown);
                if (shown) hud.m_gui.transform.position = at;
            }
            float health = kv.Key.GetHealthPercentage();
            if (hud.m_healthFast != null) hud.m_healthFast.SetValue(health);
            if (hud.m_healthFastFriendly != null) hud.m_healthFastFriendly.SetValue(health);
            if (hud.m_healthSlow != null) hud.m_healthSlow.SetValue(health);
            if (hud.m_healthText != null) hud.m_healthText.text = Mathf.CeilToInt(kv.Key.GetHealth()).ToString();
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
