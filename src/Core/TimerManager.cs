/*
 * Runs the round countdown. On the host, or in single player, the clock is a float that Tick
 * lowers each frame. On other clients, CurrentTime is the last synced base value minus the Photon
 * network time that has passed since the sync. Bonus, forced and survivor calls rewrite the value
 * and post chat notices through TimerChatNotifier. When the clock reaches zero, OnTimeUp turns the
 * timer off, notifies chat and subscribers, and hands the configured action to TimeUpExecutor.
 * During extraction this is held back and retried on each later tick.
 */
using System;
using BepInEx.Logging;
using CustomTimer.Config;
using CustomTimer.Patch;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CustomTimer.Core;

internal class TimerManager
{
    /// <summary>
    /// Local clock value, lowered by Tick. CurrentTime returns it only when not in remote mode.
    /// </summary>
    private float _authoritativeTime;
    private float _remoteBaseTime;
    /// <summary>
    /// Photon network time at which _remoteBaseTime was valid. The time that has passed since then
    /// is subtracted from the base.
    /// </summary>
    private double _remoteSyncTime;
    private bool _isRemote;

    public event Action? TimeUpEvent;

    /// <summary>
    /// Set by the constructor, so the most recently built instance is the one everyone else
    /// reaches.
    /// </summary>
    public static TimerManager Instance { get; private set; } = null!;

    /// <summary>
    /// Remote example: a base of 120 synced at network time 50 reads 90 at time 80, and clamps at 0
    /// once more than 120 seconds have passed. While paused, the base is returned frozen.
    /// </summary>
    public float CurrentTime
    {
        get
        {
            if (_isRemote)
            {
                if (IsPaused) return _remoteBaseTime;
                var elapsed = PhotonNetwork.Time - _remoteSyncTime;
                return Mathf.Max(0f, _remoteBaseTime - (float)elapsed);
            }

            return _authoritativeTime;
        }
    }

    public bool IsActive { get; private set; }

    public bool IsPaused { get; private set; }

    /// <summary>
    /// The reading before this tick's decrement. It is passed with the new reading so the chat
    /// notifier can compare the two.
    /// </summary>
    private float _prevTime;

    public TimerManager()
    {
        Instance = this;
    }

    public void Initialize(int initialSeconds)
    {
        if (!TimerConfigValues.Enabled)
        {
            IsActive = false;
            return;
        }

        _authoritativeTime = Mathf.Max(0, initialSeconds);
        // Initialize runs only on the host or in single player, which count their own clock.
        _isRemote = false;
        IsActive = true;
        IsPaused = false;
        TimerLog.Debug($"[Timer] Initialized: {_authoritativeTime}s");

        // A start value of zero or less ends the round inside Initialize itself.
        if (_authoritativeTime <= 0) OnTimeUp();
    }

    public void Tick(float deltaTime)
    {
        if (!IsActive) return;
        if (IsPaused) return;

        _prevTime = CurrentTime;
        _authoritativeTime -= deltaTime;

        if (_authoritativeTime <= 0)
        {
            _authoritativeTime = 0;

            // During extraction the clock is held at 0 and every later tick returns here. Time up
            // then fires on the first tick after ExtractionInProgress clears. TimeUpPenalty marks
            // the deferred state and is set only once.
            if (TimerState.ExtractionInProgress)
            {
                if (!TimerState.TimeUpPenalty)
                {
                    TimerState.TimeUpPenalty = true;
                    TimerLog.Debug("[Timer] TimeUp deferred (Extraction)");
                }

                return;
            }

            TimerState.TimeUpPenalty = false;
            OnTimeUp();
        }
        else
        {
            // Any tick with time left clears the deferred flag, for example after a bonus arrives
            // during extraction.
            TimerState.TimeUpPenalty = false;

            TimerChatNotifier.Instance.Tick(_prevTime, CurrentTime);
        }
    }

    public void Stop()
    {
        IsActive = false;
        IsPaused = false;
    }

    private void OnTimeUp()
    {
        IsActive = false;
        IsPaused = false;
        TimerState.TimeUpPenalty = false;
        TimerState.TimeUpOccurred = true;

        TimerLog.Debug("[Timer] Time up!");

        // Each notification is guarded on its own, so a failing listener cannot stop the penalty
        // from running below.
        try
        {
            TimerChatNotifier.Instance.NotifyTimeUp();
        }
        catch (Exception ex)
        {
            TimerLog.Error($"[Timer] TimeUp notification failed: {ex}");
        }

        try
        {
            TimeUpEvent?.Invoke();
        }
        catch (Exception ex)
        {
            TimerLog.Error($"[Timer] TimeUp event failed: {ex}");
        }

        TimeUpExecutor.Execute(TimerConfigValues.TimeUpAction);
    }

    public void AddTime(float seconds)
    {
        // Bonuses are ignored while the timer is stopped or paused, and after BlackoutHandled is
        // set.
        if (!IsActive) return;
        if (IsPaused) return;
        if (TimerState.BlackoutHandled) return;

        _authoritativeTime += seconds;

        // With the cap on, for example a max of 600, a clock at 590 plus 30 becomes 600. Chat is
        // told the capped total.
        if (TimerConfigValues.EnableTimeCap)
            _authoritativeTime = Mathf.Min(_authoritativeTime, TimerConfigValues.MaxTimeSeconds);

        TimerChatNotifier.Instance.NotifyBonusTime(_authoritativeTime);

        TimerLog.Debug($"[Timer] +{seconds}s (now {_authoritativeTime:F1}s)");
    }

    /// <summary>
    /// Switches to remote mode so CurrentTime counts down from serverTime. The pause state is left
    /// as it is.
    /// </summary>
    public void ApplyRemoteSync(float serverTime, double sentAt)
    {
        _remoteBaseTime = serverTime;
        _remoteSyncTime = sentAt;
        _isRemote = true;
        IsActive = true;
    }

    public void ApplyForcedTime(float time)
    {
        time = Mathf.Max(0f, time);

        if (TimerConfigValues.EnableTimeCap)
            time = Mathf.Min(time, TimerConfigValues.MaxTimeSeconds);

        _authoritativeTime = time;
        _remoteBaseTime = time;
        _remoteSyncTime = PhotonNetwork.Time;
        // Only the host or single player keeps counting locally. Everyone else reads from the base
        // and sync time set just above.
        _isRemote = !SemiFunc.IsMasterClientOrSingleplayer();
        IsActive = true;

        TimerChatNotifier.Instance.NotifyBonusTime(_authoritativeTime);

        TimerLog.Debug($"[Timer] Forced time applied: {time}s");
    }

    /// <summary>
    /// Same clamp and sync as ApplyForcedTime, but it posts the survivor notice instead of the
    /// bonus notice.
    /// </summary>
    public void ApplySurvivorBonusTime(float time)
    {
        time = Mathf.Max(0f, time);

        if (TimerConfigValues.EnableTimeCap)
            time = Mathf.Min(time, TimerConfigValues.MaxTimeSeconds);

        _authoritativeTime = time;
        _remoteBaseTime = time;
        _remoteSyncTime = PhotonNetwork.Time;
        _isRemote = !SemiFunc.IsMasterClientOrSingleplayer();
        IsActive = true;

        TimerChatNotifier.Instance.NotifySurvivor(_authoritativeTime);

        TimerLog.Debug($"[Timer] Forced time (silent): {time}s");
    }

    public void ForceTimeUp()
    {
        // Does nothing once the timer is inactive, so the time-up penalty cannot run twice through
        // here.
        if (!IsActive) return;
        OnTimeUp();
    }

    public void TogglePause()
    {
        if (!IsActive) return;
        IsPaused = !IsPaused;

        // Chat is told the time at the moment of stopping or resuming.
        if (IsPaused)
            TimerChatNotifier.Instance.NotifyTimerStop(CurrentTime);
        else
            TimerChatNotifier.Instance.NotifyTimerResume(CurrentTime);

        TimerLog.Debug("[Timer] Pause toggled → " + (IsPaused ? "PAUSED" : "RUNNING"));
    }

    /// <summary>
    /// Sets the flag directly, with no active check and no chat notice.
    /// </summary>
    public void SetPaused(bool paused)
    {
        IsPaused = paused;
    }
}
