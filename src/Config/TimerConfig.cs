/*
 * Declares the mod's BepInEx settings and a read-only facade over them. TimerConfig.Bind registers
 * every entry against the given ConfigFile, reading saved values or writing the defaults. Bind
 * must run before anything reads TimerConfigValues, because its properties dereference these
 * static fields, which stay null until then. Each property reads .Value on every call, so later
 * edits to the config are seen without binding again. AddOrUpdateStageOverride is the one writer
 * here: it edits stage overrides through StageOverrideResolver, which replaces its parsed cache
 * and saves the file.
 */
using BepInEx.Configuration;
using CustomTimer.Core;

namespace CustomTimer.Config
{
    /// <summary>
    /// TimerConfig and its values API
    /// </summary>
    internal static class TimerConfig
    {
        /// <summary>General</summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>Timer</summary>
        public static ConfigEntry<int> BaseInitialTime;
        public static ConfigEntry<int> ExtractionBonusTime;
        public static ConfigEntry<TimeUpAction> TimeUpActionMode;

        /// <summary>Blackout</summary>
        public static ConfigEntry<bool> EnableBlackoutOverride;
        public static ConfigEntry<int> BlackoutOverrideSeconds;

        /// <summary>Timer: max cap</summary>
        public static ConfigEntry<bool> EnableTimeCap;
        public static ConfigEntry<int> MaxTimeSeconds;

        /// <summary>Player Scaling</summary>
        public static ConfigEntry<bool> EnablePlayerScaling;
        public static ConfigEntry<int> PlayerScalingThreshold;
        public static ConfigEntry<int> PlayerScalingSecondsPerPlayer;

        /// <summary>Stage Bonus</summary>
        public static ConfigEntry<int> StageBonus_Museum;
        public static ConfigEntry<int> StageBonus_Manor;
        public static ConfigEntry<int> StageBonus_Arctic;
        public static ConfigEntry<int> StageBonus_Wizard;
        public static ConfigEntry<int> StageBonus_Other;

        /// <summary>Stage override</summary>
        public static ConfigEntry<string> StageTimeOverrides;

        /// <summary>Chat Notification</summary>
        public static ConfigEntry<bool> EnableChatNotify;
        public static ConfigEntry<bool> EnableTruckNotify;
        public static ConfigEntry<bool> EnableChatThreshold;
        public static ConfigEntry<string> ChatNotifyThresholdSeconds;
        public static ConfigEntry<bool> EnableChatCountdown;
        public static ConfigEntry<bool> EnableChatBonusNotify;
        public static ConfigEntry<float> ChatNotifyCooldownSeconds;

        /// <summary>HUD</summary>
        public static ConfigEntry<bool> EnableHUD;

        /// <summary>Debug</summary>
        public static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Bind
        /// </summary>
        /// <param name="config">ConfigFile</param>
        internal static void Bind(ConfigFile config)
        {
            // Bind takes a section, a key, a default and a description. When the file already
            // holds the key, the stored value is returned instead of the default.
            Enabled = config.Bind("General", "Enabled", true, "Enable or disable CustomTimer");

            // The range makes BepInEx clamp out-of-range values into 0 to 3600.
            // InitialTimeCalculator starts from this value and then adds the stage, override and
            // player bonuses.
            BaseInitialTime = config.Bind(
                "Timer",
                "BaseInitialTime",
                600,
                new ConfigDescription(
                    "Initial timer value (seconds). Must be >= 0",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );

            // Clamped to 0 to 3600, like the base time, and exposed as
            // TimerConfigValues.ExtractionBonusTime.
            ExtractionBonusTime = config.Bind(
                "Timer",
                "ExtractionBonusTime",
                300,
                new ConfigDescription(
                    "Bonus time added when extraction is completed (seconds). Must be >= 0",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );

            // Stored under its own TimeUp section with the key Action. As an enum entry, the file
            // holds a TimeUpAction member name, and the default is KillNonTruckPlayers.
            TimeUpActionMode = config.Bind(
                "TimeUp",
                "Action",
                TimeUpAction.KillNonTruckPlayers,
                "Behavior when timer reaches zero"
            );

            EnableBlackoutOverride = config.Bind(
                "Blackout",
                "EnableBlackoutOverride",
                true,
                "When stage becomes blackout, force timer to a specific value (host authoritative)."
            );

            // Paired with EnableBlackoutOverride and clamped to 0 to 3600 like the other second
            // counts.
            BlackoutOverrideSeconds = config.Bind(
                "Blackout",
                "BlackoutOverrideSeconds",
                60,
                new ConfigDescription(
                    "Forced timer value (seconds) applied when blackout starts.",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );

            // InitialTimeCalculator applies the cap after all bonuses. With base 600, a +120 stage
            // bonus and a 600 cap, the start time becomes 600 rather than 720.
            EnableTimeCap = config.Bind(
                "Timer",
                "EnableTimeCap",
                false,
                "Clamp timer so it never exceeds MaxTimeSeconds (affects AddTime / forced time)."
            );

            // InitialTimeCalculator reads this only when EnableTimeCap is true. A value of 0 with
            // the cap on makes the start time 0.
            MaxTimeSeconds = config.Bind(
                "Timer",
                "MaxTimeSeconds",
                600,
                new ConfigDescription(
                    "Maximum timer value (seconds) when EnableTimeCap is true.",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );

            // When this is off, InitialTimeCalculator leaves the player bonus at 0 whatever the
            // two settings below say.
            EnablePlayerScaling = config.Bind(
                "Player Scaling",
                "Enable",
                true,
                "Enable time bonus based on player count"
            );

            // The bonus counts the players below this number: with 6 here and four players
            // present, two are missing. A threshold of 0 never yields a bonus.
            PlayerScalingThreshold = config.Bind(
                "Player Scaling",
                "Threshold",
                6,
                new ConfigDescription(
                    "Player count threshold. No bonus when current players >= this value.",
                    new AcceptableValueRange<int>(0, 16)
                )
            );

            // Multiplied by the missing count, so 2 missing players at the default of 30 add 60 s
            // to the start time.
            PlayerScalingSecondsPerPlayer = config.Bind(
                "Player Scaling",
                "SecondsPerMissingPlayer",
                30,
                new ConfigDescription(
                    "Bonus seconds added per missing player below threshold.",
                    new AcceptableValueRange<int>(0, 600)
                )
            );

            // Stage bonuses accept values down to -3600 so that a category can shorten the timer;
            // InitialTimeCalculator floors the final result at 0. StageCategoryResolver chooses
            // which bonus applies by looking for a substring in the level name.
            StageBonus_Museum = config.Bind(
                "Stage Bonus",
                "Museum",
                0,
                new ConfigDescription(
                    "Additional time (seconds) for Museum stages",
                    new AcceptableValueRange<int>(-3600, 3600)
                )
            );

            StageBonus_Manor = config.Bind(
                "Stage Bonus",
                "Manor",
                0,
                new ConfigDescription(
                    "Additional time (seconds) for Manor stages",
                    new AcceptableValueRange<int>(-3600, 3600)
                )
            );

            StageBonus_Arctic = config.Bind(
                "Stage Bonus",
                "Arctic",
                0,
                new ConfigDescription(
                    "Additional time (seconds) for Arctic stages",
                    new AcceptableValueRange<int>(-3600, 3600)
                )
            );

            StageBonus_Wizard = config.Bind(
                "Stage Bonus",
                "Wizard",
                0,
                new ConfigDescription(
                    "Additional time (seconds) for Wizard stages",
                    new AcceptableValueRange<int>(-3600, 3600)
                )
            );

            // Applies to every level name that contains none of museum, manor, arctic or wizard,
            // including an empty name.
            StageBonus_Other = config.Bind(
                "Stage Bonus",
                "Other",
                0,
                new ConfigDescription(
                    "Additional time (seconds) for other or modded stages",
                    new AcceptableValueRange<int>(-3600, 3600)
                )
            );

            // StageOverrideResolver splits this on commas, and each entry needs exactly one colon.
            // Keys match case-insensitively as substrings of the level name, so "manor:120" adds
            // 120 s on any level whose name contains manor. Malformed entries are skipped. The
            // parsed form is cached at first use, so a later change to this string reaches lookups
            // only through WriteBack.
            StageTimeOverrides = config.Bind(
                "Stage Override",
                "StageTimeOverrides",
                "",
                "Custom stage time overrides added to BaseInitialTime. " +
                "Format: stageName:seconds,stageName:seconds"
            );

            // ===== Chat Notification =====

            EnableChatNotify = config.Bind(
                "Chat Notify",
                "Enable",
                true,
                "Enable host-authoritative chat notifications for timer events."
            );

            // Checked both in the Notify methods and inside SendTruckMessage, so turning it off
            // silences all truck screen output from TimerChatNotifier, threshold and countdown
            // lines included.
            EnableTruckNotify = config.Bind(
                "Truck Notify",
                "Enable",
                true,
                "Enable timer notifications on the truck screen display."
            );

            // When this is off, HandleCountdown returns before sending either the chat numbers or
            // the truck screen time for the last ten seconds.
            EnableChatCountdown = config.Bind(
                "Chat Notify",
                "EnableCountdown",
                true,
                "Enable chat countdown notifications from 10 to 1 seconds."
            );

            // NotifyBonusTime sends chat only when both this and EnableChatNotify are on. Its
            // truck message does not depend on this flag.
            EnableChatBonusNotify = config.Bind(
                "Chat Notify",
                "EnableBonusChat",
                true,
                "Enable chat notifications when bonus time is added or time is modified."
            );

            // Gates only the chat side of threshold notices. With it off, HandleThreshold still
            // posts the crossed threshold to the truck screen and still starts the cooldown.
            EnableChatThreshold = config.Bind(
                "Chat Notify",
                "EnableThresholdChat",
                false,
                "Enable chat notifications when remaining time crosses threshold seconds."
            );

            // TimerChatNotifier parses this once into a set of positive integers. Blanks,
            // non-numbers, zero and negatives are dropped, and duplicates collapse. Values of 10
            // or less never fire, because HandleThreshold returns at or below 10 s, where the
            // countdown takes over.
            ChatNotifyThresholdSeconds = config.Bind(
                "Chat Notify",
                "ThresholdSeconds",
                "60,30,20,10",
                "Seconds at which threshold notifications are triggered (comma-separated)."
            );

            // HandleThreshold compares this against the Time.time elapsed since the last threshold
            // notice. A crossing that falls within the interval is dropped, not queued.
            ChatNotifyCooldownSeconds = config.Bind(
                "Chat Notify",
                "CooldownSeconds",
                5f,
                new ConfigDescription(
                    "Minimum interval (seconds) between chat notifications.",
                    new AcceptableValueRange<float>(0f, 60f)
                )
            );

            // HUD
            EnableHUD = config.Bind("HUD", "EnableHUD", true, "Show timer HUD");

            // Debug
            DebugLog = config.Bind("Debug", "DebugLog", false, "Enable debug logging");
        }

        /// <summary>
        /// Merge override
        /// </summary>
        /// <param name="stageName"></param>
        /// <param name="seconds"></param>
        public static void AddOrUpdateStageOverride(string stageName, int seconds)
        {
            // An empty key would match every level, since every string contains the empty string.
            if (string.IsNullOrEmpty(stageName))
                return;

            // Stored lowercase because TryGetOverride lowercases the level name before matching,
            // so "Manor" and "manor" become one entry.
            string key = stageName.ToLowerInvariant();

            // This is a copy of the parsed overrides, so the cache changes only when WriteBack
            // rebuilds it from the edited dictionary.
            var dict = StageOverrideResolver.GetAllOverridesMutable();
            // Indexer assignment adds a new stage or replaces an existing value, so a second call
            // with the same name keeps the latest seconds.
            dict[key] = seconds;

            // WriteBack rebuilds the cache from this dictionary, rewrites the StageTimeOverrides
            // string and saves the config file. The change therefore applies to the next
            // InitialTimeCalculator run and persists.
            StageOverrideResolver.WriteBack(dict);

            CustomTimer.Logger.LogInfo($"[Timer] Stage override updated: {key} → {seconds}s");
        }
    }

    /// <summary>
    /// TimerConfig value API
    /// </summary>
    internal static class TimerConfigValues
    {
        /// <summary>active flag</summary>
        public static bool Enabled => TimerConfig.Enabled.Value;

        /// <summary>The initial time without extraction success.</summary>
        public static int BaseInitialTime => TimerConfig.BaseInitialTime.Value;

        /// <summary>How many seconds should be bonus time after extraction be successful? (e.g. 5min)</summary>
        public static int ExtractionBonusTime => TimerConfig.ExtractionBonusTime.Value;

        /// <summary>TimeUpAction mode</summary>
        public static TimeUpAction TimeUpAction => TimerConfig.TimeUpActionMode.Value;

        /// <summary>HUD flag</summary>
        public static bool EnableHUD => TimerConfig.EnableHUD.Value;

        /// <summary>debugLog flag</summary>
        public static bool DebugLog => TimerConfig.DebugLog.Value;

        /// <summary>Player Scaling flag</summary>
        public static bool EnablePlayerScaling => TimerConfig.EnablePlayerScaling.Value;

        /// <summary>Using threshold to calculate</summary>
        public static int PlayerScalingThreshold => TimerConfig.PlayerScalingThreshold.Value;

        /// <summary>The value of time to add</summary>
        public static int PlayerScalingSecondsPerPlayer => TimerConfig.PlayerScalingSecondsPerPlayer.Value;

        /// <summary>Blackout flag</summary>
        public static bool EnableBlackoutOverride => TimerConfig.EnableBlackoutOverride.Value;

        /// <summary>BlackoutOverrideSeconds</summary>
        public static int BlackoutOverrideSeconds => TimerConfig.BlackoutOverrideSeconds.Value;

        /// <summary>EnableTimeCap flag</summary>
        public static bool EnableTimeCap => TimerConfig.EnableTimeCap.Value;

        /// <summary>MaxTimeSeconds</summary>
        public static int MaxTimeSeconds => TimerConfig.MaxTimeSeconds.Value;

        // =====================================================
        // Stage bonus
        // =====================================================

        /// <summary>Bonus for Museum stage</summary>
        public static int StageBonus_Museum => TimerConfig.StageBonus_Museum.Value;

        /// <summary>Bonus for Manor stage</summary>
        public static int StageBonus_Manor => TimerConfig.StageBonus_Manor.Value;

        /// <summary>Bonus for Arctic stage</summary>
        public static int StageBonus_Arctic => TimerConfig.StageBonus_Arctic.Value;

        /// <summary>Bonus for Wizard stage</summary>
        public static int StageBonus_Wizard => TimerConfig.StageBonus_Wizard.Value;

        /// <summary>Bonus for other stages (modded, etc.)</summary>
        public static int StageBonus_Other => TimerConfig.StageBonus_Other.Value;

        /// <summary>Load stage override</summary>
        public static string StageTimeOverrides => TimerConfig.StageTimeOverrides.Value;

        // =====================================================
        // Chat Notification
        // =====================================================
        public static bool EnableChatNotify => TimerConfig.EnableChatNotify.Value;

        public static bool EnableChatCountdown => TimerConfig.EnableChatCountdown.Value;

        public static bool EnableChatThreshold => TimerConfig.EnableChatThreshold.Value;

        public static bool EnableChatBonusNotify => TimerConfig.EnableChatBonusNotify.Value;

        /// <summary>
        /// This is the raw string; TimerChatNotifier parses it only the first time a threshold
        /// check runs.
        /// </summary>
        public static string ChatNotifyThresholdSeconds => TimerConfig.ChatNotifyThresholdSeconds.Value;

        /// <summary>
        /// Float seconds, compared in HandleThreshold against the elapsed Time.time.
        /// </summary>
        public static float ChatNotifyCooldownSeconds => TimerConfig.ChatNotifyCooldownSeconds.Value;

        public static bool EnableTruckNotify => TimerConfig.EnableTruckNotify.Value;
    }
}
