// Stand-in for UnityEngine.Application: paths, quit request and the log event of the running program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly Dictionary<LogType, StackTraceLogType> s_TraceTypes = new Dictionary<LogType, StackTraceLogType>();
        private static string s_Root;

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;

        // Stand-in only: set when Quit was called and no wantsToQuit handler refused it; the host stops stepping then.
        public static bool isQuitting;

        // Stand-in only: the last address passed to OpenURL (nothing is opened here).
        public static string lastOpenedUrl;

        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static string unityVersion => "stand-in";

        // A temp folder of this process stands in for the game's data folders.
        public static string persistentDataPath => Root("persistent");
        public static string dataPath => Root("data");

        // Stand-in only: the host points the data folders into its own folder, so they stay from one start to the next.
        public static void SetDataRoot(string root)
        {
            s_Root = root;
        }

        private static string Root(string sub)
        {
            if (s_Root == null) s_Root = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId);
            string p = Path.Combine(s_Root, sub);
            Directory.CreateDirectory(p);
            return p;
        }

        public static void Quit()
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f()) return;
                }
            }
            isQuitting = true;
            EngineLoop.SendToAll("OnApplicationQuit");
        }

        public static void OpenURL(string url)
        {
            lastOpenedUrl = url;
            System.Console.WriteLine("OpenURL: " + url);
        }

        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            return s_TraceTypes.TryGetValue(logType, out StackTraceLogType t) ? t : StackTraceLogType.None;
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_TraceTypes[logType] = stackTraceType;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback cb = logMessageReceived;
            if (cb != null) cb(condition, stackTrace, type);
        }

        internal static void Reset()
        {
            isQuitting = false;
            lastOpenedUrl = null;
            s_TraceTypes.Clear();
        }
    }
}
