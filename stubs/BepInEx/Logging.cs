// Stand-in for BepInEx.Logging: LogLevel and ManualLogSource. Each line goes to the console as
// "[Level:Source] text" and to the static Logged event, which the host and the tests listen on.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Debug, Info, Warning, Error }

    public partial class ManualLogSource
    {
        /// <summary>Stand-in hook, not BepInEx API: raised for every line any source logs, with the source name, the level and the text.</summary>
        public static event Action<string, LogLevel, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
        }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            Logged?.Invoke(SourceName, level, text);
        }

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
