// Stand-in for BepInEx's log sources (ManualLogSource, Logger), writing to the console.

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each message to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
