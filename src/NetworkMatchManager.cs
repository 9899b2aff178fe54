/*
 * Runs a multi-round championship on the server: each frame Update recounts players and moves the
 * shared MatchState from lobby through countdown, play and round result to a finished state. It
 * publishes its progress in server-written network variables that every peer reads. Runners are
 * spawned for clients that are already connected or that connect later, and each is registered
 * with the elimination service, which builds the final ranking from accumulated progress, round
 * wins and eliminations. Other components report faults and finishes while a round is playing, and
 * the traffic light cycle is started and stopped with each round. Host-only RPCs force a start
 * from the lobby or restart a finished championship.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using System.Text;
using UnityEngine;

// Maquina de estados del campeonato, autoritativa en el servidor.
//
// Estados: Lobby -> Countdown -> Playing -> RoundResult -> (siguiente ronda) -> ... Finished (campeon).
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(NetworkTrafficLight))]
[RequireComponent(typeof(NetworkEliminationService))]
public class NetworkMatchManager : NetworkBehaviour
{
    /// <summary>
    /// Declared over byte, so the synchronized state is a single byte value.
    /// </summary>
    public enum MatchState : byte
    {
        Lobby,
        Countdown,
        Playing,
        RoundResult,
        Finished
    }

    [Header("Minimo de jugadores")]
    [Tooltip("En pruebas locales permite arrancar con 'testMinPlayers'. En produccion poner false para usar GameConfig.minPlayers (20).")]
    public bool useTestMinPlayers = true;
    public int testMinPlayers = 2;

    [Header("Ritmo de partida")]
    [Tooltip("Segundos que se muestra el resultado de ronda antes de pasar a la siguiente.")]
    public float resultDisplayTime = 6f;

    [Header("Pozo")]
    [Tooltip("Soles que aporta cada eliminado al pozo visible.")]
    public int prizePerEliminationSoles = 6;

    /// <summary>
    /// Every network variable below is written only by the server and readable by all peers, so
    /// clients observe the match but cannot drive it.
    /// </summary>
    public NetworkVariable<MatchState> CurrentMatchState = new NetworkVariable<MatchState>(
        MatchState.Lobby, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Starts at 1 and grows by one after each result phase; ServerEndRound compares it against
    /// config.maxRounds.
    /// </summary>
    public NetworkVariable<int> CurrentRound = new NetworkVariable<int>(
        1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Counts down during Countdown and RoundResult and may go slightly negative there; during
    /// Playing it is clamped at zero.
    /// </summary>
    public NetworkVariable<float> PhaseTimeRemaining = new NetworkVariable<float>(
        0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<int> ConnectedPlayers = new NetworkVariable<int>(
        0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<int> AlivePlayers = new NetworkVariable<int>(
        0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<int> PrizePoolSoles = new NetworkVariable<int>(
        0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// This default is replaced on the server as soon as the manager spawns.
    /// </summary>
    public NetworkVariable<int> MinPlayersRequired = new NetworkVariable<int>(
        2, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public NetworkVariable<FixedString64Bytes> LastRoundWinnerName = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Written only when the championship finishes, and cleared again on restart.
    /// </summary>
    public NetworkVariable<FixedString64Bytes> ChampionName = new NetworkVariable<FixedString64Bytes>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Not synchronized itself; each peer fills it when BroadcastFinalRankingClientRpc arrives.
    /// </summary>
    public string ClientFinalRankingText { get; private set; } = string.Empty;

    /// <summary>
    /// Points to the most recently spawned manager; despawn clears it only if it still points here.
    /// </summary>
    public static NetworkMatchManager Instance { get; private set; }

    private GameConfig config;
    private NetworkTrafficLight trafficLight;
    private NetworkEliminationService eliminationService;
    /// <summary>
    /// Stops ServerEndRound from running twice in one round, for example when a finish notification
    /// and the timer land together; cleared on each countdown and on restart.
    /// </summary>
    private bool roundEnding;

    public override void OnNetworkSpawn()
    {
        Instance = this;
        trafficLight = GetComponent<NetworkTrafficLight>();
        eliminationService = GetComponent<NetworkEliminationService>();

        // Components are fetched on every peer, but config is loaded only on the server, so the
        // methods that read config must only run there.
        if (!IsServer)
        {
            return;
        }

        config = NetworkRuntimePrefabs.ResolveConfig();
        MinPlayersRequired.Value = useTestMinPlayers ? testMinPlayers : config.minPlayers;

        // Si hay un room abierto, respetamos su tamano de partida.
        if (ServerRoomGate.RoomId > 0 && ServerRoomGate.MatchSize >= 2)
        {
            MinPlayersRequired.Value = ServerRoomGate.MatchSize;
        }

        // Both handlers are detached again in OnNetworkDespawn.
        NetworkManager.OnClientConnectedCallback += HandleClientConnected;
        NetworkManager.OnClientDisconnectCallback += HandleClientDisconnected;

        // Jugadores que ya entraron antes de que prendiera la maquina de estados.
        foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
        {
            ServerSpawnRunnerFor(clientId);
        }

        RefreshCounters();
    }

    public override void OnNetworkDespawn()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        if (IsServer && NetworkManager != null)
        {
            NetworkManager.OnClientConnectedCallback -= HandleClientConnected;
            NetworkManager.OnClientDisconnectCallback -= HandleClientDisconnected;
        }
    }

    void Update()
    {
        // Clients never advance the state machine; they only read the synchronized variables.
        if (!IsSpawned || !IsServer)
        {
            return;
        }

        // Counts are refreshed first, so the lobby and playing checks below use this frame's
        // numbers.
        RefreshCounters();

        switch (CurrentMatchState.Value)
        {
            case MatchState.Lobby:
                // The lobby starts itself as soon as the connected count reaches the requirement,
                // e.g. 2 connected against 2 required.
                if (ConnectedPlayers.Value >= MinPlayersRequired.Value)
                {
                    ServerStartCountdown();
                }
                break;

            case MatchState.Countdown:
                PhaseTimeRemaining.Value -= Time.deltaTime;
                if (PhaseTimeRemaining.Value <= 0f)
                {
                    ServerStartPlaying();
                }
                break;

            case MatchState.Playing:
                PhaseTimeRemaining.Value = Mathf.Max(0f, PhaseTimeRemaining.Value - Time.deltaTime);

                // With nobody alive the round ends with no winner; this is checked before the
                // timer, so a timeout never searches for a leader among zero runners.
                if (AlivePlayers.Value == 0)
                {
                    ServerEndRound(null);
                }
                else if (PhaseTimeRemaining.Value <= 0f)
                {
                    // On timeout the non-eliminated runner with the highest progress wins the
                    // round.
                    ServerEndRound(FindLeader());
                }
                break;

            case MatchState.RoundResult:
                PhaseTimeRemaining.Value -= Time.deltaTime;
                if (PhaseTimeRemaining.Value <= 0f)
                {
                    // The round number goes up before the countdown, so the countdown log already
                    // shows the new round.
                    CurrentRound.Value++;
                    ServerStartCountdown();
                }
                break;
        }
    }

    private void HandleClientConnected(ulong clientId)
    {
        ServerSpawnRunnerFor(clientId);
    }

    private void HandleClientDisconnected(ulong clientId)
    {
    }

    private void ServerSpawnRunnerFor(ulong clientId)
    {
        if (!IsServer)
        {
            return;
        }

        NetworkClient client;
        // Unknown client ids and clients that already have a player object are ignored.
        if (!NetworkManager.ConnectedClients.TryGetValue(clientId, out client) || client.PlayerObject != null)
        {
            return;
        }

        if (NetworkRuntimePrefabs.RunnerPrefab == null)
        {
            Debug.LogError("NetworkMatchManager: prefab de corredor no registrado.");
            return;
        }

        // The number of existing runners becomes this runner's grid slot.
        int index = NetworkRunner.All.Count;
        GameObject instance = Object.Instantiate(NetworkRuntimePrefabs.RunnerPrefab, GetSpawnPosition(index), Quaternion.identity);
        instance.SetActive(true);

        NetworkObject networkObject = instance.GetComponent<NetworkObject>();
        networkObject.SpawnAsPlayerObject(clientId);

        NetworkRunner runner = instance.GetComponent<NetworkRunner>();
        // Fallback label; a username held by the room gate for this client replaces it.
        string displayName = clientId == NetworkManager.ServerClientId ? "Jugador Host" : "Jugador " + clientId;
        string roomName;
        if (ServerRoomGate.Instance != null && ServerRoomGate.Instance.TryGetUsername(clientId, out roomName))
        {
            displayName = roomName;
        }

        runner.State.ServerSetDisplayName(displayName);
        runner.NetPosition.Value = instance.transform.position;
        // Registering here puts the player into the ranking even if they never win a round.
        eliminationService.ServerRegisterPlayer(clientId, displayName);

        // Si entra a mitad de ronda, queda eliminado hasta la siguiente ronda.
        if (CurrentMatchState.Value == MatchState.Countdown || CurrentMatchState.Value == MatchState.Playing)
        {
            runner.State.ServerForceEliminate();
        }

        Debug.Log("[Servidor] Spawneado corredor para " + displayName + ".");
    }

    private Vector3 GetSpawnPosition(int index)
    {
        // Ten slots per row, 1.8 apart and centred on x = 0; index 12 gives row 1, column 2, so x
        // = -8.1 + 3.6 = -4.5 and z = -1.2 - 1.1 = -2.3.
        int columns = 10;
        int row = index / columns;
        int column = index % columns;
        float x = -((columns - 1) * 1.8f) * 0.5f + column * 1.8f;
        float z = -1.2f - row * 1.1f;
        return new Vector3(x, 0f, z);
    }

    private void ServerStartCountdown()
    {
        roundEnding = false;
        // Cleared so that the next round's winner is always a change, even the same name again.
        LastRoundWinnerName.Value = default;

        // Slots follow list order, so runner i is placed at grid slot i every round.
        for (int i = 0; i < NetworkRunner.All.Count; i++)
        {
            NetworkRunner runner = NetworkRunner.All[i];
            if (runner == null || !runner.IsSpawned)
            {
                continue;
            }

            runner.ServerResetForRound(GetSpawnPosition(i));
        }

        PhaseTimeRemaining.Value = config.countdownDuration;
        CurrentMatchState.Value = MatchState.Countdown;
        Debug.Log("[Servidor] Ronda " + CurrentRound.Value + ": cuenta regresiva.");
    }

    private void ServerStartPlaying()
    {
        PhaseTimeRemaining.Value = config.roundDuration;
        CurrentMatchState.Value = MatchState.Playing;
        // The light only cycles while a round is playing; ServerEndRound stops it.
        trafficLight.ServerStartCycle();
        Debug.Log("[Servidor] Ronda " + CurrentRound.Value + ": en juego.");
    }

    private void ServerEndRound(NetworkRunner winner)
    {
        // Ignores repeat calls and any call outside Playing.
        if (roundEnding || CurrentMatchState.Value != MatchState.Playing)
        {
            return;
        }

        roundEnding = true;
        trafficLight.ServerStopCycle();

        foreach (NetworkRunner runner in NetworkRunner.All)
        {
            if (runner == null || !runner.IsSpawned)
            {
                continue;
            }

            // Every spawned runner's progress is added, eliminated runners included.
            eliminationService.ServerAccumulateProgress(runner.OwnerClientId, runner.State.Progress.Value);
        }

        // Name recorded when the round ends with no winning runner.
        string winnerName = "Semaforo";
        if (winner != null)
        {
            winnerName = winner.State.DisplayName.Value.ToString();
            winner.State.ServerAddRoundWin();
            eliminationService.ServerRegisterRoundWin(winner.OwnerClientId);
        }

        LastRoundWinnerName.Value = new FixedString64Bytes(winnerName);
        Debug.Log("[Servidor] Ronda " + CurrentRound.Value + " terminada. Ganador: " + winnerName);

        // With maxRounds at 3, the end of round 3 goes straight to Finished, with no result phase
        // and no round increment.
        if (CurrentRound.Value >= config.maxRounds)
        {
            ServerFinishChampionship();
            return;
        }

        PhaseTimeRemaining.Value = resultDisplayTime;
        CurrentMatchState.Value = MatchState.RoundResult;
    }

    private void ServerFinishChampionship()
    {
        // Used when the elimination service reports no champion.
        string championName = "Semaforo";
        NetworkEliminationService.RankingEntry champion;
        if (eliminationService.ServerTryGetChampion(out champion))
        {
            championName = champion.DisplayName;
        }

        ChampionName.Value = new FixedString64Bytes(championName);
        CurrentMatchState.Value = MatchState.Finished;

        StringBuilder text = new StringBuilder();
        List<NetworkEliminationService.RankingEntry> all = eliminationService.ServerComputeRanking();
        // At most the top five entries, each formatted like "1. Jugador 3 - 2 rondas - 87%", with
        // progress rounded to a whole number by F0.
        for (int i = 0; i < all.Count && i < 5; i++)
        {
            text.AppendLine((i + 1) + ". " + all[i].DisplayName + " - " + all[i].RoundWins + " rondas - " + all[i].ProgressTotal.ToString("F0") + "%");
        }

        BroadcastFinalRankingClientRpc(text.ToString());
        Debug.Log("[Servidor] Campeonato terminado. Campeon: " + championName);
    }

    public void ServerRegisterFault(NetworkRunner runner, string reason)
    {
        // Faults count only while playing and only against runners not yet eliminated.
        if (!IsServer || CurrentMatchState.Value != MatchState.Playing)
        {
            return;
        }

        if (runner == null || runner.State.IsEliminated.Value)
        {
            return;
        }

        // ServerAddFault reports whether this fault eliminated the runner; the pool and the
        // elimination record change only in that case.
        bool eliminated = runner.State.ServerAddFault(config.maxFaults);
        if (!eliminated)
        {
            return;
        }

        PrizePoolSoles.Value += prizePerEliminationSoles;
        eliminationService.ServerRegisterElimination(runner.OwnerClientId, CurrentRound.Value, reason);
    }

    public void ServerNotifyRunnerFinished(NetworkRunner runner)
    {
        if (!IsServer || CurrentMatchState.Value != MatchState.Playing)
        {
            return;
        }

        // The first runner to finish wins; later finishers hit the roundEnding or state guard in
        // ServerEndRound.
        ServerEndRound(runner);
    }

    // Botones de la UI del servidor. Solo se aceptan si los envia el propio host;
    // las variables solo el servidor las puede escribir.
    [ServerRpc(RequireOwnership = false)]
    public void RequestForceStartServerRpc(ServerRpcParams rpcParams = default)
    {
        // Only the server's own client id passes, so remote clients cannot trigger these buttons.
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId)
        {
            return;
        }

        ServerForceStart();
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestRestartServerRpc(ServerRpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId)
        {
            return;
        }

        ServerRestartChampionship();
    }

    public void ServerForceStart()
    {
        if (!IsServer || CurrentMatchState.Value != MatchState.Lobby)
        {
            return;
        }

        // A forced start needs at least 2 connected players, whatever MinPlayersRequired is set
        // to.
        if (ConnectedPlayers.Value < 2)
        {
            Debug.LogWarning("[Servidor] Se necesitan al menos 2 jugadores para forzar el inicio.");
            return;
        }

        ServerStartCountdown();
    }

    public void ServerRestartChampionship()
    {
        if (!IsServer || CurrentMatchState.Value != MatchState.Finished)
        {
            return;
        }

        // Clears the round counter, prize pool, displayed names and end-of-round guard, together
        // with the elimination records and every runner's championship state.
        CurrentRound.Value = 1;
        PrizePoolSoles.Value = 0;
        LastRoundWinnerName.Value = default;
        ChampionName.Value = default;
        roundEnding = false;

        eliminationService.ServerResetChampionship();

        for (int i = 0; i < NetworkRunner.All.Count; i++)
        {
            NetworkRunner runner = NetworkRunner.All[i];
            if (runner == null || !runner.IsSpawned)
            {
                continue;
            }

            runner.State.ServerResetChampionship();
            runner.ServerResetForRound(GetSpawnPosition(i));
        }

        // Back in the lobby, Update starts the countdown again once enough players are connected.
        CurrentMatchState.Value = MatchState.Lobby;
        Debug.Log("[Servidor] Campeonato reiniciado, de vuelta al lobby.");
    }

    [ClientRpc]
    private void BroadcastFinalRankingClientRpc(string rankingText)
    {
        ClientFinalRankingText = rankingText;
    }

    private void RefreshCounters()
    {
        int connected = NetworkManager.ConnectedClientsIds.Count;
        // Each variable is written only when its value changes, instead of being set again every
        // frame.
        if (ConnectedPlayers.Value != connected)
        {
            ConnectedPlayers.Value = connected;
        }

        int alive = 0;
        foreach (NetworkRunner runner in NetworkRunner.All)
        {
            if (runner != null && runner.IsSpawned && !runner.State.IsEliminated.Value)
            {
                alive++;
            }
        }

        if (AlivePlayers.Value != alive)
        {
            AlivePlayers.Value = alive;
        }
    }

    private NetworkRunner FindLeader()
    {
        NetworkRunner leader = null;
        // Starting below zero lets a runner with progress 0 still lead; because the comparison is
        // strict, ties go to the runner earliest in the list.
        float bestProgress = -1f;

        foreach (NetworkRunner runner in NetworkRunner.All)
        {
            if (runner == null || !runner.IsSpawned || runner.State.IsEliminated.Value)
            {
                continue;
            }

            if (runner.State.Progress.Value > bestProgress)
            {
                bestProgress = runner.State.Progress.Value;
                leader = runner;
            }
        }

        return leader;
    }
}
