/*
 * Works out the countdown's starting seconds for the current level. LevelContext copies the level
 * name from RunManager. InitialTimeCalculator then adds three bonuses to the base time: a category
 * bonus chosen by StageCategoryResolver, an override bonus from StageOverrideResolver and a bonus
 * per missing player. It applies the optional cap and floors the result at 0. UpdateCurrentLevel
 * has to run before Calculate; otherwise the previous or empty name is used, and an empty name
 * gets only the Other bonus with no override.
 */
using CustomTimer.Config;
using CustomTimer.Core;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CustomTimer.Core
{
    /// <summary>
    /// ステージ情報ユーティリティ
    /// </summary>
    internal static class LevelContext
    {
        /// <summary>現在のレベル名</summary>
        public static string CurrentLevelName { get; private set; } = "";

        /// <summary>
        /// 現在のステージ名を更新
        /// </summary>
        public static void UpdateCurrentLevel()
        {
            // RunManager.levelCurrent が現在のステージ
            CurrentLevelName = RunManager.instance?.levelCurrent?.name ?? "";
        }
    }

    /// <summary>
    /// Initialタイマー計算
    /// </summary>
    internal static class InitialTimeCalculator
    {
        /// <summary>
        /// Initial time
        /// </summary>
        /// <returns></returns>
        public static int Calculate()
        {
            // Worked example: base 600, Manor bonus 60, override entry manor:120, and threshold 6
            // with 4 players at 30 s give 600 + 60 + 120 + 60 = 840. With the cap on at 600, the
            // result is 600.
            string stageName = LevelContext.CurrentLevelName;

            int finalTime = TimerConfigValues.BaseInitialTime;

            int playerBonus = 0;
            int stageBonusOnly = 0;
            int stageOverrideBonus = 0;

            // ===== Stage override =====
            if (StageOverrideResolver.TryGetOverride(
                    stageName,
                    out int overrideTime))
            {
                // The override adds to the base rather than replacing it, and it stacks with the
                // category bonus below.
                stageOverrideBonus = overrideTime;
                TimerLog.Debug($"[Timer] Stage override bonus matched ({stageName}) → +{stageOverrideBonus}s");
            }

            // ===== Stage bonus =====
            StageCategory category = StageCategoryResolver.Resolve(stageName);

            // Every name resolves to exactly one category, so exactly one of the five stage
            // bonuses is added; unmatched or empty names take StageBonus_Other.
            stageBonusOnly = category switch
            {
                StageCategory.Museum => TimerConfigValues.StageBonus_Museum,
                StageCategory.Manor => TimerConfigValues.StageBonus_Manor,
                StageCategory.Arctic => TimerConfigValues.StageBonus_Arctic,
                StageCategory.Wizard => TimerConfigValues.StageBonus_Wizard,
                _ => TimerConfigValues.StageBonus_Other
            };

            // ===== Player scaling =====
            if (TimerConfigValues.EnablePlayerScaling)
            {
                int threshold = TimerConfigValues.PlayerScalingThreshold;
                int secondsPerPlayer = TimerConfigValues.PlayerScalingSecondsPerPlayer;

                // The player count is taken at the moment Calculate runs.
                int playerCount = SemiFunc.PlayerGetAll().Count;
                // Clamped at 0 so that a group at or above the threshold gets no bonus rather than
                // a negative one. Threshold 6 with 8 players gives 0, not -2 × secondsPerPlayer.
                int missing = Mathf.Max(0, threshold - playerCount);

                playerBonus = missing * secondsPerPlayer;
            }

            // ===== Final calculation =====
            finalTime += stageBonusOnly + stageOverrideBonus + playerBonus;

            TimerLog.Debug(
                $"[Timer] InitialTime = Base({TimerConfigValues.BaseInitialTime})" +
                $" + Stage({stageBonusOnly})" +
                $" + Override({stageOverrideBonus})" +
                $" + Player({playerBonus})" +
                $" = {finalTime}s");

            // ===== Time cap (Initial) =====
            int uncappedInitial = finalTime;

            // The cap only lowers the sum; it never raises a smaller start time up to
            // MaxTimeSeconds.
            if (TimerConfigValues.EnableTimeCap)
            {
                finalTime = Mathf.Min(uncappedInitial, TimerConfigValues.MaxTimeSeconds);

                if (finalTime != uncappedInitial)
                {
                    TimerLog.Debug(
                        $"[Timer] InitialTime capped: {uncappedInitial}s → {finalTime}s" +
                        $" (−{uncappedInitial - finalTime}s)");
                }
            }

            // Negative stage or override bonuses can push the sum below 0: base 60 with a Museum
            // bonus of -120 gives -60, so the result is floored at 0. The floor runs after the
            // cap.
            return Mathf.Max(0, finalTime);
        }
    }

    /// <summary>
    /// Stage名前から大分類を判定
    /// </summary>
    internal static class StageCategoryResolver
    {
        /// <summary>
        /// The checks run in order, so a name containing both museum and manor resolves to Museum.
        /// </summary>
        public static StageCategory Resolve(string levelName)
        {
            if (string.IsNullOrEmpty(levelName))
                return StageCategory.Other;

            string lower = levelName.ToLowerInvariant();

            if (lower.Contains("museum")) return StageCategory.Museum;
            if (lower.Contains("manor")) return StageCategory.Manor;
            if (lower.Contains("arctic")) return StageCategory.Arctic;
            if (lower.Contains("wizard")) return StageCategory.Wizard;

            return StageCategory.Other;
        }
    }

    /// <summary>
    /// ステージ別の上書き時間
    /// </summary>
    internal static class StageOverrideResolver
    {
        /// <summary>
        /// Maps a stage key to seconds. It is null until first use, then parsed from config once,
        /// and after that replaced only by WriteBack.
        /// </summary>
        private static Dictionary<string, int> _cache;

        public static bool TryGetOverride(string levelName, out int seconds)
        {
            seconds = 0;

            if (string.IsNullOrEmpty(levelName))
                return false;

            EnsureParsed();

            string lower = levelName.ToLowerInvariant();

            // 部分一致
            foreach (var kvp in _cache)
            {
                // Substring match: a key such as manor matches any level name containing it. If
                // several keys match, the first in dictionary enumeration order wins.
                if (lower.Contains(kvp.Key))
                {
                    seconds = kvp.Value;
                    return true;
                }
            }

            return false;
        }

        private static void EnsureParsed()
        {
            // An empty dictionary also counts as parsed, so an empty config string is not read
            // again on later calls.
            if (_cache != null) return;

            _cache = new Dictionary<string, int>();

            string raw = TimerConfigValues.StageTimeOverrides;
            if (string.IsNullOrWhiteSpace(raw))
                return;

            var entries = raw.Split(',');

            foreach (var entry in entries)
            {
                // Entries without exactly one colon, such as "manor" or "a:b:c", are skipped
                // silently.
                var pair = entry.Split(':');
                if (pair.Length != 2)
                    continue;

                var stage = pair[0].Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(stage))
                    continue;

                // int.TryParse accepts surrounding spaces, so "manor: 120" parses. A non-numeric
                // value drops its entry, and a repeated stage key keeps its last value.
                if (int.TryParse(pair[1], out int sec))
                {
                    _cache[stage] = sec;
                }
            }
        }

        // =========================
        // 読み出し用
        // =========================
        public static Dictionary<string, int> GetAllOverridesMutable()
        {
            EnsureParsed();
            // Returns a copy so that callers can edit it freely.
            return new Dictionary<string, int>(_cache);
        }

        // =========================
        // 書き戻し
        // =========================
        public static void WriteBack(Dictionary<string, int> dict)
        {
            // The cache is rebuilt from the passed dictionary, and null counts as empty. Keys are
            // trimmed and lowercased in the cache as in the saved string, as EnsureParsed does.
            _cache = new Dictionary<string, int>();

            // Dictionary → 文字列化
            var sb = new System.Text.StringBuilder();

            foreach (var kvp in dict ?? new Dictionary<string, int>())
            {
                if (sb.Length > 0)
                    sb.Append(",");

                string key = (kvp.Key ?? "")
                    .Trim()
                    .ToLowerInvariant();

                if (string.IsNullOrEmpty(key))
                    continue;

                _cache[key] = kvp.Value;
                sb.Append(key);
                sb.Append(":");
                sb.Append(kvp.Value);
            }

            // Assigning Value updates the entry in memory, and Save writes the config file so that
            // the overrides survive a restart.
            TimerConfig.StageTimeOverrides.Value = sb.ToString();
            TimerConfig.StageTimeOverrides.ConfigFile.Save();

            TimerLog.Debug(
                "[Timer] StageTimeOverrides saved: " +
                TimerConfig.StageTimeOverrides.Value);
        }
    }
}
