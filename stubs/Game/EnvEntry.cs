// Stand-in for the game's EnvEntry: a weighted environment in a biome's weather list.
using System;

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}
