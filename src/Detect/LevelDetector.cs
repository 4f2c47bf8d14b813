/*
 * LevelDetector reports whether the current level name differs from the last one it saw, and
 * updates that name as it checks. LevelGenDonePatch runs after level generation on the host,
 * refreshes the level name and resets all timer state.
 */
using CustomTimer.Core;
using HarmonyLib;

namespace CustomTimer.Detect
{
    // This only detects if the level has really changed, don't change the timer here
    internal static class LevelDetector
    {
        private static string _lastLevel = "";

        public static bool DetectLevelChange()
        {
            LevelContext.UpdateCurrentLevel();

            // True only on the first call after the name changes. Further calls on the same level
            // return false.
            if (LevelContext.CurrentLevelName != _lastLevel)
            {
                _lastLevel = LevelContext.CurrentLevelName;
                return true;
            }

            return false;
        }
    }

    // Reset is only fired when the level is loaded (game world)
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnLevelGenDone))]
    internal static class LevelGenDonePatch
    {
        static void Postfix()
        {
            // Only the host or singleplayer resets here. Clients follow through sync.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            LevelContext.UpdateCurrentLevel();
            TimerLog.Debug("[Timer] LevelGenDone → level='" + LevelContext.CurrentLevelName + "'");

            TimerReset.ResetAll();
        }
    }
}
