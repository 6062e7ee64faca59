// Stand-in for the BepInEx loader: BepInEx.Logging.ManualLogSource, printing "[Level: Source] text" to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console; BepInEx raises LogEvent for registered listeners
        /// instead.
        /// </summary>
        public void Log(LogLevel level, object data) => System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
