/*
 * Drives the timer's host chat commands, the network sync between host and clients and the HUD
 * clock through the Host and Game helpers. It then checks the printed output, the settings file
 * and the clock's text. Each test calls Host.Start before anything else, because that resets the
 * output capture, the working folder and the cached state.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace CustomTimer.Tests
{
    /// <summary>
    /// Host chat commands, network sync and the HUD clock.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void TimePausesAndResumesAndTimeSetSetsTheTime()
        {
            // One player leaves five short of six, so the start is 600 + 5 × 30 = 750 seconds,
            // shown as 12:30.
            Host.Start(players: 1);
            Host.StartRound();

            Host.Chat("/time");
            Game.Wait(0.1f);
            var hud = Host.Hud();
            // Paused about a tenth of a second in, the clock reads 12:29.x with the colour tag
            // seen while paused, and two more seconds leave the text unchanged.
            Assert.StartsWith("<size=120%><sprite name=clock></size> <color=#888888><b>12:29.", hud);
            Game.Wait(2);
            Assert.Equal(hud, Host.Hud());
            Host.Chat("/time");
            Host.Chat("/timeset 100");

            var output = Host.Output;
            // Skip(1) drops the start message. The 12:29.9 left is spoken rounded up to 12 minutes
            // 30 seconds, and /timeset 100 gives 1 minute 40 seconds.
            Assert.Equal(new[] { "Timer paused", "Timer resumed with 12 minutes 30 seconds", "Timer 1 minute 40 seconds" },
                Host.Received(output).Skip(1));
            Assert.Contains("RPC RPC_CustomTimer_SetPause(True) -> Others", output);
            Assert.Contains("RPC RPC_CustomTimer_SetPause(False) -> Others", output);
            Assert.Contains("RPC RPC_CustomTimer_SyncTime(100, ", output);
            // Handled commands are not echoed to chat as the host's own message.
            Assert.DoesNotContain("[Chat] You", output);
        }

        [Fact]
        public void TimeMapSetStoresAnOverrideForAnOtherLevelThatTheNextStartUses()
        {
            Host.Start(players: 6);
            Game.LoadLevel("Manor Level");
            // Overrides are keyed by the lowercased level name, so the Old Factory entry is
            // written as "old factory:200".
            Host.Chat("/timemapset 50");
            Game.LoadLevel("Old Factory");
            Host.Chat("/timemapset 200");

            Assert.Contains("StageTimeOverrides = old factory:200", File.ReadAllText(Host.ConfigPath));
            // Six players give no scaling bonus, so the start is 600 + 200 = 800 seconds, 13:20.
            Assert.Contains("[Truck] [TIMER] Start: 13:20", Host.StartRound("Old Factory"));
        }

        [Fact]
        public void ClientsAreRefusedAndOtherMessagesReachChat()
        {
            Host.Start(mode: "client");
            Game.LoadLevel("Old Factory");

            Host.Chat("/time");
            Host.Chat("/timemapset 200");
            Host.Chat("/dance");
            Host.Chat("hello");

            // Only the two timer commands are refused; "/dance" and plain text pass through to
            // chat as typed.
            Assert.Equal(2, Host.Lines(Host.Output, "[Info").Count(l => l.EndsWith("[Timer] Host only command")));
            Assert.DoesNotContain("old factory", File.ReadAllText(Host.ConfigPath));
            Assert.Equal(new[] { "[Chat] You: /dance", "[Chat] You: hello" }, Host.Lines(Host.Output, "[Chat]"));
        }

        [Fact]
        public void HostSyncsClientsEveryTenSeconds()
        {
            Host.Start(players: 1);
            Host.StartRound();

            // The start sync falls before this window, and two syncs in the next 25 seconds fit a
            // ten-second interval.
            Assert.Equal(2, Host.Lines(Host.Wait(25), "[Photon] RPC RPC_CustomTimer_SyncTime(").Length);
        }

        [Fact]
        public void ClientFollowsTheHostsSyncAndPauseUntilItHostsARound()
        {
            Host.Start(mode: "client");
            Game.LoadLevel("Manor Level");
            Game.Wait(0.1f);
            var view = GameObject.Find("Pun Manager").GetComponent<PhotonView>();

            // This sync is 120 seconds, stamped with the current network time. After 4.5 seconds
            // the clock should read 115.5, which is 01:55.
            view.Receive("RPC_CustomTimer_SyncTime", 120f, PhotonNetwork.Time);
            Game.Wait(4.5f);
            Assert.Contains("<b>01:55.", Host.Hud());

            view.Receive("RPC_CustomTimer_SetPause", true);
            Game.Wait(1);
            // Once paused, the clock shows the synced 120 seconds rather than the time it had
            // counted down to, and the client sends no RPCs of its own.
            Assert.Contains("<color=#888888><b>02:00.000</b>", Host.Hud());
            Assert.DoesNotContain("[Photon]", Host.Output);

            // A later round that it hosts runs on its own clock, not on the last sync.
            Host.SetMode("host");
            // The four default players give 600 + 2 × 30 = 660 seconds, 11:00.
            Assert.Contains("[Truck] [TIMER] Start: 11:00", Host.StartRound());
        }

        [Fact]
        public void HudShowsTheClockInItsColoursAndHidesForTheStats()
        {
            Host.Start(players: 1);
            Game.LoadLevel("Manor Level");
            Game.Wait(0.1f);
            // After a level loads, the clock stays hidden until an extraction point turns Active.
            Assert.Null(Host.Hud());

            Host.Extract(0, ExtractionPoint.State.Active);
            Host.Chat("/timeset 90");
            Game.Wait(0.5f);
            // Above a minute, the text carries no colour tag.
            Assert.Matches(@"^<size=120%><sprite name=clock></size> <b>01:29\.\d{3}</b>$", Host.Hud());
            var clock = GameObject.Find("CustomTimerTimerUI");
            Assert.Equal("Emoji", clock.GetComponent<TextMeshProUGUI>().spriteAsset.name);
            Assert.False(clock.GetComponent<EnergyUI>().enabled);

            Host.Chat("/timeset 60");
            Game.Wait(0.1f);
            // Below a minute one warning colour is used, and below thirty seconds another.
            Assert.Contains("<color=#ffd93b><b>00:59.", Host.Hud());
            Host.Chat("/timeset 30");
            Game.Wait(0.1f);
            Assert.Contains("<color=#ff3b3b><b>00:29.", Host.Hud());

            // The clock hides while the stats screen's timer runs and returns once that timer has
            // run out.
            StatsUI.instance.showTimer = 1f;
            Game.Wait(0.1f);
            Assert.Null(Host.Hud());
            Game.Wait(1f);
            Assert.NotNull(Host.Hud());
        }

        [Fact]
        public void HudStaysHiddenWhenTurnedOff()
        {
            Host.Start("[HUD]\nEnableHUD = false\n");

            // The timer still starts; only the clock is kept hidden.
            Assert.Contains("Start:", Host.StartRound() + Host.Wait(1));
            Assert.Null(Host.Hud());
        }
    }
}
