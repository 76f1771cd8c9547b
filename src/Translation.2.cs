/*
 * Loads flat JSON tables of string keys to string texts. English goes into a permanent fallback
 * table, and the game's current language goes into Active. Initialize must run first because it
 * sets the folder both reads use, then Refresh reloads Active whenever the normalized game
 * language changes and increments Version. T looks a key up in Active, then English, then returns
 * the key itself, and passes texts containing "$item_" through the game's localization, caching
 * those results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    internal static class Translation
    {
        // One language file per language Valheim itself offers, under the same names.
        internal static readonly string[] Languages = new string[] {
            "English", "German", "French", "Spanish", "Italian", "Japanese", "Korean",
            "Chinese", "Polish", "Portuguese_Brazilian", "Portuguese_European", "Russian",
            "Turkish", "Dutch", "Swedish"
        };

        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Active = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the game-localized form of texts containing "$item_", per key. It is cleared
        /// whenever the language changes.
        /// </summary>
        private static readonly Dictionary<string, string> Localized = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _folder;
        /// <summary>
        /// The normalized name of the language now held in Active. Null forces the next Refresh to
        /// reload.
        /// </summary>
        private static string _loaded;
        internal static int Version;

        // English is always loaded as the fallback. A language file in the Translations
        // folder next to the DLL wins over the copy built into the DLL.
        internal static void Initialize(string pluginFolder)
        {
            _folder = Path.Combine(pluginFolder ?? "", "Translations");
            if (!File.Exists(Path.Combine(_folder, "English.json")))
            {
                Plugin.Warn("The Translations folder was not found next to the DLL (" + _folder + "): the English texts built into the DLL are used.");
            }
            Load(ReadLanguage("English"), EnglishTexts);
            // Clearing this makes Refresh reload Active even when the language is the same as
            // before.
            _loaded = null;
            Refresh();
        }

        // Picks up a change of the game's language, so the next UI that is opened
        // carries the right texts.
        internal static void Refresh()
        {
            string wanted = Normalize(GameAccess.SelectedLanguage());
            // Unchanged languages return here before any file work, so Refresh is cheap to call
            // often.
            if (wanted == _loaded) return;
            _loaded = wanted;
            Active.Clear();
            Localized.Clear();
            // English is never copied into Active. Its texts come from the fallback table, so
            // Active stays empty.
            if (!string.Equals(wanted, "English", StringComparison.Ordinal))
            {
                Load(ReadLanguage(wanted), Active);
            }
            Version++;
        }

        /// <summary>
        /// Unlike T, this returns "" for a null or unknown key rather than the key itself.
        /// </summary>
        internal static string English(string key) { string v; return key != null && EnglishTexts.TryGetValue(key, out v) ? v : ""; }

        /// <summary>
        /// Example: a key missing from both tables is returned as given. A result is cached only if
        /// no "$item_" remains after localizing, so a lookup made before the game's localization is
        /// ready is retried on the next call.
        /// </summary>
        internal static string T(string key)
        {
            string token;
            if (!Active.TryGetValue(key, out token) && !EnglishTexts.TryGetValue(key, out token)) return key;
            if (token.IndexOf("$item_", StringComparison.Ordinal) < 0) return token;
            string cached;
            if (Localized.TryGetValue(key, out cached)) return cached;
            cached = GameAccess.Localize(token);
            if (cached.IndexOf("$item_", StringComparison.Ordinal) < 0) Localized[key] = cached;
            return cached;
        }

        /// <summary>
        /// Formats with the invariant culture. A malformed format string or too few arguments
        /// returns the unformatted text instead of throwing.
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            string f = T(key);
            try { return string.Format(CultureInfo.InvariantCulture, f, args); }
            catch { return f; }
        }

        // Maps the game's name for a language onto one of the file names above;
        // anything unknown falls back to English.
        private static string Normalize(string language)
        {
            // Examples: "Brazilian Portuguese" contains both words and gives
            // "Portuguese_Brazilian". Any other Portuguese name gives "Portuguese_European". Any
            // name containing "Chinese" gives "Chinese". "english" matches case-insensitively, and
            // an unlisted name gives "English".
            if (string.IsNullOrEmpty(language)) return "English";
            string l = language.Trim();
            if (l.IndexOf("Portuguese", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return l.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0 ? "Portuguese_Brazilian" : "Portuguese_European";
            }
            if (l.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0) return "Chinese";
            for (int i = 0; i < Languages.Length; i++)
            {
                if (string.Equals(Languages[i], l, StringComparison.OrdinalIgnoreCase)) return Languages[i];
            }
            return "English";
        }

        /// <summary>
        /// An empty or unreadable file counts as missing and falls through to the resource embedded
        /// as UltimateQOL.Translations.&lt;lang&gt;.json. The result is null when neither exists.
        /// </summary>
        private static string ReadLanguage(string lang)
        {
            string fromFile = ReadFile(Path.Combine(_folder ?? "", lang + ".json"));
            if (!string.IsNullOrEmpty(fromFile)) return fromFile;
            try
            {
                using (Stream s = typeof(Translation).Assembly.GetManifestResourceStream("UltimateQOL.Translations." + lang + ".json"))
                {
                    if (s == null) return null;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Built-in translation " + lang + " could not be read: " + e.Message);
                return null;
            }
        }

        private static string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
            catch (Exception e) { Plugin.Warn("Could not read " + path + ": " + e.Message); return null; }
        }

        // A flat JSON object of strings to strings, which is all a translation is.
        private static void Load(string json, Dictionary<string, string> into)
        {
            // Stops at the first structural problem and keeps every pair read before it. An
            // exception from ReadString, such as a number where a string is expected, is logged
            // with the same effect. A later duplicate key overwrites the earlier one, and stray
            // commas are skipped.
            if (string.IsNullOrEmpty(json)) return;
            int i = 0;
            try
            {
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '{') return;
                i++;
                while (true)
                {
                    Skip(json, ref i);
                    if (i >= json.Length) return;
                    if (json[i] == '}') return;
                    if (json[i] == ',') { i++; continue; }
                    string key = ReadString(json, ref i);
                    Skip(json, ref i);
                    if (i >= json.Length || json[i] != ':') return;
                    i++;
                    Skip(json, ref i);
                    string value = ReadString(json, ref i);
                    if (key != null && value != null) into[key] = value;
                }
            }
            catch (Exception e) { Plugin.Warn("Invalid translation file: " + e.Message); }
        }

        /// <summary>
        /// Also skips U+FEFF, so a file starting with a byte-order mark still parses.
        /// </summary>
        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            StringBuilder b = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 <= s.Length)
                        {
                            b.Append((char)Int32.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                        }
                        break;
                    default: b.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }
    }
}
