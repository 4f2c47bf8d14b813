/*
 * Declares an empty internal class that holds no state or behavior.
 */
namespace CustomTimer.Bootstrap
{
    internal class TimerBootstrap
    {
    }
}
