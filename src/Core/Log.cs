using System;
using BepInEx.Logging;

namespace WhisperOfTheWorld.Core
{
    /// <summary>The plug-in's log over the loader's log source. Writes nothing before <see cref="Init"/>.</summary>
    internal static class Log
    {
        private static ManualLogSource source;
        private static Func<bool> debugEnabled = () => false;

        public static void Init(ManualLogSource logger, Func<bool> debug)
        {
            source = logger;
            debugEnabled = debug;
        }

        public static void Info(string message) => source?.LogInfo(message);
        public static void Warning(string message) => source?.LogWarning(message);
        public static void Error(string message) => source?.LogError(message);
        public static void Error(string message, Exception ex) => source?.LogError(message + ": " + ex);

        /// <summary>Written only while debug logging is on.</summary>
        public static void Debug(string message)
        {
            if (debugEnabled()) source?.LogDebug(message);
        }

        /// <summary>Builds the message only while debug logging is on.</summary>
        public static void Debug(Func<string> message)
        {
            if (debugEnabled()) source?.LogDebug(message());
        }
    }
}
