// Stand-in for UnityEngine.Debug and LogType: log lines go to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }

        private static void Write(LogType type, object message)
        {
            string text = message != null ? message.ToString() : "Null";
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            System.Console.WriteLine(prefix + text);
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : Environment.StackTrace;
            Application.RaiseLog(text, trace, type);
        }
    }
}
