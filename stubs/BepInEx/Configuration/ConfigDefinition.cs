// Stand-in for the loader's BepInEx.Configuration.ConfigDefinition: the section and key that name one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Null, padded or odd-character names pass here; BepInEx's constructor throws for them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode()
        {
            return ((Section ?? "").GetHashCode() * 397) ^ (Key ?? "").GetHashCode();
        }

        public override string ToString() { return Section + "." + Key; }
    }
}
