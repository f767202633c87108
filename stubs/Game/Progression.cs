// Stand-in for the game: the round, its clock and its transitions, the deposit and the gnome
// house. Written for this project from the plug-in's calls; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public static class Bootstrap
{
    public enum GameState { Lobby, Loading, InGame }

    // The host throws a player out of the session by their Steam id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void KickPlayer(ulong id)
    {
        foreach (PlayerNetworking p in GameProgressionManager.AllPlayers.ToArray())
        {
            if (p != null && p.steamId == id) PlayerStateEvents.PlayerLeft(p);
        }
    }
}

public static class ServerManager
{
    public enum GameEndedReason { TimeUp, QuotaReached, AllDead }
}

public class GameProgressionManager : NetworkBehaviour
{
    public static readonly List<PlayerNetworking> AllPlayers = new List<PlayerNetworking>();

    public int maxHours = 8;
    public float gameRoundDurationGameTimeMinutes = 480f;
    public float gameRoundDurationRealTimeMinutes = 20f;
    public GnomiumDeposit Deposit;

    public event Action onServerStartedLoadingLevel;
    public event Action onGameStarted;
    public event Action<ServerManager.GameEndedReason> onGameEnded;

    public static GameProgressionManager Instance
    {
        get { return FindFirstObjectByType<GameProgressionManager>(); }
    }

    public Bootstrap.GameState CurrentGameState { get; private set; } = Bootstrap.GameState.Lobby;
    public bool TimeActive { get; set; }
    public float GameTimeInSeconds { get; private set; }

    public float MaxSeconds
    {
        get { return gameRoundDurationGameTimeMinutes * 60f; }
    }

    // Real seconds per second of game time.
    public float GameTimeToRealTimeMlp
    {
        get { return gameRoundDurationRealTimeMinutes / gameRoundDurationGameTimeMinutes; }
    }

    public void StartLoadingLevel()
    {
        CurrentGameState = Bootstrap.GameState.Loading;
        TimeActive = false;
        onServerStartedLoadingLevel?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameStarted()
    {
        CurrentGameState = Bootstrap.GameState.InGame;
        GameTimeInSeconds = 0f;
        TimeActive = true;
        onGameStarted?.Invoke();
    }

    public void EndGame(ServerManager.GameEndedReason reason)
    {
        CurrentGameState = Bootstrap.GameState.Lobby;
        TimeActive = false;
        onGameEnded?.Invoke(reason);
    }

    // The clock runs only while TimeActive, so a stopped clock never reaches the time limit.
    private void Update()
    {
        if (CurrentGameState != Bootstrap.GameState.InGame || !TimeActive) return;
        GameTimeInSeconds += Time.deltaTime / GameTimeToRealTimeMlp;
        if (GameTimeInSeconds >= MaxSeconds) EndGame(ServerManager.GameEndedReason.TimeUp);
    }
}

public class GnomeHouse : MonoBehaviour
{
    public bool IsVortexActive { get; set; }
    public int VortexDirection { get; set; }
}

public class GnomiumDeposit : MonoBehaviour
{
    public GnomeHouse House;
    public InventoryBase ResourceInventory;
    public int Quota = 100;

    /// <summary>An item brought home: it pays out its resources, which go into the stock.</summary>
    public void Receive(StealableObject item)
    {
        if (item.TryConsumeResources()) ResourceInventory.AddResources(item.resources);
    }
}
