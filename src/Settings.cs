/*
 * Wraps BepInEx config entries in typed settings whose current value comes from one of three
 * places: a value pushed by a server, the entry's default, or the local config file. Each subclass
 * keeps a typed Value. Refresh recomputes it with that precedence and reports whether it changed,
 * while Effective exposes the same choice as a boxed object. Normalize coerces incoming objects to
 * the entry's type and range before they are stored. The remaining classes only hold data,
 * grouping these settings per crafting station, weapon, device and animal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Subclasses add a typed Value field that is first set from the local config entry in their
    /// constructor, so server values only take effect after the next Refresh.
    /// </summary>
    internal abstract class Setting
    {
        internal readonly ConfigEntryBase Entry;
        /// <summary>
        /// Section and key joined by a slash, so equal key names in different sections stay
        /// distinct.
        /// </summary>
        internal readonly string Key;
        internal readonly string NameKey;
        internal readonly string HelpKey;
        /// <summary>
        /// Only read when HasServerValue is set. Refresh also ignores it unless its runtime type
        /// matches the entry's type.
        /// </summary>
        internal object ServerValue;
        internal bool HasServerValue;
        /// <summary>
        /// A local-only setting never falls back to the default through UseDefault. Without a
        /// server value it reads its own config value.
        /// </summary>
        internal bool LocalOnly;
        internal bool WorldRule;
        /// <summary>
        /// Implementations return true only when Value was replaced by a different value, and false
        /// when the recomputed value matches.
        /// </summary>
        internal abstract bool Refresh();

        /// <summary>True when a remote client has no server value for a world rule and falls back to the default.</summary>
        protected bool UseDefault
        {
            get { return !HasServerValue && WorldRule && !LocalOnly && ConfigSync.IsRemoteClient; }
        }

        /// <summary>
        /// Length cap for text values in Normalize. Longer text keeps its first 2000 characters.
        /// </summary>
        internal int MaxText = 2000;

        protected Setting(ConfigEntryBase entry, string nameKey, string helpKey)
        {
            Entry = entry;
            Key = entry.Definition.Section + "/" + entry.Definition.Key;
            NameKey = nameKey;
            HelpKey = helpKey;
        }

        /// <summary>
        /// Same precedence as Refresh, but boxed and without type checks. A server value wins
        /// whenever present, then the default for remote clients on world rules, else the local
        /// config value.
        /// </summary>
        internal object Effective
        {
            get { return HasServerValue ? ServerValue : UseDefault ? Entry.DefaultValue : Entry.BoxedValue; }
        }

        /// <summary>The setting's default value.</summary>
        internal object Default
        {
            get { return Entry.DefaultValue; }
        }

        /// <summary>
        /// Uses invariant culture, so "1.5" converts the same on every locale. A boxed 3.5 sent to
        /// an int entry becomes 4, since Convert rounds half to even. Text that cannot convert,
        /// such as "abc" for an int, throws and yields the default through the catch.
        /// </summary>
        internal object Normalize(object value)
        {
            try
            {
                Type type = Entry.SettingType;
                object converted;
                if (type == typeof(bool)) converted = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                else if (type == typeof(int)) converted = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                else if (type == typeof(float)) converted = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                else
                {
                    // Every type other than bool, int and float is handled as text.
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    converted = text.Length > MaxText ? text.Substring(0, MaxText) : text;
                }
                AcceptableValueBase range = Entry.Description != null ? Entry.Description.AcceptableValues : null;
                // Out-of-range values are clamped rather than rejected: with a 0..100 range, 150
                // becomes 100.
                if (range != null && !range.IsValid(converted)) converted = range.Clamp(converted);
                // Checked after clamping, so a NaN or infinite float is replaced by the default
                // and never reaches the caller.
                if (type == typeof(float))
                {
                    float f = (float)converted;
                    if (float.IsNaN(f) || float.IsInfinity(f)) converted = Entry.DefaultValue;
                }
                return converted;
            }
            catch { return Entry.DefaultValue; }
        }

        /// <summary>
        /// Reads the lower bound of an int or float acceptable range. Entries with neither kind of
        /// range report 0 here and 100 from MaxValue.
        /// </summary>
        internal float MinValue
        {
            get
            {
                AcceptableValueBase range = Entry.Description != null ? Entry.Description.AcceptableValues : null;
                AcceptableValueRange<int> asInt = range as AcceptableValueRange<int>;
                if (asInt != null) return asInt.MinValue;
                AcceptableValueRange<float> asFloat = range as AcceptableValueRange<float>;
                return asFloat != null ? asFloat.MinValue : 0f;
            }
        }

        internal float MaxValue
        {
            get
            {
                AcceptableValueBase range = Entry.Description != null ? Entry.Description.AcceptableValues : null;
                AcceptableValueRange<int> asInt = range as AcceptableValueRange<int>;
                if (asInt != null) return asInt.MaxValue;
                AcceptableValueRange<float> asFloat = range as AcceptableValueRange<float>;
                return asFloat != null ? asFloat.MaxValue : 100f;
            }
        }
    }

    internal sealed class BoolSetting : Setting
    {
        internal bool Value;

        internal BoolSetting(ConfigEntry<bool> e, string nameKey, string helpKey) : base(e, nameKey, helpKey)
        {
            Value = e.Value;
        }

        internal override bool Refresh()
        {
            // A server value of the wrong type is skipped. Because UseDefault requires no server
            // value, that case falls through to the local config value.
            bool latest = HasServerValue && ServerValue is bool ? (bool)ServerValue : UseDefault ? (bool)Entry.DefaultValue : ((ConfigEntry<bool>)Entry).Value;
            if (latest == Value) return false;
            Value = latest;
            return true;
        }
    }

    internal sealed class IntSetting : Setting
    {
        internal int Value;
        internal readonly string Unit;

        internal IntSetting(ConfigEntry<int> e, string nameKey, string helpKey, string unit) : base(e, nameKey, helpKey)
        {
            Value = e.Value;
            // Unit is never null. A missing unit becomes the empty string.
            Unit = unit ?? "";
        }

        internal override bool Refresh()
        {
            int latest = HasServerValue && ServerValue is int ? (int)ServerValue : UseDefault ? (int)Entry.DefaultValue : ((ConfigEntry<int>)Entry).Value;
            if (latest == Value) return false;
            Value = latest;
            return true;
        }
    }

    internal sealed class FloatSetting : Setting
    {
        internal float Value;
        internal readonly string Unit;

        internal FloatSetting(ConfigEntry<float> e, string nameKey, string helpKey, string unit) : base(e, nameKey, helpKey)
        {
            Value = e.Value;
            Unit = unit ?? "";
        }

        internal override bool Refresh()
        {
            float latest = HasServerValue && ServerValue is float ? (float)ServerValue : UseDefault ? (float)Entry.DefaultValue : ((ConfigEntry<float>)Entry).Value;
            // Approximately ignores float noise, so a value that comes back with a tiny rounding
            // error does not count as a change.
            if (Mathf.Approximately(latest, Value)) return false;
            Value = latest;
            return true;
        }
    }

    internal sealed class KeySetting : Setting
    {
        internal KeyCode Value;
        private readonly KeyCode _fallback;

        internal KeySetting(ConfigEntry<string> e, string nameKey, string helpKey, KeyCode fallback) : base(e, nameKey, helpKey)
        {
            // Kept for Refresh, so a later unparsable name falls back to this key again.
            _fallback = fallback;
            Value = Parse(e.Value, fallback);
        }

        /// <summary>
        /// Trims and matches KeyCode names case-insensitively, so " space " gives KeyCode.Space.
        /// Null or empty text means unbound and yields None. Any name Enum.Parse rejects yields the
        /// fallback. Numeric text such as "32" is accepted by Enum.Parse and cast to KeyCode.
        /// </summary>
        internal static KeyCode Parse(string text, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(text)) return KeyCode.None;
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true); }
            catch { return fallback; }
        }

        internal override bool Refresh()
        {
            // Comparison happens after parsing, so two spellings of the same key, such as "f" and
            // "F", do not count as a change.
            string text = HasServerValue && ServerValue is string ? (string)ServerValue : UseDefault ? (string)Entry.DefaultValue : ((ConfigEntry<string>)Entry).Value;
            KeyCode latest = Parse(text, _fallback);
            if (latest == Value) return false;
            Value = latest;
            return true;
        }
    }

    internal sealed class TextSetting : Setting
    {
        internal string Value;

        internal TextSetting(ConfigEntry<string> e, string nameKey, string helpKey) : base(e, nameKey, helpKey)
        {
            // Null config text is stored as the empty string, so Value is never null.
            Value = e.Value ?? "";
        }

        internal override bool Refresh()
        {
            string latest = HasServerValue && ServerValue is string ? (string)ServerValue : UseDefault ? (string)Entry.DefaultValue : ((ConfigEntry<string>)Entry).Value;
            // Normalizing null here also makes a null entry compare equal to an empty Value, so it
            // reports no change.
            latest = latest ?? "";
            if (latest == Value) return false;
            Value = latest;
            return true;
        }
    }

    internal sealed class AnimalCandidate
    {
        internal string Prefab;
        internal string Title;
        internal bool CanBreed;
        internal bool Native;
        internal bool NoAI;
    }

    /// <summary>One crafting station's menu settings.</summary>
    internal sealed class StationDef
    {
        internal string Id;
        internal string Prefab;
        internal string NameKey;
        internal bool HasOutput;
        internal BoolSetting Enabled;
        internal IntSetting MaxOre;
        internal IntSetting MaxFuel;
        internal FloatSetting Range;
        internal BoolSetting StoreOutput;
        internal IntSetting Speed;
        internal BoolSetting ShowTime;
        internal BoolSetting IgnoreWind;
        internal BoolSetting InfiniteFuel;
        internal string GameName;
        internal BoolSetting OnlyDeepNorth;
    }

    /// <summary>One bow's or one launcher's archery settings.</summary>
    internal sealed class ArcheryDef
    {
        internal bool IsBow;
        internal Skills.SkillType Skill;
        internal IntSetting Velocity;
        internal IntSetting Accuracy;
        internal IntSetting Gravity;
        internal IntSetting Speed;
        internal IntSetting Recoil;
        internal IntSetting ZoomAmount;
        internal IntSetting Retrieve;
        internal IntSetting Sneak;
        internal IntSetting CritChance;
        internal IntSetting CritDamage;
        internal BoolSetting Run;
        internal BoolSetting Zoom;
        internal BoolSetting Cancel;
        internal BoolSetting Cycle;
        internal KeySetting ZoomKey;
        internal KeySetting CancelKey;
        internal KeySetting CycleKey;
    }

    internal sealed class DeviceDef
    {
        internal DeviceKind Kind;
        internal string Id;
        internal string IconPrefab;
        internal string NameKey;
        internal string IntroKey;
        internal BoolSetting Enabled;
        internal BoolSetting InfiniteFuel;
        internal IntSetting MaxFuel;
        internal IntSetting MaxAmmo;
        internal IntSetting Capacity;
        internal BoolSetting Friendly;
        internal BoolSetting Fill;
        internal BoolSetting StoreOutput;
        internal FloatSetting Range;
        internal IntSetting Speed;
        internal BoolSetting ShowTime;
        internal string GameName;
        internal BoolSetting OnlyDeepNorth;
    }

    /// <summary>
    /// CanBreed, Active and Native start true, so a definition that never sets them counts as
    /// breedable, active and native.
    /// </summary>
    internal sealed class AnimalDef
    {
        internal string Id;
        internal string Prefab;
        internal string Young;
        internal string NameKey;
        internal string IconPrefab;
        /// <summary>
        /// Room for six alternative icon names is reserved. The reference is readonly, but the list
        /// contents can still change.
        /// </summary>
        internal readonly List<string> IconAlt = new List<string>(6);
        internal bool Extra;
        internal bool CanBreed = true;
        internal bool Active = true;
        internal bool Native = true;
        internal BoolSetting Feed;
        internal FloatSetting FeedRange;
        internal BoolSetting SkipPregnancy;
        internal BoolSetting NoCrowd;
        internal IntSetting MaxServer;
        internal IntSetting MaxRange;
        internal FloatSetting LimitRange;
        internal bool NoAI;
        internal BoolSetting AllowTame;
        internal BoolSetting AllowBreed;
        internal BoolSetting BlockBreed;
        internal TextSetting Foods;
        internal bool Captured;
        internal List<ItemDrop> OrigConsume;
        internal float OrigConsumeRange;
        internal float OrigSearchRange;
        internal float OrigSearchInterval;
        internal bool AddedTameable;
        internal bool AddedProcreation;
        internal IntSetting GrowSpeed;
        internal IntSetting EggSpeed;
        internal IntSetting TameSpeed;
        internal IntSetting FoodSpeed;
    }
}
