using BepInEx.Logging;
using TortaTra.Config;

namespace TortaTra.Core
{
    // Log
    // --------------------------------------------------------------------------
    // One place for all log output. Debug messages are only written when
    // verbose logging is switched on in the configuration.
    // --------------------------------------------------------------------------
    internal static class Log
    {
        private static ManualLogSource _source;

        /// <summary>
        /// Until this is called every method here writes nothing.
        /// </summary>
        public static void Init(ManualLogSource source) => _source = source;

        public static void Info(string message) => _source?.LogInfo(message);

        public static void Warning(string message) => _source?.LogWarning(message);

        public static void Error(string message) => _source?.LogError(message);

        /// <summary>Only when verbose logging is switched on.</summary>
        public static void Debug(string message)
        {
            // Written at info level, so verbose messages show up without changing BepInEx's log
            // level; before the configuration is bound nothing is written.
            if ( Cfg.VerboseLog != null && Cfg.VerboseLog.Value) _source?.LogInfo(message);
        }
    }
}
