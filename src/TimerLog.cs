/*
 * Thin wrappers over the plugin logger. Debug messages appear only when the DebugLog config value
 * is on, and they carry a prefix.
 */
using CustomTimer.Config;

namespace CustomTimer
{
    internal static class TimerLog
    {
        private static BepInEx.Logging.ManualLogSource _log => CustomTimer.Logger;

        public static void Info(string message)
        {
            _log.LogInfo(message);
        }

        public static void Warn(string message)
        {
            _log.LogWarning(message);
        }

        public static void Error(string message)
        {
            _log.LogError(message);
        }

        /// <summary>
        /// Debug output goes through LogInfo with a tag rather than LogDebug.
        /// </summary>
        public static void Debug(string message)
        {
            if (!TimerConfigValues.DebugLog)
                return;

            _log.LogInfo("[Debug] " + message);
        }
    }
}
