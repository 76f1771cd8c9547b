// Stand-in for the loader's BepInEx.Configuration.AcceptableValueBase, AcceptableValueRange<T> and AcceptableValueList<T>: the values a setting may take, and clamping to them.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line the config file shows above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, even a minimum above the maximum, whereas BepInEx's
        /// constructor throws unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlText.ToText(MinValue, typeof(T)) + " to " + TomlText.ToText(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            // A null list becomes empty here, where BepInEx throws on a null or empty list.
            AcceptableValues = acceptableValues ?? new T[0];
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            if (IsValid(value) || AcceptableValues.Length == 0) return value;
            return AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            if (!(value is T)) return false;
            T v = (T)value;
            foreach (T x in AcceptableValues)
                if (x.Equals(v)) return true;
            return false;
        }

        public override string ToDescriptionString()
        {
            var texts = new string[AcceptableValues.Length];
            for (int i = 0; i < texts.Length; i++) texts[i] = TomlText.ToText(AcceptableValues[i], typeof(T));
            return "# Acceptable values: " + string.Join(", ", texts);
        }
    }
}
