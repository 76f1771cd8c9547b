// Stand-in for the game's Heightmap: one terrain tile, its biome and ground masks, and the biome flags.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;

    // Stand-in ground data the game computes from the world generator and terrain edits.
    public Biome m_biome = Biome.Meadows;
    public HashSet<Vector2i> m_cultivated = new HashSet<Vector2i>();
    public float m_vegetation = 1f;

    public bool IsDistantLod { get { return m_isDistantLod; } }

    public void Awake()
    {
        s_heightmaps.Add(this);
        RebuildCollisionMesh();
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>
    /// Builds no collider here, unlike the game; it only drops cultivated cells more than m_width
    /// cells from the origin.
    /// </summary>
    public void RebuildCollisionMesh()
    {
        m_cultivated.RemoveWhere(c => Mathf.Abs(c.x) > m_width || Mathf.Abs(c.y) > m_width);
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (!hm.m_isDistantLod && hm.IsPointInside(point)) return hm;
        }
        return null;
    }

    // Where no tile lies, the world generator's biome (the game has a tile everywhere near the player).
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        if (hm != null) return hm.GetBiome(point, 0.02f, false);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>
    /// One biome for the whole tile here, ignoring the point and ocean arguments; the game's tiles
    /// can mix biomes.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return m_biome;
    }

    private Vector2i Cell(Vector3 point)
    {
        Vector3 local = point - transform.position;
        return new Vector2i(Mathf.FloorToInt(local.x / m_scale), Mathf.FloorToInt(local.z / m_scale));
    }

    public bool IsCultivated(Vector3 point) { return m_cultivated.Contains(Cell(point)); }

    public float GetCultivationMask(Vector3 point) { return IsCultivated(point) ? 1f : 0f; }

    public float GetVegetationMask(Vector3 point) { return m_vegetation; }
}
