// Stand-in for the loader's BepInEx.Logging: log sources that write their lines to the console.
namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Warning = 4,
        Info = 16
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Prints straight to the console; BepInEx passes the line to its log listeners
            // instead.
            System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }
}
