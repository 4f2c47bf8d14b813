/*
 * Clears every round flag and the extraction bonus tracker, then stops the shared timer.
 */
using CustomTimer.Patch;

namespace CustomTimer.Core;

internal static class TimerReset
{
    public static void ResetAll()
    {
        TimerState.Reset();

        ExtractionBonusTracker.Reset();
        TimerManager.Instance.Stop();

        TimerLog.Debug("[Timer] Reset all");
    }
}
