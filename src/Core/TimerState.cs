/*
 * Holds shared round flags that the timer and game hooks read and write. ExtractionInProgress and
 * TimeUpPenalty steer the deferred time-up, BlackoutHandled blocks AddTime, and Reset clears all
 * six.
 */
namespace CustomTimer.Core;

internal static class TimerState
{
    public static bool Started;

    public static bool Finished;

    public static bool BlackoutHandled;

    public static bool ExtractionInProgress;

    public static bool TimeUpPenalty;

    public static bool TimeUpOccurred;

    public static void Reset()
    {
        Started = false;
        Finished = false;
        BlackoutHandled = false;
        ExtractionInProgress = false;
        TimeUpPenalty = false;
        TimeUpOccurred = false;
    }
}
