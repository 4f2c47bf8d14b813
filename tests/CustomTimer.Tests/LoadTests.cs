/*
 * Loads the plug-in and checks the methods it patches, its log line and the default settings it
 * writes. It then edits the file and loads again to see how an out-of-range value is read back.
 */
using System;
using System.IO;
using System.Linq;
using CustomTimer.Config;
using HarmonyLib;
using Xunit;

namespace CustomTimer.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadPatchesLogsAndWritesThenReadsTheSettingsFile()
        {
            Host.Start();

            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name);
            Assert.Equal(
                new[] { "ChatManager.MessageSend", "ExtractionPoint.Update", "GoalUI.Start", "PunManager.Awake", "SemiFunc.OnLevelGenDone" },
                patched.OrderBy(n => n));
            Assert.Contains("Brimenix.CustomTimer v0.3.0 has loaded!", Host.Output);
            var written = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("[Timer]", written);
            Assert.Contains("BaseInitialTime = 600", written);
            Assert.Contains("Action = KillNonTruckPlayers", written);
            Assert.Contains("ThresholdSeconds = 60,30,20,10", written);

            // 5000 lies above the accepted range, so the reload clamps it to 3600 and writes 3600
            // back to the file.
            File.WriteAllText(Host.ConfigPath, written.Replace("BaseInitialTime = 600", "BaseInitialTime = 5000"));
            Host.LoadPlugin();

            Assert.Equal(3600, TimerConfigValues.BaseInitialTime);
            Assert.Contains("BaseInitialTime = 3600", File.ReadAllText(Host.ConfigPath));
        }
    }
}
