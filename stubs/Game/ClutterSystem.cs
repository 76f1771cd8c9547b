// Stand-in for the game's ClutterSystem: the grass and small plants drawn around the camera.
using System;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_distance = 40f;
    public float m_amountScale = 1f;

    public int m_builtPatches;

    public void ClearAll()
    {
        m_builtPatches = 0;
    }

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
