// Stand-in for the loader's value-to-text conversion of config values (the text after "Key = " in a .cfg file).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlText
    {
        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            IFormattable f = value as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // Backslashes and line breaks are written as escapes, so a value always stays on its line.
        private static string Escape(string s)
        {
            // Only backslash, newline, carriage return and tab are escaped; BepInEx's converter
            // also escapes quotes and other control characters.
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
