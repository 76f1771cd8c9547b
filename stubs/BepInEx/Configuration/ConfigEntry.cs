// Stand-in for the loader's BepInEx.Configuration.ConfigEntryBase and ConfigEntry<T>: one bound setting of a ConfigFile.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Acceptable values made for another type pass unchecked here; BepInEx's constructor
        /// throws ArgumentException for them.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        private string _comment;
        /// <summary>The comment lines the file shows above the setting: its description as "## " lines, its type, default and acceptable values.</summary>
        internal string Comment
        {
            get
            {
                if (_comment != null) return _comment;
                var sb = new System.Text.StringBuilder();
                foreach (string line in Description.Description.Split('\n'))
                    sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(TomlText.ToText(DefaultValue, SettingType)).Append('\n');
                if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
                return _comment = sb.ToString();
            }
        }

        public string GetSerializedValue()
        {
            return TomlText.ToText(BoxedValue, SettingType);
        }

        /// <summary>Text that does not convert to the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.FromText(value, SettingType); }
            catch (Exception e)
            {
                System.Console.WriteLine("[Warning: BepInEx] Config value of " + Definition + " could not be read (" + value + "): " + e.Message);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>
    /// Unlike BepInEx's ConfigEntry&lt;T&gt;, this stub has no SettingChanged event of its own, so
    /// changes are seen only through the file's event.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>Setting a different value clamps it, raises the file's SettingChanged and saves when SaveOnConfigSet.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
