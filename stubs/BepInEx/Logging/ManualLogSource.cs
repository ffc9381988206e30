// Stand-in for the plug-in loader: ManualLogSource printing `[Level  :Source] text` lines, plain; only what the plug-ins call.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Raised for every line logged by any source: (level, source, text).</summary>
        public static event Action<string, string, string> Logged;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string text = data?.ToString() ?? "null";
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }
    }
}
