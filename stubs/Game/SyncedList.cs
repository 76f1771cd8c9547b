// Stand-in for the game's SyncedList: a list of ids (admins, banned, permitted) kept in a text file, one a line.
using System.Collections.Generic;
using System.IO;

public class SyncedList
{
    public class FileLocation
    {
        public string m_path;
    }

    // Private as in the game: the plug-in looks it up as a non-public field.
    private FileLocation m_fileLocation;
    public List<string> m_list = new List<string>();

    // A list held in memory only.
    public SyncedList()
    {
    }

    public SyncedList(string path, string defaultFileComment)
    {
        m_fileLocation = new FileLocation { m_path = path };
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string id = line.Trim();
                if (id.Length > 0 && !id.StartsWith("//")) m_list.Add(id);
            }
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, "// " + defaultFileComment + "\n");
        }
    }

    public List<string> GetList()
    {
        return m_list;
    }

    public int Count()
    {
        return m_list.Count;
    }

    public bool Contains(string s)
    {
        return m_list.Contains(s);
    }

    public void Add(string s)
    {
        if (m_list.Contains(s)) return;
        m_list.Add(s);
        Save();
    }

    public void Remove(string s)
    {
        if (m_list.Remove(s)) Save();
    }

    public void Save()
    {
        if (m_fileLocation != null) File.WriteAllLines(m_fileLocation.m_path, m_list);
    }
}
