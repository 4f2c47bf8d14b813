/*
 * Plays timer rounds on the host through extraction point state changes, chat commands and waits,
 * then reads the truck, chat, RPC and player lines from the captured output. The timer starts on
 * the first Active point, counts down and announces thresholds and the last ten seconds. It adds
 * bonuses on Complete. At zero it runs the configured time-up action, waiting while an extraction
 * is open and skipping the penalty in the shop.
 */
using System.Linq;
using Xunit;
using State = ExtractionPoint.State;

namespace CustomTimer.Tests
{
    /// <summary>
    /// A round on the host: start, countdown, extraction, blackout and time-up.
    /// </summary>
    public class RoundTests
    {
        [Fact]
        public void FirstActiveStartsTheTimerWithEveryBonus()
        {
            Host.Start("[Stage Bonus]\nManor = 60\n[Stage Override]\nStageTimeOverrides = manor:120\n", players: 4);

            var output = Host.StartRound("Manor Level");

            // 600 + 60 (Manor) + 120 (override) + 2 missing players × 30
            Assert.Contains("[Truck] [TIMER] Start: 14:00", output);
            // The start time goes to the other clients as an RPC and also to every player's chat.
            Assert.Contains("RPC RPC_CustomTimer_SyncTime(840, ", output);
            Assert.Equal(4, Host.Lines(output, "[Chat] Player").Count(l => l.EndsWith("): Timer started with 14 minutes")));
            // A second Active point does not restart the timer.
            Assert.DoesNotContain("Start:", Host.Extract(1, State.Active));
        }

        [Theory]
        [InlineData("[General]\nEnabled = false\n", "host")]
        [InlineData(null, "client")]
        public void ActiveStartsNothingWhenDisabledOrOnAClient(string settings, string mode)
        {
            Host.Start(settings, mode: mode);

            var output = Host.StartRound() + Host.Wait(1);

            Assert.DoesNotContain("Start:", output);
            Assert.Null(Host.Hud());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ThresholdCrossingGoesToTheTruckAndToChatWhenEnabled(bool thresholdChat)
        {
            Host.Start($"[Chat Notify]\nEnableThresholdChat = {thresholdChat.ToString().ToLowerInvariant()}\n", players: 1);
            Host.StartRound();
            Host.Chat("/timeset 61");

            // From 61 seconds, two seconds cross the 60 threshold once. The truck message is sent
            // either way, while the chat line, just the number, is sent only when the setting is
            // on.
            var output = Host.Wait(2);

            Assert.Equal(new[] { "[Truck] [TIMER] Time: 01:00" }, Host.Lines(output, "[Truck]"));
            Assert.Equal(thresholdChat ? new[] { "60" } : new string[0], Host.Received(output));
        }

        [Fact]
        public void LastTenSecondsAreCountedDownOnceEachAndAgainAfterAddedTime()
        {
            Host.Start(players: 1);
            Host.StartRound();
            // From 12 seconds, 2.2 seconds cross ten and "10" is said. Setting 11 puts the clock
            // back above ten, so "10" is said again and the count then runs down to "1".
            Host.Chat("/timeset 12");
            var output = Host.Wait(2.2f);
            Host.Chat("/timeset 11");

            output += Host.Wait(11.5f);

            // The filter keeps only the number-only countdown lines and drops the timer messages
            // that the /timeset commands send.
            Assert.Equal(new[] { "10", "10", "9", "8", "7", "6", "5", "4", "3", "2", "1" },
                Host.Received(output).Where(l => int.TryParse(l, out _)));
            Assert.Contains("[Truck] [TIMER] Time: 00:09", output);
        }

        [Theory]
        [InlineData(State.LookAtUI)]
        [InlineData(State.Active)]
        public void TimeUpWaitsAtZeroDuringAnExtraction(State release)
        {
            Host.Start();
            Host.StartRound();
            Host.Extract(0, State.Open);
            // With point 0 Open, the clock holds at 00:00.000, and Time up waits until the point
            // leaves Open, whether to LookAtUI or back to Active.
            Host.Chat("/timeset 1");

            Assert.DoesNotContain("Time up", Host.Wait(3));
            Assert.Contains("<b>00:00.000</b>", Host.Hud());
            Assert.Contains("[Truck] [TIMER] Time up", Host.Extract(0, release));
        }

        [Fact]
        public void CompleteAddsTheBonusOncePerExtractionPoint()
        {
            Host.Start(players: 1);
            Host.StartRound();
            Host.Chat("/timeset 100");

            // Complete adds 300 seconds, so 100 + 300 = 400 is spoken as 6 minutes 40 seconds.
            // Completing the same point again adds nothing.
            Assert.Equal(new[] { "Timer 6 minutes 40 seconds" }, Host.Received(Host.Extract(0, State.Complete)));
            Host.Extract(0, State.Active);
            Assert.Empty(Host.Received(Host.Extract(0, State.Complete)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CompleteAfterATimeUpGivesSurvivorsTheBonusFiveSecondsLater(bool survivor)
        {
            Host.Start(players: 2);
            Host.StartRound();
            // finalHeal decides whether player 2 survives the time-up.
            GameDirector.instance.PlayerList[1].finalHeal = survivor;
            Host.Chat("/timeset 1");
            Host.Wait(2);

            // This Complete comes after the time-up. Nothing is said in the next 4.6 seconds, so
            // the survivor bonus lands between 4.6 and 5.6 seconds after it.
            var output = Host.Extract(1, State.Complete) + Host.Wait(4.5f);
            Assert.DoesNotContain("survived", output);

            output = Host.Wait(1);
            Assert.Empty(Host.Received(output, "Player 1"));
            // Only player 2 is told, and the clock comes back only when someone survived.
            Assert.Equal(survivor ? new[] { "You survived. 5 minutes" } : new string[0], Host.Received(output, "Player 2"));
            Assert.Equal(survivor, Host.Hud() != null);
        }

        [Fact]
        public void AllPointsCompleteForceTheBlackoutTimeOnceAndLaterBonusesAreIgnored()
        {
            Host.Start(players: 2);
            Host.StartRound();
            // Two points are completed before the time-up, so the Complete on point 2 finishes all
            // of them.
            Host.Extract(0, State.Complete);
            Host.Extract(1, State.Complete);
            GameDirector.instance.PlayerList[1].finalHeal = true;
            Host.Chat("/timeset 1");
            Host.Wait(2);
            Host.Chat("/timeset 100");

            // The last Complete still adds its bonus; the survivor bonus due five seconds after it
            // comes after the blackout and is ignored.
            var output = Host.Extract(2, State.Complete) + Host.Wait(6);

            // After 100 + 300, the blackout forces the clock to 60 seconds and syncs that value.
            Assert.Equal(new[] { "Timer 6 minutes 40 seconds", "Timer 1 minute" }, Host.Received(output, "Player 2"));
            Assert.Contains("RPC RPC_CustomTimer_SyncTime(60, ", output);
            Assert.Contains("<b>00:5", Host.Hud());
            Host.Chat("/timeset 40");
            // The forced 60 is applied once: after /timeset 40 no further sync of 60 appears.
            Assert.DoesNotContain("SyncTime(60, ", Host.Wait(1));
        }

        [Theory]
        [InlineData("KillAll", "[Player] Player 1 died|[Player] Player 2 died")]
        [InlineData("KillNonTruckPlayers", "[Player] Player 1 died")]
        [InlineData("ReloadImmediate", "[RunManager] Scene restarts: Manor Level")]
        public void TimeUpRunsThePenalty(string action, string penalty)
        {
            Host.Start($"[TimeUp]\nAction = {action}\n", players: 2);
            Host.StartRound();
            // Player 2 counts as in the truck. KillNonTruckPlayers therefore kills only player 1,
            // KillAll kills both, and ReloadImmediate restarts the scene instead.
            GameDirector.instance.PlayerList[1].finalHeal = true;
            Host.Chat("/timeset 1");

            var output = Host.Wait(2);

            Assert.Contains("[Truck] [TIMER] Time up", output);
            // The last chat line to player 2 is "Time Up", and the clock hides afterwards.
            Assert.Equal("Time Up", Host.Received(output, "Player 2").Last());
            Assert.Equal(penalty, string.Join("|", Host.Lines(output, "[Player]").Concat(Host.Lines(output, "[RunManager]"))));
            Assert.Null(Host.Hud());
        }

        [Fact]
        public void TimeUpInTheShopRunsNoPenalty()
        {
            Host.Start(players: 1);
            Game.LoadShop();
            // In the shop, the clock set by /timeset runs down, and reaching zero only logs the
            // skip; nobody dies.
            Host.Chat("/timeset 1");

            var output = Host.Wait(2);

            Assert.Contains("Skip shop TimeUp", output);
            Assert.DoesNotContain("died", output);
        }
    }
}
