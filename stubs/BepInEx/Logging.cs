// Stand-in for BepInEx.Logging's ManualLogSource (BepInEx can't be had here): only what the plug-in calls.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        // Written as "[Level:Source] message" to the console as it is at call time.
        public void Log(LogLevel level, object data) => Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
