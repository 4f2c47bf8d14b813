/*
 * Stand-in for the game's own start and level load, shared by the example and the tests. Boot
 * creates the objects that last the whole run (run manager, game director, chat, localization and
 * the PunManager with its PhotonView). A level load unloads the last scene, sets the current
 * level, builds the scene objects that the plug-in looks up (the "Energy" HUD, GoalUI, the truck
 * screen, the round director with a few extraction points and the other UI) and then calls
 * SemiFunc.OnLevelGenDone. The shop and the main menu load the same way, without extraction
 * points.
 */
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Game
{
    public const float FrameSeconds = 1f / 50f;

    public static void Boot()
    {
        Lasting<RunManager>("Run Manager");
        Lasting<GameDirector>("Game Director");
        Lasting<ChatManager>("Chat Manager");
        Lasting<LocalizationManager>("Localization Manager");

        var pun = new GameObject("Pun Manager");
        Object.DontDestroyOnLoad(pun);
        pun.AddComponent<PhotonView>();
        pun.AddComponent<PunManager>();
    }

    /// <summary>
    /// Replaces the players with count new ones, named Player 1 to Player count.
    /// </summary>
    public static void SetPlayers(int count)
    {
        var players = GameDirector.instance.PlayerList;
        players.ForEach(p => p.gameObject.destroyed = true);
        players.Clear();
        for (int i = 1; i <= count; i++)
            players.Add(Lasting<PlayerAvatar>("Player " + i));
    }

    public static void LoadLevel(string name, int extractionPoints = 3) => Load(new Level { name = name }, extractionPoints);

    public static void LoadShop() => Load(RunManager.instance.levelShop, 0);

    public static void LoadMainMenu() => Load(RunManager.instance.levelMainMenu, 0);

    /// <summary>
    /// Runs frames of FrameSeconds for the given time.
    /// </summary>
    public static void Wait(float seconds)
    {
        for (int i = 0; i < Mathf.CeilToInt(seconds / FrameSeconds - 0.001f); i++)
            Engine.RunFrame(FrameSeconds);
    }

    private static void Load(Level level, int extractionPoints)
    {
        Engine.UnloadScene();
        RunManager.instance.levelCurrent = level;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            player.deadSet = false;
            player.finalHeal = false;
        }

        var canvas = new GameObject("HUD Canvas");
        var energy = new GameObject("Energy");
        energy.transform.parent = canvas.transform;
        energy.AddComponent<EnergyUI>();
        energy.AddComponent<TextMeshProUGUI>().text = "100";
        energy.AddComponent<Image>();
        var energyMax = new GameObject("EnergyMax");
        energyMax.transform.parent = energy.transform;
        energyMax.AddComponent<TextMeshProUGUI>().text = "/100";

        Spawn<GoalUI>("Goal UI");
        Spawn<AssetManager>("Asset Manager");
        Spawn<BigMessageUI>("Big Message UI");
        Spawn<StatsUI>("Stats UI");
        Spawn<TruckScreenText>("Truck Screen");
        var director = Spawn<RoundDirector>("Round Director");
        director.extractionPoints = Enumerable.Range(0, extractionPoints)
            .Select(i => Spawn<ExtractionPoint>("Extraction Point " + i))
            .ToList();

        SemiFunc.OnLevelGenDone();
    }

    private static T Spawn<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    private static T Lasting<T>(string name) where T : Component
    {
        var component = Spawn<T>(name);
        Object.DontDestroyOnLoad(component.gameObject);
        return component;
    }
}
