// Stand-in for the game's WorldGenerator: answers the biome and ground height of any point of the world.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;

    public WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    // The biome of the terrain tile at the point; open land counts as meadows.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(point);
        return biome != Heightmap.Biome.None ? biome : Heightmap.Biome.Meadows;
    }

    public float GetHeight(float x, float z)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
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
