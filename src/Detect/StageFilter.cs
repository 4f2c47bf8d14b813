/*
 * Returns true only outside the main menu and while the run is on a level. It gates the timer
 * logic to real stages.
 */
using CustomTimer.Config;
using CustomTimer.Core;

namespace CustomTimer.Detect
{
    internal static class StageFilter
    {
        public static bool IsPlayableStage()
        {
            if (SemiFunc.IsMainMenu())
                return false;

            if (!SemiFunc.RunIsLevel())
                return false;

            return true;
        }
    }
}
