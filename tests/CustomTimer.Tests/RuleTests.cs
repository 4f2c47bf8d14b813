/*
 * Checks the rules behind the timer. These are the start time built from base, stage bonus, player
 * scaling, override and cap; the stage category taken from a level name; threshold parsing; and
 * the clock and spoken text in English and Japanese. Most cases call the rule classes directly
 * after Host.Start has loaded the given settings.
 */
using System.Collections.Generic;
using System.IO;
using CustomTimer.Core;
using Xunit;

namespace CustomTimer.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the start time, stage categories, thresholds, text and
    /// locale.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A cap of 600 cuts 600 + 60 = 660 to 600, while a cap of 900 leaves 600 unchanged. 60 −
        /// 120 is floored at 0, and scaling turned off or eight players adds nothing. Of the
        /// override entries only "FACTORY : 45" parses; it matches "Old Factory Floor" regardless
        /// of case, giving 645.
        /// </summary>
        [Theory]
        [InlineData("[Timer]\nEnableTimeCap = true\nMaxTimeSeconds = 600\n[Stage Bonus]\nManor = 60\n", "Manor Level", 6, 600)]
        [InlineData("[Timer]\nEnableTimeCap = true\nMaxTimeSeconds = 900\n", "Manor Level", 6, 600)]
        [InlineData("[Timer]\nBaseInitialTime = 60\n[Stage Bonus]\nMuseum = -120\n", "Museum", 6, 0)]
        [InlineData("[Player Scaling]\nEnable = false\n", "Manor Level", 1, 600)]
        [InlineData("", "Manor Level", 8, 600)]
        [InlineData("[Stage Override]\nStageTimeOverrides = bad, a:b:c, :5, x:y, FACTORY : 45\n", "Old Factory Floor", 6, 645)]
        public void InitialTimeCapsFloorsScalesAndParsesOverrides(string settings, string level, int players, int expected)
        {
            Host.Start(settings, players: players);
            Game.LoadLevel(level);

            Assert.Equal(expected, InitialTimeCalculator.Calculate());
        }

        [Fact]
        public void WrittenBackOverridesMatchBeforeTheSettingsAreReadAgain()
        {
            Host.Start(players: 6);
            Game.LoadLevel("Old Factory");

            // The override is trimmed and lowercased on write, and the calculation sees it at once
            // without a reload.
            StageOverrideResolver.WriteBack(new Dictionary<string, int> { [" Factory "] = 45 });

            Assert.Equal(645, InitialTimeCalculator.Calculate());
            Assert.Contains("StageTimeOverrides = factory:45", File.ReadAllText(Host.ConfigPath));
        }

        /// <summary>
        /// Names match regardless of case, and a level with none of them, empty or "Factory", falls
        /// to Other.
        /// </summary>
        [Theory]
        [InlineData("Museum Manor", "Museum")]
        [InlineData("MANOR arctic", "Manor")]
        [InlineData("Arctic Wizard", "Arctic")]
        [InlineData("wizard", "Wizard")]
        [InlineData("", "Other")]
        [InlineData("Factory", "Other")]
        public void StageCategoryIsTheFirstNameFound(string level, string expected)
        {
            Assert.Equal(expected, StageCategoryResolver.Resolve(level).ToString());
        }

        [Fact]
        public void ThresholdsSkipBlanksNegativesAndDuplicatesNeverFireAtTenOrLessAndKeepTheCooldown()
        {
            // The parsed thresholds are 45, 43, 25 and 8, since the blank, -5, x and the second 45
            // are dropped. 8 is at or below ten and never fires, and 43 falls inside the cooldown
            // after 45, so only 45 and 25 are announced across the 46 seconds.
            Host.Start("[Chat Notify]\nThresholdSeconds = 45, ,-5,45,x,43,25,8\nEnableCountdown = false\n", players: 1);
            Host.StartRound();
            Host.Chat("/timeset 47");

            var output = Host.Wait(46);

            Assert.Equal(new[] { "[Truck] [TIMER] Time: 00:45", "[Truck] [TIMER] Time: 00:25" }, Host.Lines(output, "[Truck]"));
        }

        /// <summary>
        /// Milliseconds are cut, not rounded (.6789 gives .678), and negative time shows as zero.
        /// </summary>
        [Theory]
        [InlineData(125.6789f, true, "02:05.678")]
        [InlineData(125.6789f, false, "02:05")]
        [InlineData(-3f, true, "00:00.000")]
        public void ClockText(float seconds, bool withMilliseconds, string expected)
        {
            Assert.Equal(expected, TimerTextFormatter.FormatTime(seconds, withMilliseconds));
        }

        /// <summary>
        /// 59.2 becomes 60 seconds and so "1 minute". Zero parts are left out, so 120 is "2分",
        /// singular words are used for one, and negative time is "0秒".
        /// </summary>
        [Theory]
        [InlineData(61f, false, "1 minute 1 second")]
        [InlineData(125f, false, "2 minutes 5 seconds")]
        [InlineData(59.2f, false, "1 minute")]
        [InlineData(1f, false, "1 second")]
        [InlineData(61f, true, "1分1秒")]
        [InlineData(120f, true, "2分")]
        [InlineData(-5f, true, "0秒")]
        public void SpokenText(float seconds, bool japanese, string expected)
        {
            Assert.Equal(expected, TimerTextFormatter.FormatTimeForTTS(seconds, japanese));
        }

        /// <summary>
        /// ja-JP is matched regardless of case. The first chat line is the start message and the
        /// last is the time-up message, which stays English.
        /// </summary>
        [Theory]
        [InlineData("ja-JP", "タイマースタート 残り12分30秒")]
        [InlineData("ja-jp", "タイマースタート 残り12分30秒")]
        [InlineData("fr-FR", "Timer started with 12 minutes 30 seconds")]
        public void ChatIsJapaneseUnderJaJpAndTimeUpIsAlwaysEnglish(string locale, string start)
        {
            Host.Start(players: 1);
            LocalizationManager.instance.ttsLocale = locale;

            Host.StartRound();
            Host.Chat("/timeset 1");
            Host.Wait(2);

            Assert.Equal(new[] { start, "Time Up" }, new[] { Host.Received(Host.Output)[0], Host.Received(Host.Output)[^1] });
        }
    }
}
