// Stand-in for the game's biome environment setup: a biome and the environments it can have.
using System;
using System.Collections.Generic;

[Serializable]
public class BiomeSector
{
    public Heightmap.Biome Biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
