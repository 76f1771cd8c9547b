// Stand-in for the game's Location: a placed world location (village, dungeon entrance...) and its area.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    public void Awake()
    {
        s_allLocations.Add(this);
    }

    public void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float r = buildCheck ? m_exteriorRadius : m_interiorRadius;
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.magnitude < r + radius;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        }
        return false;
    }
}
