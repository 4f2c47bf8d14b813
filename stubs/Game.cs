/*
 * Stand-in for the game's own classes, which no registry serves. Each holds the members that the
 * plug-in calls, written from their names and callers, and prints what the game would show:
 * chat lines, truck screen lines, deaths and scene restarts. The methods that the plug-in patches
 * (ChatManager.MessageSend, ExtractionPoint.Update, GoalUI.Start, PunManager.Awake and
 * SemiFunc.OnLevelGenDone) are real methods that are never inlined.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel()
    {
        var run = RunManager.instance;
        return run && run.levelCurrent != null && run.levelCurrent != run.levelShop && run.levelCurrent != run.levelMainMenu;
    }

    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool IsMainMenu() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;

    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance.PlayerList;

    /// <summary>
    /// Called by the level load once the level is built.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelGenDone()
    {
    }
}

public class Level : UnityEngine.Object
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;

    public Level levelShop = new Level { name = "Shop" };

    public Level levelMainMenu = new Level { name = "Main Menu" };

    private void Awake() => instance = this;

    public void RestartScene()
    {
        Console.WriteLine($"[RunManager] Scene restarts: {levelCurrent?.name}");
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public bool allExtractionPointsCompleted;

    public List<ExtractionPoint> extractionPoints = new List<ExtractionPoint>();

    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool deadSet;

    /// <summary>
    /// Set once the player has reached the truck.
    /// </summary>
    public bool finalHeal;

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        Console.WriteLine($"[Player] {gameObject.name} died");
    }

    public void ChatMessageSend(string message, string locale)
    {
        Console.WriteLine($"[Chat] {gameObject.name} ({locale}): {message}");
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public string chatMessage = "";

    private void Awake() => instance = this;

    /// <summary>
    /// Sends the typed message as the local player's chat line.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend(bool _possessed = false)
    {
        Console.WriteLine($"[Chat] You: {chatMessage}");
        chatMessage = "";
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Open,
        PullUp,
        LookAtGoal,
        LookAtShortcut,
        ChargingStation,
        LookAtUI,
        Complete
    }

    private State currentState = State.Idle;
    private State? _requestedState;

    /// <summary>
    /// The point moves to this state in its next Update.
    /// </summary>
    public void StateSet(State state) => _requestedState = state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (_requestedState is not State next)
            return;

        _requestedState = null;
        currentState = next;

        var director = RoundDirector.instance;
        if (next == State.Complete && director && director.extractionPoints.TrueForAll(p => p.currentState == State.Complete))
            director.allExtractionPointsCompleted = true;
    }
}

public class GoalUI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class PunManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class SemiUI : MonoBehaviour
{
    public TextMeshProUGUI uiText;

    public RectTransform textRectTransform;

    public List<GameObject> doNotDisable;

    /// <summary>
    /// Whether the element is on screen, as Show and Hide leave it.
    /// </summary>
    public bool shown = true;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public void Show() => shown = true;

    public void Hide() => shown = false;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    private void Awake() => instance = this;
}

public class BigMessageUI : MonoBehaviour
{
    public static BigMessageUI instance;

    private TextMeshProUGUI emojiText;

    private void Awake()
    {
        instance = this;
        emojiText = gameObject.AddComponent<TextMeshProUGUI>();
        emojiText.spriteAsset = new TMP_SpriteAsset { name = "Emoji" };
    }
}

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;

    /// <summary>
    /// Seconds the stats stay on screen; it runs down each frame.
    /// </summary>
    public float showTimer;

    private void Awake() => instance = this;

    private void Update()
    {
        if (showTimer > 0)
            showTimer -= Time.deltaTime;
    }
}

public class EnergyUI : MonoBehaviour
{
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    private void Awake() => instance = this;

    public void MessageSendCustom(string playerName, string message, int emoji)
    {
        Console.WriteLine($"[Truck] {message}");
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    public string ttsLocale = "en-US";

    private void Awake() => instance = this;

    public string TTSLocaleGetCode() => ttsLocale;
}
