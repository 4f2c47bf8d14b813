/*
 * Plugin entry point. On load it keeps its GameObject alive across scenes, applies every Harmony
 * patch, creates the TimerManager and binds the config. Each frame, on the host or in singleplayer
 * and only while the timer is active, it advances the countdown and applies the blackout override
 * once per level. It also pushes the current time to other players every ten seconds.
 */
using BepInEx;
using BepInEx.Logging;
using CustomTimer.Config;
using CustomTimer.Core;
using HarmonyLib;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace CustomTimer
{
    [BepInPlugin("Brimenix.CustomTimer", "CustomTimer", "0.3.0")]
    public class CustomTimer : BaseUnityPlugin
    {
        /// <summary>
        /// Seconds since the last periodic sync. It resets to zero on each send, so any fraction
        /// past ten seconds is dropped.
        /// </summary>
        private float _syncElapsed = 0f;
        private const float SYNC_INTERVAL = 10f;

        internal static CustomTimer Instance { get; private set; } = null!;
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        private void Awake()
        {
            Instance = this;

            // Detaching from the parent and marking HideAndDontSave keeps this object from being
            // unloaded with a scene, so Update keeps driving the timer.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            Patch();
            _ = new TimerManager();
            TimerConfig.Bind(Config);

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        internal void Patch()
        {
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        private void Update()
        {
            var timerManager = TimerManager.Instance;
            if (timerManager == null || !timerManager.IsActive)
                return;

            // Only the host ticks the clock. Clients get their time from the sync RPCs.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            timerManager.Tick(Time.deltaTime);

            // Blackout
            var roundDirector = RoundDirector.instance;
            // BlackoutHandled is set even when the override is off, so this block runs at most
            // once until the state is reset.
            if (roundDirector && roundDirector.allExtractionPointsCompleted && !TimerState.BlackoutHandled)
            {
                if (TimerConfigValues.EnableBlackoutOverride)
                {
                    timerManager.ApplyForcedTime(TimerConfigValues.BlackoutOverrideSeconds);

                    // Sends at once so clients don't wait up to ten seconds for the next periodic
                    // sync.
                    if (SemiFunc.IsMultiplayer())
                        Net.CustomTimerNet.Instance.SyncTimer(timerManager.CurrentTime);
                }

                TimerState.BlackoutHandled = true;
            }

            // normal sync
            _syncElapsed += Time.deltaTime;

            // At 60 frames per second this sends about every 600 frames. SyncTimer does nothing in
            // singleplayer.
            if (_syncElapsed >= SYNC_INTERVAL)
            {
                _syncElapsed = 0f;
                Net.CustomTimerNet.Instance.SyncTimer(timerManager.CurrentTime);
            }
        }
    }
}
