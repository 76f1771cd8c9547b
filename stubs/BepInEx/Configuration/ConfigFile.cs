// Stand-in for the loader's BepInEx.Configuration.ConfigFile: binds settings and writes and reads back its .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet); they are written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _quiet;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>A setting bound twice returns the first entry; a value the file already holds replaces the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is bound here, failing only later in conversion; BepInEx's Bind throws
            // ArgumentException for a type its converter does not support.
            var configDefinition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(configDefinition, out existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            string text;
            if (_orphans.TryGetValue(configDefinition, out text))
            {
                _orphans.Remove(configDefinition);
                _quiet = true;
                try { entry.SetSerializedValue(text); }
                finally { _quiet = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values (raising SettingChanged where they change), the rest is kept for Save.</summary>
        public void Reload()
        {
            // Raises no ConfigReloaded event when done, unlike BepInEx's Reload, which does after
            // applying the values.
            string section = "";
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
            }
            _orphans.Clear();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in read)
                {
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(pair.Key, out entry)) entry.SetSerializedValue(pair.Value);
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        /// <summary>Writes every setting, grouped by section: its description as "## " lines, then "Key = Value".</summary>
        public void Save()
        {
            // Sections are written in the order their first setting appears here; BepInEx's Save
            // sorts them by name.
            var order = new List<string>();
            var sections = new Dictionary<string, StringBuilder>();
            foreach (ConfigEntryBase e in _entries.Values)
                SectionText(e.Definition.Section, order, sections).Append(e.Comment).Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            foreach (KeyValuePair<ConfigDefinition, string> o in _orphans)
                SectionText(o.Key.Section, order, sections).Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            var text = new StringBuilder();
            foreach (string s in order) text.Append('[').Append(s).Append("]\n\n").Append(sections[s]);
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static StringBuilder SectionText(string section, List<string> order, Dictionary<string, StringBuilder> sections)
        {
            StringBuilder sb;
            if (!sections.TryGetValue(section, out sb))
            {
                sb = new StringBuilder();
                sections[section] = sb;
                order.Add(section);
            }
            return sb;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_quiet) return;
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (handler != null) handler(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
