// Stand-in for the game's Game: the running session (profile, saving, respawn, world rates).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_enemyLevelUpRate = 1f;
    public static float m_resourceRate = 1f;
    public static float m_eventRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_eitrRate = 1f;
    public static float m_foodRate = 1f;
    public static float m_carryWeightRate = 1f;
    public static float m_durabilityRate = 1f;
    public static int m_worldLevel;

    public float m_healthScalePerPlayer = 0.3f;
    public float m_damageScalePerPlayer = 0.04f;
    public int m_difficultyScaleMaxPlayers = 5;
    public float m_difficultyScaleRange = 200f;
    public float m_saveTimer;
    public float m_saveInterval = 1800f;
    public float m_connectPortalsTimer;
    public GameObject m_playerPrefab;
    public List<int> PortalPrefabHash = new List<int>();

    public PlayerProfile m_playerProfile;
    public DateTime m_lastCollectResources = DateTime.Now;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public bool m_requestRespawn;
    public bool m_inIntro;
    public bool m_sleeping;
    public static bool m_paused;

    public void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = new PlayerProfile("player", FileHelpers.FileSource.Local);
    }

    public void Start()
    {
        UpdateWorldRates();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateSaving(dt);
        UpdateRespawn(dt);
        UpdateSleeping();
        CollectResourcesCheckPeriodic();
        UpdatePortalConnections(dt);
    }

    // On the server the portals are paired by tag every five seconds.
    public void UpdatePortalConnections(float dt)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_connectPortalsTimer += dt;
        if (m_connectPortalsTimer < 5f) return;
        m_connectPortalsTimer = 0f;
        ConnectPortals();
    }

    // On the server: once every player lies in bed when sleeping is allowed, the night is skipped to morning; when the
    // skip ends, the local sleeper gets up.
    public void UpdateSleeping()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) return;
        if (m_sleeping)
        {
            if (EnvMan.instance.m_skipTime) return;
            m_sleeping = false;
            if (Player.m_localPlayer != null && Player.m_localPlayer.InBed()) Player.m_localPlayer.AttachStop();
        }
        else if (EnvMan.CanSleep() && EverybodyIsTryingToSleep())
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
        }
    }

    public static bool IsPaused() { return m_paused; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    /// <summary>Reads the world's rate modifiers; the plain world has none, so all stay at one.</summary>
    public void UpdateWorldRates()
    {
        m_playerDamageRate = 1f;
        m_enemyDamageRate = 1f;
        m_enemyLevelUpRate = 1f;
        m_resourceRate = 1f;
        m_eventRate = 1f;
        m_staminaRate = 1f;
        m_moveStaminaRate = 1f;
        m_staminaRegenRate = 1f;
        m_eitrRate = 1f;
        m_foodRate = 1f;
        m_carryWeightRate = 1f;
        m_durabilityRate = 1f;
    }

    public int ScaleDrops(ItemDrop.ItemData item, int amount)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material) return amount;
        return Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
    }

    public int ScaleDrops(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null ? ScaleDrops(drop.m_itemData, amount) : amount;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool cheated = false)
    {
        if (m_playerProfile != null && !cheated) m_playerProfile.IncrementStat(stat, amount);
    }

    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(false, false);
        if (ZNet.instance != null) ZNet.instance.Save(false);
    }

    /// <summary>
    /// Both flags are ignored in this stub; in the game, a true setLogoutPoint also stores the
    /// player's position as the logout point.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc = false)
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (Minimap.instance != null) Minimap.instance.SaveMapData();
        m_playerProfile.Save();
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true, false);
        // Only saves and logs here; the game's logout also shuts the network session down and,
        // when asked, returns to the start scene.
        Debug.Log("Logout");
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
        m_respawnAfterDeath = afterDeath;
    }

    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        // The dead body is saved and taken away before the new player comes.
        if (Player.m_localPlayer != null && Player.m_localPlayer.IsDead())
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
            ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
        }
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        SpawnPlayer(point, !usedLogoutPoint && !m_respawnAfterDeath);
        // The arrival shout.
        if (Chat.instance != null) Chat.instance.SendText(Talker.Type.Shout, "$text_player_arrived");
        CollectResourcesCheck();
    }

    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        point = Vector3.zero;
        if (m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
            return true;
        }
        // The logout point is for a fresh start only, not for a respawn after a death.
        if (!m_respawnAfterDeath && m_playerProfile != null && m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
        }
        // dt is unused and this never returns false in the stub; the game's version keeps waiting
        // here until the area around the point has loaded.
        return true;
    }

    public Player SpawnPlayer(Vector3 spawnPoint, bool spawnValkyrie)
    {
        if (Player.m_localPlayer == null)
        {
            GameObject go = m_playerPrefab != null ? Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity) : new GameObject("Player");
            Player player = go.GetComponent<Player>();
            if (player == null) player = go.AddComponent<Player>();
            Player.m_localPlayer = player;
            player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
            m_playerProfile.LoadPlayerData(player);
        }
        Player.m_localPlayer.transform.position = spawnPoint;
        Player.m_localPlayer.OnSpawned(spawnValkyrie);
        if (spawnValkyrie) ShowIntro();
        return Player.m_localPlayer;
    }

    public void ShowIntro()
    {
        m_inIntro = true;
    }

    public bool InIntro(bool includeValkyrie = true) { return m_inIntro; }

    public void SkipIntro() { m_inIntro = false; }

    public void CollectResourcesCheckPeriodic()
    {
        if ((DateTime.Now - m_lastCollectResources).TotalSeconds > 600.0) CollectResourcesCheck();
    }

    public void CollectResourcesCheck()
    {
        m_lastCollectResources = DateTime.Now;
        GC.Collect();
    }

    public bool EverybodyIsTryingToSleep()
    {
        List<ZDO> players = ZNet.instance != null ? ZNet.instance.GetAllCharacterZDOS() : new List<ZDO>();
        if (players.Count == 0) return false;
        foreach (ZDO zdo in players)
        {
            if (!zdo.GetBool(ZDOVars.s_inBed, false)) return false;
        }
        return true;
    }

    /// <summary>Pairs each unpaired portal with the other one of the same tag; one without a valid network view
    /// (destroyed in this frame, the placement ghost) is left out.</summary>
    public void ConnectPortals()
    {
        // Only portal objects loaded in the scene are found here; the game pairs portals through
        // their stored ZDOs, loaded or not.
        List<TeleportWorld> portals = new List<TeleportWorld>(FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None));
        portals.RemoveAll(p => p.m_nview == null || !p.m_nview.IsValid());
        foreach (TeleportWorld a in portals)
        {
            if (a.HaveTarget()) continue;
            foreach (TeleportWorld b in portals)
            {
                if (b == a || b.HaveTarget() || b.GetText() != a.GetText()) continue;
                a.SetTarget(b);
                b.SetTarget(a);
                break;
            }
        }
    }
}
