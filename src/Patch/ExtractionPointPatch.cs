/*
 * Watches extraction point state changes through a prefix and postfix pair around
 * ExtractionPoint.Update. On the host, in a playable level with the timer enabled, the first
 * change to Active starts the countdown. Later changes raise or clear the ExtractionInProgress
 * flag in TimerState, and clearing it can fire a time-up that was deferred. Complete grants a
 * bonus once per extraction point; if a time-up had occurred, a coroutine checks five seconds
 * later for survivors before granting an extra survivor bonus.
 */
using CustomTimer.Config;
using CustomTimer.Core;
using CustomTimer.Detect;
using CustomTimer.Net;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CustomTimer.Patch
{
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    internal static class ExtractionPoint_Update_Patch
    {
        /// <summary>
        /// Harmony passes __state from prefix to postfix, carrying the state from before Update
        /// ran.
        /// </summary>
        private static void Prefix(ExtractionPoint.State ___currentState, out ExtractionPoint.State __state)
        {
            __state = ___currentState;
        }

        private static void Postfix(ExtractionPoint __instance, ExtractionPoint.State ___currentState, ExtractionPoint.State __state)
        {
            // Without a change there is nothing to do, so each transition is handled once.
            if (__state == ___currentState)
                return;

            // Exceptions are logged rather than allowed to escape into the game's Update.
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                if (!StageFilter.IsPlayableStage())
                    return;

                if (!TimerConfigValues.Enabled)
                    return;

                HandleStateChanged(__instance, __state, ___currentState);
            }
            catch (System.Exception ex)
            {
                TimerLog.Error("[Timer] ExtractionPoint patch failed: " + ex);
            }
        }

        private static void HandleStateChanged(
            ExtractionPoint instance,
            ExtractionPoint.State oldState,
            ExtractionPoint.State newState)
        {
            TimerLog.Debug($"[Timer] Extraction state: {oldState} -> {newState}");

            /*
            If extraction is canceled, there will be no bonus,
            but the timer will continue paused until extraction is completed.
            */
            if (newState == ExtractionPoint.State.Active)
            {
                // The first Active starts the timer. Any later Active only releases protection.
                if (!TimerState.Started)
                {
                    StartTimer();
                    return;
                }

                ReleaseExtractionProtection();
                return;
            }

            // State changes before the timer has started are ignored.
            if (!TimerState.Started)
                return;

            // Any active extraction flow should keep TimeUp/Blackout handling
            // from preempting the real NextLevel decision.
            switch (newState)
            {
                case ExtractionPoint.State.Open:
                case ExtractionPoint.State.PullUp:
                case ExtractionPoint.State.LookAtGoal:
                case ExtractionPoint.State.LookAtShortcut:
                case ExtractionPoint.State.ChargingStation:
                    BeginExtractionProtection();
                    break;

                case ExtractionPoint.State.LookAtUI:
                    ReleaseExtractionProtection();
                    break;

                case ExtractionPoint.State.Complete:
                    HandleExtractionComplete(instance);
                    break;
            }
        }

        private static void StartTimer()
        {
            // Clean up reading flags.
            TimerState.Started = true;
            // All per-run flags are cleared before the new countdown begins.
            TimerState.Finished = false;
            TimerState.ExtractionInProgress = false;
            TimerState.TimeUpPenalty = false;

            // Restarts the bonus tracker between runs.
            ExtractionBonusTracker.Reset();

            TimerLog.Debug("[Timer] Started on level: " + LevelContext.CurrentLevelName);

            // Initial seconds are computed and passed to Initialize. Sync and the chat notice
            // happen only if the timer ends up active.
            int seconds = InitialTimeCalculator.Calculate();

            var timer = TimerManager.Instance;
            timer.Initialize(seconds);

            if (!timer.IsActive)
                return;

            CustomTimerNet.Instance.SyncTimer(timer.CurrentTime);
            TimerChatNotifier.Instance.NotifyTimerStart(timer.CurrentTime);
        }

        private static void BeginExtractionProtection()
        {
            // Repeated protecting states leave the flag set and log only once.
            if (TimerState.ExtractionInProgress)
                return;

            TimerState.ExtractionInProgress = true;
            TimerLog.Debug("[Timer] Extraction protection enabled");
        }

        private static void ReleaseExtractionProtection()
        {
            if (TimerState.ExtractionInProgress)
                TimerLog.Debug("[Timer] Extraction protection disabled");

            // The flag is cleared unconditionally. The rest runs only when a time-up was deferred
            // by setting TimeUpPenalty.
            TimerState.ExtractionInProgress = false;

            if (!TimerState.TimeUpPenalty)
                return;

            TimerState.TimeUpPenalty = false;

            var timer = TimerManager.Instance;
            // A deferred time-up fires only if the timer is active and the time is still at or
            // below zero. For example, if a bonus already raised the time above zero, nothing
            // happens.
            if (!timer.IsActive || timer.CurrentTime > 0f)
                return;

            TimerLog.Debug("[Timer] Deferred TimeUp triggered");
            timer.ForceTimeUp();
        }

        private static void HandleExtractionComplete(ExtractionPoint instance)
        {
            // A second Complete from the same extraction point returns here without a bonus.
            if (!ExtractionBonusTracker.TryMark(instance))
                return;

            var timer = TimerManager.Instance;
            TimerState.ExtractionInProgress = false;
            TimerState.TimeUpPenalty = false;

            // The pause is lifted locally in every case, but it is broadcast only when it was
            // actually paused.
            bool wasPaused = timer.IsPaused;
            timer.SetPaused(false);
            if (wasPaused)
                CustomTimerNet.Instance.BroadcastPause(false);

            // Wait until the consequences of an initial loss have been determined.
            if (TimerState.TimeUpOccurred)
            {
                // The check runs later as a coroutine on the plugin object, after the normal bonus
                // below has already been added.
                CustomTimer.Instance.StartCoroutine(TimeUpCompleteCheckFlow(instance));
            }

            // Apply final bonus by "last real extraction point".
            float bonus = TimerConfigValues.ExtractionBonusTime;
            // The normal bonus is added whether or not a time-up occurred.
            timer.AddTime(bonus);

            if (timer.IsActive)
                CustomTimerNet.Instance.SyncTimer(timer.CurrentTime);

            TimerLog.Debug($"[Timer] COMPLETE -> bonus={bonus}s, remaining={timer.CurrentTime:F1}s");
        }

        /// <summary>
        /// After five seconds, this re-validates the level, host and flags, then consumes
        /// TimeUpOccurred and grants the survivor bonus if anyone is alive.
        /// </summary>
        private static IEnumerator TimeUpCompleteCheckFlow(ExtractionPoint extractionPoint)
        {
            RoundDirector roundDirector = RoundDirector.instance;

            // Wait until the EXTRACTED > SHOP transition has potentially been completed.
            yield return new WaitForSeconds(5f);

            // Leave if the level, singleton, or ExtractionPoint instance has been replaced.
            if (!extractionPoint || !roundDirector || roundDirector != RoundDirector.instance)
                yield break;

            // Stops if host status changed or the run is no longer on a level.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !StageFilter.IsPlayableStage())
                yield break;

            if (!TimerState.Started || !TimerState.TimeUpOccurred)
                yield break;

            // If blackout was completed by another extraction point, BONUS has been disabled.
            if (TimerState.BlackoutHandled)
            {
                // The cue is cleared here too, so a later check won't act on it.
                TimerLog.Debug("[Timer] TimeUpComplete ignored: blackout already handled");
                TimerState.TimeUpOccurred = false;
                yield break;
            }

            // Consume the cue only here.
            TimerState.TimeUpOccurred = false;

            // With a survivor, the survivor bonus uses the same ExtractionBonusTime value and is
            // synced to clients.
            if (AnyPlayerAlive())
            {
                TimerManager.Instance.ApplySurvivorBonusTime(TimerConfigValues.ExtractionBonusTime);
                CustomTimerNet.Instance.SyncTimer(TimerManager.Instance.CurrentTime);
                TimerLog.Debug("[Timer] TimeUpComplete: survivor found -> resume with bonus");
            }
            else
            {
                TimerLog.Debug("[Timer] TimeUpComplete: no survivor");
            }
        }

        /// <summary>
        /// Returns true at the first non-null player whose deadSet is false. It returns false when
        /// there is no director or player list.
        /// </summary>
        private static bool AnyPlayerAlive()
        {
            if (!GameDirector.instance || GameDirector.instance.PlayerList == null)
                return false;

            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (player == null)
                    continue;

                if (!player.deadSet)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Remembers which extraction points have already paid a bonus, keyed by Unity instance ID. The
    /// static set is cleared only when StartTimer calls Reset.
    /// </summary>
    internal static class ExtractionBonusTracker
    {
        private static readonly HashSet<int> _processed = new();

        public static bool TryMark(ExtractionPoint ep)
        {
            // HashSet.Add returns false if ep has already been processed.
            return _processed.Add(ep.GetInstanceID());
        }

        public static void Reset()
        {
            _processed.Clear();
        }
    }
}
