using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// The mod's own text in the player's language: a JSON table per language sitting next to the DLL
    /// (Translations/*.json), with a built-in copy as the safety net, English as the fallback for
    /// anything left out and invariant culture for the numbers.
    ///
    /// Texts carrying `$item_*` or `$piece_*` tokens go through the game's localizer at the
    /// point of use, so the names shown follow the language the player has picked in the game's options.
    /// </summary>
    internal static class Translation
    {
        /// <summary>The languages that get their own translation table.</summary>
        internal static readonly string[] Languages = {
            "English", "German", "French", "Spanish", "Italian", "Japanese", "Korean",
            "Chinese", "Polish", "Portuguese_Brazilian", "Portuguese_European",
            "Russian", "Turkish", "Dutch", "Swedish", "Ukrainian"
        };

        /// <summary>
        /// Ordinal keys: lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Active = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-key cache of texts with resolved tokens, valid for the current language only.
        /// </summary>
        private static readonly Dictionary<string, string> Localized = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _folder, _loaded;

        internal static int Version;   // bumped ONCE per language switch: refreshes cached UI rows

        /// <summary>
        /// Reads "English" until the first Refresh.
        /// </summary>
        internal static string Current { get { return _loaded ?? "English"; } }

        /// <summary>English text for a key (tooltips); "" for an unknown key.</summary>
        internal static string English(string key)
        {
            string s;
            return key != null && EnglishTexts.TryGetValue(key, out s) ? s : "";
        }

        internal static void Initialize(string pluginFolder)
        {
            // A null plugin folder gives the relative path "Translations".
            _folder = Path.Combine(pluginFolder ?? "", "Translations");
            if (!File.Exists(Path.Combine(_folder, "English.json")))
                Plugin.Warn("The Translations folder was not found next to the DLL (" + _folder + "): the English texts built into the DLL are used.");
            // Load adds to the table without clearing it.
            Load(ReadLanguage("English"), EnglishTexts);
            // Normalize never returns null, so clearing this forces the Refresh below to load.
            _loaded = null;
            Refresh();
        }

        /// <summary>Reloads the table when the game's language has changed.</summary>
        internal static void Refresh()
        {
            string lang = Normalize(GameAccess.SelectedLanguage());
            // Same language: no reload and Version stays unchanged.
            if (lang == _loaded) return;
            _loaded = lang;
            Active.Clear();
            // Cached names are in the previous language, so they must go.
            Localized.Clear();
            // For English, Active stays empty and every lookup falls through to EnglishTexts.
            if (!string.Equals(lang, "English", StringComparison.Ordinal))
                Load(ReadLanguage(lang), Active);
            Version++;
        }

        /// <summary>Mod text by key ("key" when unknown); item/piece names already localized by the game.</summary>
        internal static string T(string key)
        {
            string s;
            // key must not be null. An unknown key returns itself.
            if (!Active.TryGetValue(key, out s) && !EnglishTexts.TryGetValue(key, out s)) return key;
            if (s.IndexOf("$item_", StringComparison.Ordinal) < 0 && s.IndexOf("$piece_", StringComparison.Ordinal) < 0) return s;
            // The names inside a line follow the game's current language.
            string l;
            if (Localized.TryGetValue(key, out l)) return l;
            l = GameAccess.Localize(s);
            // A result still holding a token is not cached, so the next call resolves it again.
            if (l.IndexOf("$item_", StringComparison.Ordinal) < 0 && l.IndexOf("$piece_", StringComparison.Ordinal) < 0) Localized[key] = l;
            return l;
        }

        /// <summary>Localized text with {0}/{1} placeholders (culture-safe).</summary>
        internal static string T(string key, params object[] args)
        {
            string s = T(key);
            // A bad format string or too few arguments returns the unformatted text. Invariant
            // culture gives 1.5, never 1,5.
            try { return string.Format(CultureInfo.InvariantCulture, s, args); }
            catch { return s; }
        }

        private static string Normalize(string language)
        {
            if (string.IsNullOrEmpty(language)) return "English";
            string l = language.Trim();
            // Any Portuguese name mentioning "Brazil" maps to Portuguese_Brazilian; every other
            // Portuguese name maps to Portuguese_European.
            if (l.IndexOf("Portuguese", StringComparison.OrdinalIgnoreCase) >= 0)
                return l.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0 ? "Portuguese_Brazilian" : "Portuguese_European";
            // Every Chinese variant shares one table.
            if (l.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0) return "Chinese";
            // Case-insensitive match returning the canonical spelling, e.g. "german" gives
            // "German".
            foreach (string k in Languages) if (string.Equals(k, l, StringComparison.OrdinalIgnoreCase)) return k;
            return "English";   // unknown language: the English text beats a key name
        }

        /// <summary>The language's file (next to the DLL wins, the built-in copy is the safety net); null when neither can be read.</summary>
        private static string ReadLanguage(string lang)
        {
            string f = ReadFile(Path.Combine(_folder ?? "", lang + ".json"));
            // An empty file counts as missing and falls back to the built-in copy.
            if (!string.IsNullOrEmpty(f)) return f;
            try
            {
                // Resource names are dot-qualified, e.g. "UltimateQOL.Translations.German.json".
                using (Stream s = typeof(Translation).Assembly.GetManifestResourceStream("UltimateQOL.Translations." + lang + ".json"))
                {
                    if (s == null) return null;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch (Exception e) { Plugin.Warn("Built-in translation " + lang + " could not be read: " + e.Message); return null; }
        }

        private static string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
            catch (Exception e) { Plugin.Warn("Could not read " + path + ": " + e.Message); return null; }
        }
        /// <summary>
        /// Flat object of string to string only. Reading stops at the first structural problem;
        /// pairs read before it are kept. A non-string value throws and is caught below.
        /// </summary>
        private static void Load(string json, Dictionary<string, string> into)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                int i = 0;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '{') return;
                i++;
                for (;;)
                {
                    Skip(json, ref i);
                    if (i >= json.Length || json[i] == '}') return;
                    // Commas are skipped wherever they appear, so trailing or repeated commas are
                    // accepted.
                    if (json[i] == ',') { i++; continue; }
                    string k = ReadString(json, ref i);
                    Skip(json, ref i);
                    if (i >= json.Length || json[i] != ':') return;
                    i++;
                    Skip(json, ref i);
                    string v = ReadString(json, ref i);
                    // A duplicate key overwrites the earlier value.
                    if (k != null && v != null) into[k] = v;
                }
            }
            catch (Exception e) { Plugin.Warn("Invalid translation file: " + e.Message); }
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }
        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end falls through to the unterminated-string error.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Fewer than four characters left drops the escape; non-hex digits throw.
                    // Surrogate pairs arrive as two escapes and combine into valid UTF-16.
                    case 'u': if (i + 4 <= s.Length) { int code = int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture); i += 4; sb.Append((char)code); } break;
                    // Any other escaped character, such as \" or \\, is appended as itself.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }
    }
}
