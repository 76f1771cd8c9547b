// Stand-in for the game's LocationProxy: the networked object that spawns a location's contents.
using System;
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
    public GameObject m_instance;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
