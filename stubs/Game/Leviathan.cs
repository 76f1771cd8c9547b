// Stand-in for the game's Leviathan: the giant sea creature that can be mined until it dives.
using System;
using UnityEngine;

public class Leviathan : MonoBehaviour
{
    public float m_hitsToDive = 5f;

    public ZNetView m_nview;
    public MineRock5 m_mineRock;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_mineRock = GetComponent<MineRock5>();
    }
}
