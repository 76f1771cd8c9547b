// Stand-in for the game's DungeonGenerator: builds a dungeon's rooms inside its zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public int m_minRooms = 3;
    public int m_maxRooms = 20;
    public List<string> m_requiredRooms = new List<string>();
    public int m_minRequiredRooms;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public Vector3 m_originalPosition;

    public ZNetView m_nview;
    public List<string> m_placedRooms = new List<string>();

    // A dungeon the scene builds again from its ZDO puts back the rooms it was built with.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_originalPosition = transform.position;
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("rooms") > 0) Load();
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt("rooms");
        for (int i = 0; i < count; i++) m_placedRooms.Add(zdo.GetString("room" + i));
        PlaceRooms();
    }

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        // Rooms of an earlier build go first.
        foreach (Room room in GetComponentsInChildren<Room>(true)) DestroyImmediate(room.gameObject);
        m_placedRooms.Clear();
        int seed = (int)transform.position.x * 10000 + (int)transform.position.z;
        GenerateRooms(mode, seed);
    }

    /// <summary>Places the required rooms first, then plain rooms up to a seeded count between min and max, each a
    /// child object named after its room; the ZDO keeps their names.</summary>
    public void GenerateRooms(ZoneSystem.SpawnMode mode, int seed)
    {
        System.Random random = new System.Random(seed);
        int count = random.Next(m_minRooms, m_maxRooms + 1);
        int required = Mathf.Min(m_minRequiredRooms, m_requiredRooms.Count);
        for (int i = 0; i < required; i++) m_placedRooms.Add(m_requiredRooms[i]);
        while (m_placedRooms.Count < count) m_placedRooms.Add("room" + m_placedRooms.Count);
        PlaceRooms();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("rooms", m_placedRooms.Count);
        for (int i = 0; i < m_placedRooms.Count; i++) m_nview.GetZDO().Set("room" + i, m_placedRooms[i]);
    }

    private void PlaceRooms()
    {
        foreach (string name in m_placedRooms)
        {
            GameObject room = new GameObject(name);
            room.transform.SetParent(transform);
            room.transform.position = transform.position;
            room.AddComponent<Room>();
        }
    }
}
