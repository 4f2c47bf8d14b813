/*
 * Lists the time-up penalties that TimeUpExecutor can run. Declaration order gives them the values
 * 0, 1 and 2.
 */
using BepInEx.Configuration;

#nullable enable
#pragma warning disable CS8618

namespace CustomTimer.Config;

internal enum TimeUpAction
{
    KillAll,
    ReloadImmediate,
    KillNonTruckPlayers
}
