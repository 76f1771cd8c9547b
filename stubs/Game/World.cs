// Stand-in for the game's World: a world's name, id and save file.
using System.IO;
using UnityEngine;

public class World
{
    public string m_name = "";
    public long m_uid;

    public string GetDBPath()
    {
        return Path.Combine(Application.persistentDataPath, "worlds", m_name + ".db");
    }
}
