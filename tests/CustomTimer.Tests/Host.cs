using System;
using System.IO;
using System.Linq;
using CustomTimer.Core;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomTimer.Tests
{
    /// <summary>
    /// Plays the mod loader and the game for one test: a fresh folder and settings file, a new
    /// engine world, the plug-in added as the loader adds it, the game's lasting objects and
    /// players. Everything printed is captured.
    /// </summary>
    internal static class Host
    {
        public const string Guid = "Brimenix.CustomTimer";
        private static StringWriter _output = new StringWriter();

        public static string Output => _output.ToString();

        public static string ConfigPath => Path.GetFullPath("BepInEx/config/" + Guid + ".cfg");

        public static void Start(string settings = null, int players = 4, string mode = "host")
        {
            _output = new StringWriter();
            Console.SetOut(_output);
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, settings);
            }

            // A new start of the game: the world and the caches that live for the whole process
            // are cleared, and the clock moves on past every cooldown.
            Engine.Clear();
            Engine.RunFrame(60f);
            Traverse.Create(typeof(StageOverrideResolver)).Field("_cache").SetValue(null);
            Traverse.Create(TimerChatNotifier.Instance).Field("_thresholds").SetValue(null);
            SetMode(mode);

            LoadPlugin();
            Game.Boot();
            Game.SetPlayers(players);
        }

        /// <summary>
        /// Takes the last load's patches off first, so that each patch runs once.
        /// </summary>
        public static void LoadPlugin()
        {
            new Harmony(Guid).UnpatchAll(Guid);
            new GameObject("BepInEx_Manager").AddComponent<CustomTimer>();
        }

        public static void SetMode(string mode)
        {
            PhotonNetwork.InRoom = mode != "off";
            PhotonNetwork.IsMasterClient = mode == "host";
        }

        /// <summary>
        /// Loads the level and starts the timer with the first Active extraction point.
        /// </summary>
        public static string StartRound(string level = "Manor Level")
        {
            Game.LoadLevel(level);
            Game.Wait(0.1f);
            return Extract(0, ExtractionPoint.State.Active);
        }

        /// <summary>
        /// Moves an extraction point to the state and returns what was printed meanwhile.
        /// </summary>
        public static string Extract(int point, ExtractionPoint.State state)
        {
            RoundDirector.instance.extractionPoints[point].StateSet(state);
            return Wait(0.1f);
        }

        public static void Chat(string message)
        {
            ChatManager.instance.chatMessage = message;
            ChatManager.instance.MessageSend(false);
        }

        /// <summary>
        /// Runs the game for the given time and returns what was printed meanwhile.
        /// </summary>
        public static string Wait(float seconds)
        {
            int start = Output.Length;
            Game.Wait(seconds);
            return Output.Substring(start);
        }

        public static string[] Lines(string text, string prefix)
        {
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();
        }

        /// <summary>
        /// The chat lines that the players received, without the player and locale.
        /// </summary>
        public static string[] Received(string text, string player = "Player 1")
        {
            return Lines(text, $"[Chat] {player} (").Select(l => l.Substring(l.IndexOf("): ") + 3)).ToArray();
        }

        /// <summary>
        /// The HUD clock's text, or null while it is hidden.
        /// </summary>
        public static string Hud()
        {
            var hud = GameObject.Find("CustomTimerTimerUI");
            return hud && hud.GetComponent<SemiUI>().shown ? hud.GetComponent<TextMeshProUGUI>().text : null;
        }
    }
}
