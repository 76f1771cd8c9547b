/*
 * Wraps BepInEx config entries as typed settings whose value can be replaced by a server-supplied
 * one. Each setting keeps a cached typed Value. Refresh recomputes that value in order of
 * precedence: a server value of the right type first, then the entry default for world rules on a
 * remote client that has no server value, then the local entry. Refresh returns true only when the
 * cached value changed, so HasServerValue and ServerValue must be set before calling it. Normalize
 * turns loose incoming values into the entry's type and range. The station, device and animal
 * definition classes group these settings per kind of game object.
 */
using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    // ============================================================
    //  Settings
    // ============================================================
    internal abstract class Setting
    {
        /// <summary>
        /// The untyped entry; each subclass casts it back to the ConfigEntry&lt;T&gt; type its
        /// constructor accepted, so that cast only holds for entries created through that subclass.
        /// </summary>
        internal readonly ConfigEntryBase Entry;
        internal readonly string Key;
        internal readonly string NameKey;
        internal readonly string HelpKey;
        /// <summary>
        /// HasServerValue, not a null check on ServerValue, decides whether a server value is in
        /// force.
        /// </summary>
        internal object ServerValue;
        internal bool HasServerValue;
        // Local-only settings never follow a world rule, even with the rules on.
        internal bool LocalOnly;
        // Part of the shared rules. Off = this client uses its own value.
        internal bool WorldRule;

        protected Setting(ConfigEntryBase entry, string nameKey,
            string helpKey)
        {
            Entry = entry;
            // Joins section and key with a slash, e.g. section "Stations" and key "Speed" give
            // "Stations/Speed".
            Key = entry.Definition.Section + "/" + entry.Definition.Key;
            NameKey = nameKey;
            HelpKey = helpKey;
        }

        // A remote client without the server's value falls back to the
        // default for world rules rather than its own setting.
        protected bool UseDefault
        {
            get
            {
                // All four conditions must hold. A local-only setting, a setting that is not a
                // world rule, or a host that is not a remote client always reads its own entry.
                return !HasServerValue && WorldRule && !LocalOnly
                    && ConfigSync.IsRemoteClient;
            }
        }

        // The current rule value, whatever the server or settings say.
        internal object Effective
        {
            get
            {
                // Returns ServerValue whatever its type, while each Refresh also requires the
                // server value to match the setting's type.
                if (HasServerValue) return ServerValue;
                return UseDefault ? Entry.DefaultValue : Entry.BoxedValue;
            }
        }

        internal object Default { get { return Entry.DefaultValue; } }

        /// <summary>
        /// Converts to the entry's type and then clamps to its acceptable values. For example, an
        /// int entry ranged 0..100 given "250" converts to 250 and clamps to 100. Non-numeric text
        /// such as "abc" for an int throws inside the try and yields the default.
        /// </summary>
        internal object Normalize(object value)
        {
            // Untrusted network metadata: convert and clamp without letting a
            // malformed remote value throw into the caller.
            try
            {
                object result;
                Type t = Entry.SettingType;
                if (t == typeof(bool))
                    result = Convert.ToBoolean(value,
                        CultureInfo.InvariantCulture);
                else if (t == typeof(int))
                    result = Convert.ToInt32(value,
                        CultureInfo.InvariantCulture);
                else if (t == typeof(float))
                    result = Convert.ToSingle(value,
                        CultureInfo.InvariantCulture);
                else
                {
                    // Any type other than bool, int or float is treated as text; a null value
                    // becomes an empty string.
                    string s = Convert.ToString(value,
                        CultureInfo.InvariantCulture) ?? "";
                    // Text is capped at 2000 characters, so a 5000-character value keeps only its
                    // first 2000.
                    result = s.Length > 2000 ? s.Substring(0, 2000) : s;
                }

                AcceptableValueBase acceptable =
                    Entry.Description != null
                        ? Entry.Description.AcceptableValues
                        : null;
                // Clamps only when the value fails validation, so in-range values pass through
                // unchanged.
                if (acceptable != null && !acceptable.IsValid(result))
                    result = acceptable.Clamp(result);
                if (t == typeof(float))
                {
                    float f = (float)result;
                    // NaN or infinity never reaches the caller; the entry default replaces it.
                    if (float.IsNaN(f) || float.IsInfinity(f))
                        result = Entry.DefaultValue;
                }
                return result;
            }
            catch
            {
                // Any exception from conversion, clamping or the float cast falls back to the
                // entry default.
                return Entry.DefaultValue;
            }
        }

        /// <summary>
        /// Reads the minimum from an int or float range and returns it as a float; entries with no
        /// such range report 0.
        /// </summary>
        internal float MinValue
        {
            get
            {
                AcceptableValueBase a = Entry.Description != null
                    ? Entry.Description.AcceptableValues : null;
                AcceptableValueRange<int> i = a as AcceptableValueRange<int>;
                if (i != null) return i.MinValue;
                AcceptableValueRange<float> f = a as AcceptableValueRange<float>;
                if (f != null) return f.MinValue;
                return 0f;
            }
        }

        /// <summary>
        /// Same lookup as MinValue for the maximum; entries with no int or float range report 100.
        /// </summary>
        internal float MaxValue
        {
            get
            {
                AcceptableValueBase a = Entry.Description != null
                    ? Entry.Description.AcceptableValues : null;
                AcceptableValueRange<int> i = a as AcceptableValueRange<int>;
                if (i != null) return i.MaxValue;
                AcceptableValueRange<float> f = a as AcceptableValueRange<float>;
                if (f != null) return f.MaxValue;
                return 100f;
            }
        }

        /// <summary>
        /// Must recompute Value from the current source and return true only when it differs from
        /// the cached one.
        /// </summary>
        internal abstract bool Refresh();
    }

    internal sealed class BoolSetting : Setting
    {
        internal bool Value;

        internal BoolSetting(ConfigEntry<bool> e, string n, string h)
            : base(e, n, h)
        {
            Value = e.Value;
        }

        internal override bool Refresh()
        {
            // A server value of the wrong type is ignored, and the default or local entry is used
            // instead.
            bool v = HasServerValue && ServerValue is bool
                ? (bool)ServerValue
                : UseDefault
                    ? (bool)Entry.DefaultValue
                    : ((ConfigEntry<bool>)Entry).Value;
            if (v == Value) return false;
            Value = v;
            return true;
        }
    }

    internal sealed class IntSetting : Setting
    {
        internal int Value;
        internal readonly string Unit;

        internal IntSetting(ConfigEntry<int> e, string n, string h, string unit)
            : base(e, n, h)
        {
            Value = e.Value;
            Unit = unit ?? "";
        }

        internal override bool Refresh()
        {
            int v = HasServerValue && ServerValue is int
                ? (int)ServerValue
                : UseDefault
                    ? (int)Entry.DefaultValue
                    : ((ConfigEntry<int>)Entry).Value;
            if (v == Value) return false;
            Value = v;
            return true;
        }
    }

    internal sealed class FloatSetting : Setting
    {
        internal float Value;
        internal readonly string Unit;

        internal FloatSetting(ConfigEntry<float> e, string n, string h,
            string unit)
            : base(e, n, h)
        {
            Value = e.Value;
            Unit = unit ?? "";
        }

        internal override bool Refresh()
        {
            float v = HasServerValue && ServerValue is float
                ? (float)ServerValue
                : UseDefault
                    ? (float)Entry.DefaultValue
                    : ((ConfigEntry<float>)Entry).Value;
            // Approximate comparison keeps tiny float differences from counting as a change.
            if (Mathf.Approximately(v, Value)) return false;
            Value = v;
            return true;
        }
    }

    internal sealed class KeySetting : Setting
    {
        internal KeyCode Value;
        private readonly KeyCode _fallback;

        internal KeySetting(ConfigEntry<string> e, string n, string h,
            KeyCode fallback)
            : base(e, n, h)
        {
            _fallback = fallback;
            // The initial value goes through Parse, so an empty entry starts as KeyCode.None.
            Value = Parse(e.Value, fallback);
        }

        /// <summary>
        /// Empty or null text gives KeyCode.None, not the fallback, so a cleared entry means no
        /// key. Text is trimmed and matched case-insensitively, e.g. " f1 " parses as F1. Any text
        /// Enum.Parse rejects returns the fallback.
        /// </summary>
        internal static KeyCode Parse(string text, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(text)) return KeyCode.None;
            try
            {
                return (KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true);
            }
            catch
            {
                return fallback;
            }
        }

        internal override bool Refresh()
        {
            string s = HasServerValue && ServerValue is string
                ? (string)ServerValue
                : UseDefault
                    ? (string)Entry.DefaultValue
                    : ((ConfigEntry<string>)Entry).Value;
            // Parsing happens before the comparison, so two different strings that name the same
            // key do not count as a change.
            KeyCode k = Parse(s, _fallback);
            if (k == Value) return false;
            Value = k;
            return true;
        }
    }

    internal sealed class TextSetting : Setting
    {
        internal string Value;

        internal TextSetting(ConfigEntry<string> e, string n, string h)
            : base(e, n, h)
        {
            // Null is stored as an empty string so Refresh comparisons treat null and "" alike.
            Value = e.Value ?? "";
        }

        internal override bool Refresh()
        {
            string v = HasServerValue && ServerValue is string
                ? (string)ServerValue
                : UseDefault
                    ? (string)Entry.DefaultValue
                    : ((ConfigEntry<string>)Entry).Value;
            // The same null-to-empty rule as the constructor, so a null source never reports a
            // change against "".
            v = v ?? "";
            if (v == Value) return false;
            Value = v;
            return true;
        }
    }

    /// <summary>
    /// Plain data with no logic; every field is set by its user.
    /// </summary>
    internal sealed class AnimalCandidate
    {
        internal string Prefab;
        internal string Title;
        internal bool CanBreed;
        internal bool Native;
        internal bool NoAI;
    }

    // ============================================================
    //  Stations
    // ============================================================
    internal sealed class StationDef
    {
        /// <summary>
        /// Plain grouping of settings and names for one station kind; nothing here reads or
        /// validates them.
        /// </summary>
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
        internal string GameName;
        internal BoolSetting OnlyDeepNorth;
    }

    // ============================================================
    //  Storage / defense devices
    // ============================================================
    internal sealed class DeviceDef
    {
        /// <summary>
        /// Plain data; Kind tells which DeviceKind this entry describes, and the setting fields are
        /// filled from outside.
        /// </summary>
        internal DeviceKind Kind;
        internal string Id;
        internal string IconPrefab;
        internal string NameKey;
        internal string IntroKey;
        internal BoolSetting Enabled;
        internal BoolSetting InfiniteFuel;
        internal IntSetting MaxFuel;
        internal IntSetting MaxAmmo;
        internal BoolSetting Fill;
        internal BoolSetting StoreOutput;
        internal FloatSetting Range;
        internal IntSetting Speed;
        internal string GameName;
        internal BoolSetting OnlyDeepNorth;
    }

    // ============================================================
    //  Animals
    // ============================================================
    internal sealed class AnimalDef
    {
        internal string Id;
        internal string Prefab;
        internal string Young;
        internal string NameKey;
        internal string IconPrefab;
        /// <summary>
        /// The list reference is fixed, but its contents can change; 6 is only an initial capacity.
        /// </summary>
        internal readonly System.Collections.Generic.List<string> IconAlt =
            new System.Collections.Generic.List<string>(6);

        internal bool Extra;
        /// <summary>
        /// CanBreed, Active and Native start true and stay so unless a caller clears them.
        /// </summary>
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
        internal TextSetting Foods;

        /// <summary>
        /// Storage only within this class: Captured and the Orig and Added fields are plain fields
        /// with no logic attached here.
        /// </summary>
        internal bool Captured;
        internal System.Collections.Generic.List<ItemDrop> OrigConsume;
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
