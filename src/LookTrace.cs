/*
 * Toggle switches a static on/off state. Turning it on records the current stack trace settings
 * for warnings and plain log lines, sets both to script-only traces and subscribes OnLog to
 * Unity's log callback. Turning it off unsubscribes and restores the recorded values. OnLog keeps
 * only the zero-look-direction message, picks one caller frame from its trace, and uses Seen both
 * to report each caller once and to cap the number of reports.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UltimateQOL;

// The warning
//   Look rotation viewing vector is zero
// comes without a call chain. This turns script stack traces on for warnings
// and log lines, reports the call chain of that warning once per caller (at
// most twelve), and puts both settings back when turned off.
internal static class LookTrace
{
    /// <summary>
    /// Tells Toggle which branch to take; the two saved settings below are only meaningful while
    /// this is true.
    /// </summary>
    static bool _on;
    static UnityEngine.StackTraceLogType _before, _beforeLog;
    static readonly HashSet<string> Seen = new HashSet<string>();

    internal static string Toggle()
    {
        try
        {
            if (_on)
            {
                Application.logMessageReceived -= OnLog;
                Application.SetStackTraceLogType(UnityEngine.LogType.Warning, _before);
                Application.SetStackTraceLogType(UnityEngine.LogType.Log, _beforeLog);
                _on = false;
                return "Look trace: off.";
            }
            // Each session starts with an empty set, so callers reported earlier are reported
            // again and the cap of twelve starts over.
            Seen.Clear();
            _before = Application.GetStackTraceLogType(UnityEngine.LogType.Warning);
            _beforeLog = Application.GetStackTraceLogType(UnityEngine.LogType.Log);
            Application.SetStackTraceLogType(UnityEngine.LogType.Warning, StackTraceLogType.ScriptOnly);
            Application.SetStackTraceLogType(UnityEngine.LogType.Log, StackTraceLogType.ScriptOnly);
            Application.logMessageReceived += OnLog;
            _on = true;
            return "Look trace: ON. Do what makes the warning appear, then read the log: lines starting with 'Look trace'. Run the command again to turn it off.";
        }
        catch (System.Exception e) { return "Look trace failed: " + e.Message; }
    }

    static void OnLog(string condition, string stackTrace, UnityEngine.LogType type)
    {
        try
        {
            if (type != UnityEngine.LogType.Warning && type != UnityEngine.LogType.Log) return;
            // The cap is checked before the text search, and the "?" entry for traceless warnings
            // counts toward it.
            if (Seen.Count >= 12) return;
            if (condition == null || condition.IndexOf("Look rotation viewing vector is zero", System.StringComparison.Ordinal) < 0) return;
            if (string.IsNullOrEmpty(stackTrace))
            {
                if (Seen.Add("?")) Plugin.Warn("Look trace: the game gave no call chain for this warning.");
                return;
            }
            string[] lines = stackTrace.Split('\n');
            StringBuilder chain = new StringBuilder();
            string caller = null;
            // Keeps up to eight non-blank frames. The caller is the first kept frame not starting
            // with "UnityEngine.", so for frames "UnityEngine.Transform:LookAt" then "Foo:Bar" the
            // key is "Foo:Bar".
            for (int kept = 0, i = 0; i < lines.Length && kept < 8; i++)
            {
                string ln = lines[i].Trim();
                if (ln.Length == 0) continue;
                if (caller == null && !ln.StartsWith("UnityEngine.", System.StringComparison.Ordinal))
                    caller = ln;
                chain.Append("\n    ").Append(ln);
                kept++;
            }
            // When all kept frames are engine frames, the raw first line becomes the key instead.
            if (caller == null) caller = lines[0];
            if (!Seen.Add(caller)) return;
            // The text of this message lacks the searched phrase, so if it comes back through this
            // handler it stops at the check above.
            Plugin.Warn("Look trace: a zero direction comes from" + chain);
        }
        catch { } // never throw inside the game's logging
    }
}
