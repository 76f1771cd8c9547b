// Stand-in for the game's WorldGenerator: answers the biome and ground height of any point of the world: flat land,
// and one sea east of the start.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;

    // Stand-in world shape: the sea, a square of open deep water (centre and half its side).
    public Vector3 m_seaCenter = new Vector3(600f, 0f, 0f);
    public float m_seaHalfSize = 350f;

    public WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    // The biome of the terrain tile at the point; elsewhere the sea is ocean and open land counts as meadows.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap hm = Heightmap.FindHeightmap(point);
        if (hm != null) return hm.GetBiome(point);
        return InSea(point.x, point.z) ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }

    // The land lies at the zone system's ground height, the sea floor 40 m under the water.
    public float GetHeight(float x, float z)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return 0f;
        return InSea(x, z) ? zones.m_waterLevel - 40f : zones.m_groundHeight;
    }

    private bool InSea(float x, float z)
    {
        return Mathf.Abs(x - m_seaCenter.x) <= m_seaHalfSize && Mathf.Abs(z - m_seaCenter.z) <= m_seaHalfSize;
    }

    public static bool IsAshlands(float x, float z)
    {
        return instance != null && instance.GetBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.AshLands;
    }

    public static float GetAshlandsOceanGradient(float x, float z)
    {
        return IsAshlands(x, z) ? 1f : -1f;
    }
}
