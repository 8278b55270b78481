// Stand-in for BepInEx (BepInEx.Logging): a log source that writes `[Level:Source] message` lines to standard output.

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
