// Stands in for the game's ZoneSystem: the world's 64 m zones, global keys, location icons and ground height (a flat world).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    // Index of a zone sector in ZDOMan's sector grid.
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int m_index;

        public SectorIndex(int index)
        {
            m_index = index;
        }

        public bool Equals(SectorIndex other) { return m_index == other.m_index; }
        public override bool Equals(object obj) { return obj is SectorIndex && Equals((SectorIndex)obj); }
        public override int GetHashCode() { return m_index; }
    }

    // The save chunk of the portals, apart from the zones (ZDOMan.GetSaveClonePerChunk).
    public static readonly Vector2s ChunkPortal = new Vector2s(short.MaxValue, short.MaxValue);

    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    // A placed location (dungeon, altar, ...), shown on the map by its icon.
    public class LocationInstance
    {
        public string m_name;
        public string m_icon;
        public Vector3 m_position;
        public bool m_placed = true;
        // What the zone spawns there when it first loads (unplaced until then).
        public GameObject m_prefab;
    }

    public const float c_ZoneSize = 64f;

    public static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;

    // The land at y 0 (the top of the host's terrain, where the player starts), the sea level 2 m below it.
    public float m_waterLevel = -2f;
    public float m_groundHeight = 0f;
    public int m_activeArea = 2;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<string> m_globalKeys = new List<string>();
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    public HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        CreateLocalZones();
    }

    // ---- zones ----
    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    public bool IsZoneLoaded(Vector2s zone)
    {
        return m_loadedZones.Contains(zone);
    }

    // Loads the zones around the reference position; true when a zone was loaded this call.
    public bool CreateLocalZones()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                if (PokeLocalZone(new Vector2s(center.x + dx, center.y + dy))) return true;
        return false;
    }

    // Loads one zone if it is not yet loaded; true when it was loaded now. The locations not yet placed in it spawn.
    public bool PokeLocalZone(Vector2s zone)
    {
        if (!m_loadedZones.Add(zone)) return false;
        foreach (LocationInstance loc in m_locationInstances)
            if (!loc.m_placed && loc.m_prefab != null && GetZone(loc.m_position) == zone) SpawnLocation(loc);
        return true;
    }

    // The location's objects at its place; a dungeon among them builds its rooms.
    public void SpawnLocation(LocationInstance loc)
    {
        loc.m_placed = true;
        GameObject go = Instantiate(loc.m_prefab, loc.m_position, Quaternion.identity);
        foreach (DungeonGenerator dg in go.GetComponentsInChildren<DungeonGenerator>()) dg.Generate(SpawnMode.Full);
    }

    // ---- height (the world generator's: flat ground at m_groundHeight, the sea floor under the sea) ----
    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_groundHeight;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public float GetSolidHeight(Vector3 p)
    {
        return GetGroundHeight(p);
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    // ---- global keys: "name value", kept in lower case like the game ----
    public void SetGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        RemoveGlobalKey(key.Split(' ')[0]);
        m_globalKeys.Add(key);
    }

    public void SetGlobalKey(GlobalKeys key)
    {
        SetGlobalKey(key.ToString());
    }

    public bool GetGlobalKey(string name)
    {
        string value;
        return GetGlobalKey(name, out value);
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return GetGlobalKey(key.ToString());
    }

    public bool GetGlobalKey(string name, out string value)
    {
        string want = name.ToLowerInvariant();
        foreach (string key in m_globalKeys)
        {
            int space = key.IndexOf(' ');
            string keyName = space < 0 ? key : key.Substring(0, space);
            if (keyName != want) continue;
            value = space < 0 ? "" : key.Substring(space + 1);
            return true;
        }
        value = null;
        return false;
    }

    public void RemoveGlobalKey(string name)
    {
        string want = name.ToLowerInvariant().Split(' ')[0];
        m_globalKeys.RemoveAll(k => k.Split(' ')[0] == want);
    }

    public List<string> GetGlobalKeys()
    {
        return new List<string>(m_globalKeys);
    }

    // ---- locations ----
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance loc in m_locationInstances)
        {
            if (loc.m_name != name) continue;
            pos = loc.m_position;
            return true;
        }
        pos = Vector3.zero;
        return false;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance loc in m_locationInstances)
            if (loc.m_placed && !string.IsNullOrEmpty(loc.m_icon)) icons[loc.m_position] = loc.m_icon;
    }
}
