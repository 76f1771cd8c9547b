// Stand-in for the game's Localization: the word table and the $token replacement.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;

    public static Localization instance
    {
        get
        {
            if (s_instance == null) s_instance = new Localization();
            return s_instance;
        }
    }

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public Dictionary<string, string> m_cache = new Dictionary<string, string>();
    public string m_language = "English";
    public List<string> m_languages = new List<string> { "English" };

    public List<string> GetLanguages() { return m_languages; }

    public string GetSelectedLanguage() { return m_language; }

    /// <summary>
    /// Only the name is stored and the word table and cache are emptied, and success is always
    /// reported; the game loads the chosen language's words here.
    /// </summary>
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_cache.Clear();
        return true;
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
        m_cache.Clear();
    }

    /// <summary>Replaces each $token found in the word table; tokens without a word stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        string done;
        if (m_cache.TryGetValue(text, out done)) return done;
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                sb.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            string word;
            if (key.Length > 0 && m_translations.TryGetValue(key, out word)) sb.Append(word);
            else sb.Append(text, i, end - i);
            i = end;
        }
        done = sb.ToString();
        m_cache[text] = done;
        return done;
    }
}
