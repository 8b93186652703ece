// Stand-in for the host (the mod loader, BepInEx): not the real library.
// Written from the mod's calls: named log sources that print "[Level  : Source] message" to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.HostWrite(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        private static readonly object gate = new object();

        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        // (level, source name, message), raised for every line a source logs.
        public static event Action<LogLevel, string, string> HostMessage;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (gate)
                Sources.Add(source);
            return source;
        }

        internal static void HostWrite(LogLevel level, string source, object data)
        {
            string message = data?.ToString() ?? "";
            string line = $"[{LevelName(level),-7}: {source}] {message}";
            lock (gate)
                Console.WriteLine(line);
            HostMessage?.Invoke(level, source, message);
        }

        private static string LevelName(LogLevel level)
        {
            // A mixed level prints as its most severe part.
            foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0)
                    return l.ToString();
            return level.ToString();
        }
    }
}
