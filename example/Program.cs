/*
 * Example host. It does the mod loader's part (adds the plug-in class to a GameObject, which
 * binds BepInEx/config/Brimenix.CustomTimer.cfg in the current folder) and the game's part,
 * through the stand-ins in stubs/, from commands read one a line from standard input:
 *   level NAME | shop | menu          load a playable level, the shop or the main menu
 *   players N | dead I | truck I      N players; player I dies / reaches the truck
 *   multiplayer host|client|off       in a room as master client, as a client, or single player
 *   extract I STATE                   extraction point I goes to STATE in its next Update
 *   wait SECONDS                      run frames of 1/50 s for that long
 *   chat TEXT                         the local player sends TEXT
 *   rpc NAME ARGS...                  an RPC from the network reaches the PunManager's PhotonView
 *   locale CODE | stats SECONDS | hud TTS locale; StatsUI's showTimer; print the HUD clock
 */
using System;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<CustomTimer.CustomTimer>();
Game.Boot();

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;

    var rest = line.Trim().Substring(words[0].Length).Trim();
    try
    {
        Run(words, rest);
    }
    catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
    {
        Console.WriteLine($"error: {line.Trim()}: {ex.Message}");
    }
}

static void Run(string[] words, string rest)
{
    switch (words[0])
    {
        case "level":
            Game.LoadLevel(rest);
            break;
        case "shop":
            Game.LoadShop();
            break;
        case "menu":
            Game.LoadMainMenu();
            break;
        case "players":
            Game.SetPlayers(int.Parse(rest));
            break;
        case "dead":
            Player(rest).PlayerDeath(-1);
            break;
        case "truck":
            Player(rest).finalHeal = true;
            break;
        case "multiplayer":
            if (rest != "host" && rest != "client" && rest != "off")
                throw new ArgumentException("host, client or off");
            PhotonNetwork.InRoom = rest != "off";
            PhotonNetwork.IsMasterClient = rest == "host";
            break;
        case "extract":
            InLevel(RoundDirector.instance).extractionPoints[int.Parse(words[1])].StateSet(Enum.Parse<ExtractionPoint.State>(words[2], true));
            break;
        case "wait":
            Game.Wait(float.Parse(rest, CultureInfo.InvariantCulture));
            break;
        case "chat":
            ChatManager.instance.chatMessage = rest;
            ChatManager.instance.MessageSend(false);
            break;
        case "rpc":
            GameObject.Find("Pun Manager").GetComponent<PhotonView>().Receive(words[1], words.Skip(2).ToArray<object>());
            break;
        case "locale":
            LocalizationManager.instance.ttsLocale = rest;
            break;
        case "stats":
            InLevel(StatsUI.instance).showTimer = float.Parse(rest, CultureInfo.InvariantCulture);
            break;
        case "hud":
            var hud = GameObject.Find("CustomTimerTimerUI");
            Console.WriteLine(hud
                ? $"HUD: {hud.GetComponent<TextMeshProUGUI>().text} ({(hud.GetComponent<SemiUI>().shown ? "shown" : "hidden")})"
                : "HUD: none");
            break;
        default:
            throw new ArgumentException("unknown command");
    }
}

static PlayerAvatar Player(string number)
{
    var players = GameDirector.instance.PlayerList;
    int i = int.Parse(number);
    return i >= 1 && i <= players.Count ? players[i - 1] : throw new ArgumentException($"no player {i}");
}

static T InLevel<T>(T sceneObject) where T : UnityEngine.Object
{
    return sceneObject ? sceneObject : throw new ArgumentException("no level is loaded");
}
