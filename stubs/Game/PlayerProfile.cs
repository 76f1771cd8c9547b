// Stand-in for the game's PlayerProfile: the character file (.fch), with the player's saved state and per-world points and map.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PlayerProfile
{
    public class WorldPlayerData
    {
        public Vector3 m_spawnPoint;
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_deathPoint;
        public bool m_haveDeathPoint;
        public byte[] m_mapData;
    }

    public static bool s_bypassCheatChecks;

    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource;
    public string m_playerName = "";
    public long m_playerID;
    public bool m_usedCheats;
    public byte[] m_playerData;
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = filename;
        m_playerID = System.Math.Abs(filename.GetStableHashCode()) + 1L;
    }

    public string GetName() { return m_playerName; }

    public long GetPlayerID() { return m_playerID; }

    public string GetPath()
    {
        return Path.Combine(Application.persistentDataPath, "characters", m_filename + ".fch");
    }

    public bool Load() { return LoadPlayerFromDisk(); }

    public bool Save() { return SavePlayerToDisk(); }

    public bool SavePlayerToDisk()
    {
        // The game's own save writes a version number first and checks it on load. This stub
        // writes none, so its file holds only these fields in this order, and LoadPlayerFromDisk
        // must read them back in exactly the same order.
        ZPackage pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_usedCheats);
        pkg.Write(m_worldData.Count);
        foreach (KeyValuePair<long, WorldPlayerData> world in m_worldData)
        {
            pkg.Write(world.Key);
            pkg.Write(world.Value.m_haveCustomSpawnPoint);
            pkg.Write(world.Value.m_spawnPoint);
            pkg.Write(world.Value.m_haveLogoutPoint);
            pkg.Write(world.Value.m_logoutPoint);
            pkg.Write(world.Value.m_haveDeathPoint);
            pkg.Write(world.Value.m_deathPoint);
            pkg.Write(world.Value.m_mapData ?? new byte[0]);
        }
        pkg.Write(m_playerStats.Count);
        foreach (KeyValuePair<PlayerStatType, float> stat in m_playerStats)
        {
            pkg.Write((int)stat.Key);
            pkg.Write(stat.Value);
        }
        pkg.Write(m_playerData ?? new byte[0]);
        byte[] data = pkg.GetArray();
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        using (BinaryWriter writer = new BinaryWriter(File.Create(GetPath())))
        {
            writer.Write(data);
        }
        return true;
    }

    public bool LoadPlayerFromDisk()
    {
        ZPackage pkg = LoadPlayerDataFromDisk();
        if (pkg == null) return false;
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_usedCheats = pkg.ReadBool();
        m_worldData.Clear();
        int worlds = pkg.ReadInt();
        for (int i = 0; i < worlds; i++)
        {
            long uid = pkg.ReadLong();
            WorldPlayerData data = new WorldPlayerData();
            data.m_haveCustomSpawnPoint = pkg.ReadBool();
            data.m_spawnPoint = pkg.ReadVector3();
            data.m_haveLogoutPoint = pkg.ReadBool();
            data.m_logoutPoint = pkg.ReadVector3();
            data.m_haveDeathPoint = pkg.ReadBool();
            data.m_deathPoint = pkg.ReadVector3();
            data.m_mapData = pkg.ReadByteArray();
            m_worldData[uid] = data;
        }
        m_playerStats.Clear();
        int stats = pkg.ReadInt();
        for (int i = 0; i < stats; i++) m_playerStats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
        m_playerData = pkg.ReadByteArray();
        return true;
    }

    public ZPackage LoadPlayerDataFromDisk()
    {
        if (!File.Exists(GetPath())) return null;
        return new ZPackage(File.ReadAllBytes(GetPath()));
    }

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        m_playerName = player.GetPlayerName();
        m_playerID = player.GetPlayerID();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null && m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }

    // The data of the world the player is in now.
    public WorldPlayerData GetWorldData()
    {
        long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        WorldPlayerData data;
        if (!m_worldData.TryGetValue(uid, out data))
        {
            data = new WorldPlayerData();
            m_worldData[uid] = data;
        }
        return data;
    }

    public bool HaveCustomSpawnPoint() { return GetWorldData().m_haveCustomSpawnPoint; }

    public Vector3 GetCustomSpawnPoint() { return GetWorldData().m_spawnPoint; }

    public bool HaveLogoutPoint() { return GetWorldData().m_haveLogoutPoint; }

    public Vector3 GetLogoutPoint() { return GetWorldData().m_logoutPoint; }

    public void SetLogoutPoint(Vector3 point)
    {
        GetWorldData().m_logoutPoint = point;
        GetWorldData().m_haveLogoutPoint = true;
    }

    public void SetDeathPoint(Vector3 point)
    {
        GetWorldData().m_deathPoint = point;
        GetWorldData().m_haveDeathPoint = true;
    }

    public void SetMapData(byte[] data) { GetWorldData().m_mapData = data; }

    public byte[] GetMapData() { return GetWorldData().m_mapData; }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        float value;
        m_playerStats.TryGetValue(stat, out value);
        m_playerStats[stat] = value + amount;
    }

    public void IncrementStatBuildPiecePlaced(string pieceName, float amount, bool cheated)
    {
        if (cheated) return;
        IncrementStat(PlayerStatType.Builds, amount);
    }
}
