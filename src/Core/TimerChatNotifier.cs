/*
 * Sends timer notices to players' chat and to the truck screen, on the master client only. A
 * single shared instance serves every caller. Tick receives the previous and current remaining
 * time so that it can detect threshold crossings above 10 s and the 10-to-1 countdown. The Notify
 * methods announce start, pause, resume, bonus, survival and time-up events. Chat goes through
 * SendChatToPlayers, which picks English or Japanese text from the TTS locale and sends to each
 * player separately; truck text goes through SendTruckMessage.
 */
using CustomTimer.Config;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CustomTimer.Core
{
    /// <summary>
    /// タイマー開始／終了をチャット通知する
    /// </summary>
    internal sealed class TimerChatNotifier
    {
        /// <summary>
        /// Created eagerly with a private constructor, so all callers share one set of countdown
        /// and threshold state, and the parsed thresholds are never re-read.
        /// </summary>
        public static TimerChatNotifier Instance { get; } = new TimerChatNotifier();

        HashSet<int> _thresholds;
        /// <summary>
        /// -1 means no second has been announced yet; it is reset to -1 whenever the time is above
        /// 10 s.
        /// </summary>
        int _lastCountdownSecond = -1;
        float _lastBonusNotifyTime = -999f;
        /// <summary>
        /// Starts far in the past so that the first threshold notice passes any cooldown, which is
        /// clamped to at most 60 s.
        /// </summary>
        float _lastThresholdNotifyTime = -999f;

        private TimerChatNotifier()
        {
        }

        /// =========================
        /// Tick（Timer.Update から呼ばれる）
        /// =========================
        /// <param name="previousTime"></param>
        /// <param name="currentTime"></param>
        public void Tick(float previousTime, float currentTime)
        {
            // Only the master client produces notices from the tick.
            if (!SemiFunc.IsMasterClient())
                return;

            // Nothing is announced here at or below 0; time-up has its own NotifyTimeUp.
            if (currentTime <= 0f)
                return;

            // The threshold check runs first. It ignores times at or below 10 s and the countdown
            // ignores times above 10 s, so one tick produces at most one of the two.
            HandleThreshold(previousTime, currentTime);
            HandleCountdown(currentTime);
        }

        /// <summary>
        /// TTS locale に応じて英語か日本語のチャットを送るためのlocaleを取得する
        /// </summary>
        /// <returns></returns>
        private static string GetNotificationLocale()
        {
            try
            {
                var localization = LocalizationManager.instance;
                // The Unity boolean check also rejects a destroyed manager, and the code
                // comparison ignores case, so ja-jp also counts.
                if (localization && string.Equals(
                    localization.TTSLocaleGetCode(),
                    "ja-JP",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return "ja-JP";
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the method falls back to English.
                TimerLog.Error($"[Timer] TTS locale lookup failed: {ex}");
            }

            return "en-US";
        }

        /// <summary>
        /// 全員に送る
        /// </summary>
        private void SendChatToAllPlayers(string englishMessage, string japaneseMessage = null)
        {
            SendChatToPlayers(englishMessage, japaneseMessage, aliveOnly: false);
        }
        /// <summary>
        /// 生きている人に送る
        /// </summary>
        private void SendChatToAlivePlayers(string englishMessage, string japaneseMessage = null)
        {
            SendChatToPlayers(englishMessage, japaneseMessage, aliveOnly: true);
        }

        private void SendChatToPlayers(string englishMessage, string japaneseMessage, bool aliveOnly, string forcedLocale = null)
        {
            if (!TimerConfigValues.EnableChatNotify)
                return;

            if (!GameDirector.instance)
                return;

            var players = GameDirector.instance.PlayerList;
            if (players == null)
                return;

            // The locale is resolved once per call and passed with every message. Japanese text is
            // used only when the locale is ja-JP and a Japanese string was given; otherwise the
            // English one goes out.
            var locale = forcedLocale ?? GetNotificationLocale();
            var message = locale == "ja-JP"
                ? (japaneseMessage ?? englishMessage)
                : englishMessage;

            foreach (var player in players)
            {
                if (player == null)
                    continue;

                // With aliveOnly set, players whose deadSet is true are skipped.
                if (aliveOnly && player.deadSet)
                    continue;

                // Each player gets a separate send, and a failure for one is caught so the loop
                // continues with the rest.
                TrySendChatMessage(player, message, locale);
            }
        }

        private void TrySendChatMessage(PlayerAvatar player, string message, string locale)
        {
            try
            {
                player.ChatMessageSend(message, locale);
            }
            catch (Exception ex)
            {
                TimerLog.Error($"[Timer] ChatMessageSend failed: {ex}");
            }
        }

        private void SendTruckMessage(string message)
        {
            if (!TimerConfigValues.EnableTruckNotify)
                return;

            if (TruckScreenText.instance == null)
                return;

            // The truck flag is checked here as well, so it also governs the threshold and
            // countdown lines, which call this directly.
            TruckScreenText.instance.MessageSendCustom("", message, 0);
        }

        // =========================
        // ← ここから Notify 系
        // =========================

        public void NotifyTimerStart(float startTime)
        {
            if (!SemiFunc.IsMasterClient())
                return;

            if (TimerConfigValues.EnableTruckNotify)
            {
                // The truck screen gets the formatted clock text, while chat gets the spoken-style
                // text; the Japanese chat variant passes true as the second formatting argument.
                var timeText = TimerTextFormatter.FormatTime(startTime, withMilliseconds: false);
                string message = $"[TIMER] Start: {timeText}";
                SendTruckMessage(message);
            }

            if (TimerConfigValues.EnableChatNotify)
            {
                SendChatToAllPlayers(
                    $"Timer started with {TimerTextFormatter.FormatTimeForTTS(startTime)}",
                    $"タイマースタート 残り{TimerTextFormatter.FormatTimeForTTS(startTime, true)}");
            }
        }

        public void NotifyTimerStop(float time)
        {
            if (!SemiFunc.IsMasterClient())
                return;

            if (TimerConfigValues.EnableTruckNotify)
            {
                // Neither the truck text nor the chat text carries a time value.
                string message = "[TIMER] Timer paused";
                SendTruckMessage(message);
            }

            if (TimerConfigValues.EnableChatNotify)
            {
                SendChatToAllPlayers(
                    "Timer paused",
                    "タイマー一時停止");
            }
        }

        public void NotifyTimerResume(float time)
        {
            if (!SemiFunc.IsMasterClient())
                return;

            if (TimerConfigValues.EnableTruckNotify)
            {
                var timeText = TimerTextFormatter.FormatTime(time, withMilliseconds: false);
                string message = $"[TIMER] Time: {timeText}";
                SendTruckMessage(message);
            }

            if (TimerConfigValues.EnableChatNotify)
            {
                SendChatToAllPlayers(
                    $"Timer resumed with {TimerTextFormatter.FormatTimeForTTS(time)}",
                    $"タイマー再開 残り{TimerTextFormatter.FormatTimeForTTS(time, true)}");
            }
        }

        public void NotifyTimeUp()
        {
            if (!SemiFunc.IsMasterClient())
                return;

            if (TimerConfigValues.EnableTruckNotify)
            {
                string message = "[TIMER] Time up";
                SendTruckMessage(message);
            }

            if (TimerConfigValues.EnableChatNotify)
            {
                // Sent with a forced en-US locale and no Japanese text, so every player gets the
                // same English line whatever the TTS locale.
                SendChatToPlayers("Time Up", null, aliveOnly: false, forcedLocale: "en-US");
            }
        }

        /// <summary>
        /// カウントダウン
        /// </summary>
        /// <param name="currentTime"></param>
        private void HandleCountdown(float currentTime)
        {
            if (!TimerConfigValues.EnableChatCountdown)
                return;

            // Above 10 s the last-second marker is reset, so if added time lifts the timer over 10
            // s, the countdown runs again when it drops back.
            if (currentTime > 10f)
            {
                _lastCountdownSecond = -1;
                return;
            }

            // Rounding up makes 9.3 s count as 10 and 0.2 s as 1, so 10 is announced as soon as
            // the time reaches 10 s and 1 during the final second.
            int sec = Mathf.CeilToInt(currentTime);

            // Each whole second is announced once, even though Tick runs many times within it.
            if (sec == _lastCountdownSecond)
                return;

            if (sec < 1 || sec > 10)
                return;

            _lastCountdownSecond = sec;
            string message = sec.ToString();
            // The truck line shows the exact remaining time, not the rounded second used in chat.
            var timeText = TimerTextFormatter.FormatTime(currentTime, withMilliseconds: false);
            string truckMessage = $"[TIMER] Time: {timeText}";

            SendChatToAllPlayers(message);
            SendTruckMessage(truckMessage);
        }

        /// <summary>
        /// 通知したい秒数を解析
        /// </summary>
        private void EnsureThresholdsParsed()
        {
            if (_thresholds != null)
                return;

            // Assigned before parsing, so an empty or invalid string still leaves an empty set and
            // is not parsed again.
            _thresholds = new HashSet<int>();

            string raw = TimerConfigValues.ChatNotifyThresholdSeconds;
            if (string.IsNullOrWhiteSpace(raw))
                return;

            foreach (var part in raw.Split(','))
            {
                // Only positive integers are kept: "60, 30,x,-5" gives {60, 30}, and the set drops
                // duplicates.
                if (int.TryParse(part.Trim(), out int sec) && sec > 0)
                {
                    _thresholds.Add(sec);
                }
            }
        }

        /// <summary>
        /// 経過秒数を通知する。
        /// 
        /// previousTimeとcurrentTimeの間に指定秒が通ったら通知する。
        /// </summary>
        private void HandleThreshold(float previousTime, float currentTime)
        {
            EnsureThresholdsParsed();

            if (_thresholds == null || _thresholds.Count == 0)
                return;

            // Thresholds of 10 or below never fire because this return comes first; the countdown
            // covers that range.
            if (currentTime <= 10f)
                return;

            // While the cooldown runs, the whole check is skipped, so a threshold crossed during
            // it is lost rather than delayed.
            if (Time.time - _lastThresholdNotifyTime < TimerConfigValues.ChatNotifyCooldownSeconds)
                return;

            int targetThreshold = -1;

            foreach (var t in _thresholds)
            {
                // A crossing means the time was above t before and is at or below it now, so 60.02
                // to 59.99 crosses 60. If one tick crosses several thresholds, only the largest is
                // announced.
                if (previousTime > t && currentTime <= t)
                {
                    if (targetThreshold < t)
                        targetThreshold = t;
                }
            }

            if (targetThreshold < 0)
                return;

            // The cooldown starts even when chat threshold notices are off and only the truck
            // screen is updated.
            _lastThresholdNotifyTime = Time.time;

            // The truck shows the threshold value rather than the exact current time.
            var timeText = TimerTextFormatter.FormatTime(targetThreshold, withMilliseconds: false);
            string truckMessage = $"[TIMER] Time: {timeText}";
            string message = targetThreshold.ToString();

            if (TimerConfigValues.EnableChatNotify &&
                TimerConfigValues.EnableChatThreshold)
            {
                SendChatToAllPlayers(message);
            }

            SendTruckMessage(truckMessage);
        }

        // =========================
        // ← ここから Notify 系 (追加 or 増量通知)
        // =========================

        public void NotifyBonusTime(float newTime)
        {
            if (!SemiFunc.IsMasterClient())
                return;

            if (TimerConfigValues.EnableTruckNotify)
            {
                var timeText = TimerTextFormatter.FormatTime(newTime, withMilliseconds: false);
                string message = $"[TIMER] Time: {timeText}";
                SendTruckMessage(message);
            }

            // Bonus chat needs both the general chat switch and the bonus switch; the truck line
            // needs only the truck switch.
            if (TimerConfigValues.EnableChatNotify &&
                TimerConfigValues.EnableChatBonusNotify)
            {
                SendChatToAllPlayers(
                    $"Timer {TimerTextFormatter.FormatTimeForTTS(newTime)}",
                    $"残り{TimerTextFormatter.FormatTimeForTTS(newTime, true)}");
            }
        }
        // =========================
        // ← ここから Notify 系 (生存者への通知)
        // =========================

        public void NotifySurvivor(float newTime)
        {
            if (!SemiFunc.IsMasterClient())
                return;

            // Survivor notices go to chat only, and only to players whose deadSet is false; no
            // truck screen message is sent.
            if (TimerConfigValues.EnableChatNotify)
            {
                SendChatToAlivePlayers(
                    $"You survived. {TimerTextFormatter.FormatTimeForTTS(newTime)}",
                    $"生き残った 残り{TimerTextFormatter.FormatTimeForTTS(newTime, true)}");
            }
        }
    }
}
