// Stand-in for the game's Fish: a fish swimming in the water (one that can be picked up once caught).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public void OnEnable()
    {
        Instances.Add(this);
    }

    public void OnDisable()
    {
        Instances.Remove(this);
    }
}
