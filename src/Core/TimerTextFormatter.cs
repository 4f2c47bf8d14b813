/*
 * Turns a seconds value into text: a clock string, with optional milliseconds, for display, and a
 * spoken phrase in English or Japanese.
 */
using UnityEngine;

#nullable enable

namespace CustomTimer.Core;

internal static class TimerTextFormatter
{
    public static string FormatTime(float time, bool withMilliseconds = true)
    {
        // Negative input is shown as zero.
        time = Mathf.Max(0f, time);

        // Each part is floored, so 125.6789 gives 02:05.678.
        var minutes = Mathf.FloorToInt(time / 60f);
        var seconds = Mathf.FloorToInt(time % 60f);

        if (!withMilliseconds) return $"{minutes:00}:{seconds:00}";

        var ms = Mathf.FloorToInt(time * 1000f % 1000f);
        return $"{minutes:00}:{seconds:00}.{ms:000}";
    }

    public static string FormatTimeForTTS(float time)
    {
        return FormatTimeForTTS(time, false);
    }

    public static string FormatTimeForTTS(float time, bool japanese)
    {
        time = Mathf.Max(0f, time);
        // Rounds up, so the spoken value is never lower than the time left. For example, 59.2
        // becomes 60 and is spoken as 1 minute.
        var totalSec = Mathf.CeilToInt(time);
        var minutes = totalSec / 60;
        var seconds = totalSec % 60;

        if (japanese)
        {
            if (minutes > 0 && seconds > 0)
                return $"{minutes}分{seconds}秒";
            if (minutes > 0)
                return $"{minutes}分";
            return $"{seconds}秒";
        }

        // English adds a plural s only above one, so 61 reads as 1 minute 1 second.
        if (minutes > 0 && seconds > 0)
            return $"{minutes} minute{(minutes > 1 ? "s" : "")} {seconds} second{(seconds > 1 ? "s" : "")}";

        if (minutes > 0)
            return $"{minutes} minute{(minutes > 1 ? "s" : "")}";

        return $"{seconds} second{(seconds > 1 ? "s" : "")}";
    }
}
