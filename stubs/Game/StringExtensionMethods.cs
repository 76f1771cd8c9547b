// Stands in for the game's StringExtensionMethods: the stable string hash used for ZDO keys and prefab hashes, and rich-text tag removal.
using System.Text.RegularExpressions;

public static class StringExtensionMethods
{
    // A hash of the text that is the same in every run and process (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                hash ^= str[i];
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }

    // The text without its rich-text tags (<color=...>, <b>, ...).
    public static string RemoveRichTextTags(this string input)
    {
        return Regex.Replace(input, "<[^>]*>", "");
    }
}
