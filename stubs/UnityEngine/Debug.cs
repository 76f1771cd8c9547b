// Stand-in for UnityEngine.Debug and LogType: log lines go to the console and to Application.logMessageReceived.
using System;
using System.Diagnostics;
using System.Text;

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
            // Here the condition is the exception's full ToString and any trace is of this logging
            // call; Unity passes type and message as the condition and the exception's own stack
            // as the trace.
            Write(LogType.Exception, exception);
        }

        private static void Write(LogType type, object message)
        {
            string text = message != null ? message.ToString() : "Null";
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            System.Console.WriteLine(prefix + text);
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : ScriptTrace();
            Application.RaiseLog(text, trace, type);
        }

        // The call chain as the engine writes it, one "Type:Method (Args)" line a frame, from the logging call on.
        private static string ScriptTrace()
        {
            StringBuilder sb = new StringBuilder();
            foreach (StackFrame frame in new StackTrace(2).GetFrames())
            {
                System.Reflection.MethodBase m = frame.GetMethod();
                if (m == null) continue;
                sb.Append(m.DeclaringType != null ? m.DeclaringType.FullName + ":" : "").Append(m.Name).Append(" (");
                System.Reflection.ParameterInfo[] args = m.GetParameters();
                for (int i = 0; i < args.Length; i++) sb.Append(i > 0 ? "," : "").Append(args[i].ParameterType.FullName);
                sb.Append(")\n");
            }
            return sb.ToString();
        }
    }
}
