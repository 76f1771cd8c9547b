// Stand-in for the game's TerrainOp: a terrain change (level, raise, dig, paint) a piece makes when placed.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();
}
