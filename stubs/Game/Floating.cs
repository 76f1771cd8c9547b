// Stand-in for the game's Floating: things that float, and the liquid level lookups they use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    /// <summary>The water surface height at a point: the highest water volume under it, else the sea level.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        return GetLiquidLevel(p, 1f, LiquidType.Water);
    }

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}
