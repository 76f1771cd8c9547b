using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Stops named commands from being used at all, or keeps a named command for admins.
    // Works by the word at the start of what was typed.
    internal static class CommandBlock
    {
        /// <summary>
        /// Ordinal comparison is enough, because Clean lower-cases every name before it goes in.
        /// </summary>
        static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Null until the first Refresh, so the first call always builds the set, even from an
        /// empty setting.
        /// </summary>
        static string _source;

        internal static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // " /Kill " becomes "kill". Null or empty gives "".
            return name.Trim().TrimStart('/').Trim().ToLowerInvariant();
        }

        internal static List<string> List()
        {
            return Parse(Cfg.BlockedCommands != null ? Cfg.BlockedCommands.Value : "");
        }

        internal static List<string> Parse(string text)
        {
            List<string> outList = new List<string>();
            if (string.IsNullOrEmpty(text)) return outList;
            string[] parts = text.Split(',');
            // Keeps at most 100 names, and drops blanks, names containing a space, and repeats.
            // "kill, /God ,god,spawn x" gives kill and god.
            for (int i = 0; i < parts.Length && outList.Count < 100; i++)
            {
                string c = Clean(parts[i]);
                if (c.Length == 0 || c.IndexOf(' ') >= 0) continue;
                if (!outList.Contains(c)) outList.Add(c);
            }
            return outList;
        }

        private static void Refresh()
        {
            string now = Cfg.BlockedCommands != null ? Cfg.BlockedCommands.Value : "";
            // Rebuilds only when the setting text has changed, since this runs for every typed
            // command and every suggestion lookup.
            if (now == _source) return;
            _source = now;
            Names.Clear();
            List<string> list = List();
            for (int i = 0; i < list.Count; i++) Names.Add(list[i]);
        }

        private static readonly System.Reflection.FieldInfo CheatFlag =
            AccessTools.Field(typeof(Terminal), "m_cheat");

        private static readonly System.Reflection.PropertyInfo CheatProperty =
            typeof(Terminal).GetProperty("CheatsEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Exempt only for the local admin or host with cheats on. The cheat state comes from a
        /// static bool field, else a static bool property, whichever the game has. Any failure
        /// counts as not exempt.
        /// </summary>
        private static bool Exempt()
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            bool admin;
            try { admin = net.LocalPlayerIsAdminOrHost(); }
            catch { return false; }
            if (!admin) return false;
            try
            {
                if (CheatFlag != null && CheatFlag.IsStatic && CheatFlag.FieldType == typeof(bool))
                    return (bool)CheatFlag.GetValue(null);
                if (CheatProperty != null && CheatProperty.GetGetMethod() != null
                    && CheatProperty.GetGetMethod().IsStatic && CheatProperty.PropertyType == typeof(bool))
                    return (bool)CheatProperty.GetValue(null, null);
            }
            catch { }
            return false;
        }

        internal static bool IsBlocked(string command)
        {
            Refresh();
            if (Names.Count == 0) return false;
            string c = Clean(command);
            if (!Names.Contains(c)) return false;
            return !Exempt();
        }
    }

    // The first word of the line, checked against the list before the game runs it.
    [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
    internal static class CommandBlockRun
    {
        private static bool Prefix(Terminal __instance, string text)
        {
            // On any exception the command runs just as the game would have run it.
            try
            {
                if (string.IsNullOrEmpty(text)) return true;
                // Only the first space-separated word is checked, so arguments never affect the
                // decision.
                string first = text.Split(' ')[0];
                if (!CommandBlock.IsBlocked(first)) return true;
                if (__instance != null) __instance.AddString(Translation.T("bc_blocked", first.ToLowerInvariant()));
                return false;
            }
            catch { return true; }
        }
    }

    // And the console suggestions: the step which looks a typed word up so that tab can
    // complete hover and filter. Patching only TryRunCommand left the word hover-able,
    // completable, and shown next to a plain "Invalid command" because the run side then
    // refused it. Hiding it here means the game decides there is simply no such command,
    // which is what it does for a name it has never heard of.
    [HarmonyPatch(typeof(Terminal.ConsoleCommand), "ShowCommand")]
    internal static class CommandBlockShow
    {
        private static void Postfix(Terminal.ConsoleCommand __instance, ref bool __result)
        {
            try
            {
                // Only ever hides a command the game would show, never the reverse.
                if (!__result || __instance == null) return;
                if (CommandBlock.IsBlocked(__instance.Command)) __result = false;
            }
            catch { }
        }
    }
}
