/*
 * Carries out the configured time-up penalty only on the host or in single player; other clients
 * return at once. The shop level is always skipped. KillAll kills every living player,
 * KillNonTruckPlayers spares those whose finalHeal is set, and ReloadImmediate restarts the scene
 * through RunManager.
 */
using System.Collections;
using CustomTimer.Config;
using Photon.Pun;
using UnityEngine;

namespace CustomTimer.Core;

internal static class TimeUpExecutor
{
    public static void Execute(TimeUpAction action)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (SemiFunc.RunIsShop())
        {
            CustomTimer.Logger.LogInfo("Skip shop TimeUp");
            return;
        }

        switch (action)
        {
            case TimeUpAction.KillAll:
                KillAll();
                break;

            case TimeUpAction.KillNonTruckPlayers:
                KillNonTruckPlayers();
                break;

            case TimeUpAction.ReloadImmediate:
                Reload();
                break;
        }
    }

    private static void KillAll()
    {
        foreach (var player in GameDirector.instance.PlayerList)
        {
            // Null entries and players already marked dead are skipped, so PlayerDeath runs at
            // most once per player here.
            if (player == null || player.deadSet) continue;
            player.PlayerDeath(-1);
        }
    }

    private static void KillNonTruckPlayers()
    {
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.deadSet) continue;

            // Players with finalHeal set are left alive. All others die.
            if (!player.finalHeal) player.PlayerDeath(-1);
        }
    }

    private static void Reload()
    {
        TimerLog.Debug("[TimeUpExecutor] RestartScene");

        RunManager.instance.RestartScene();
    }

    /// <summary>
    /// Waits the given number of seconds on the plugin's coroutine runner, then restarts the scene
    /// through Reload.
    /// </summary>
    private static void DelayedReload(float delay)
    {
        CustomTimer.Instance.StartCoroutine(ReloadCoroutine(delay));
    }

    private static IEnumerator ReloadCoroutine(float delay)
    {
        yield return new WaitForSeconds(delay);
        Reload();
    }
}
