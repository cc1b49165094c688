// Stand-in for BepInEx's logging (ManualLogSource, LogLevel): the mod loader can't be had here.
// A source keeps every line it is given, with its level, and writes it to the console as
// BepInEx's console does, so the start prints a plugin's log and tests read it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public List<(LogLevel Level, string Text)> Lines { get; } = new List<(LogLevel, string)>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Lines.Add((level, text));
            System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
