// Stand-in for the game's Beacon: an object findable from a distance (the wishbone's targets).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Beacon : MonoBehaviour
{
    public static List<Beacon> m_instances = new List<Beacon>();

    public float m_range = 20f;

    public void Awake()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }
}
