/*
 * Runs a server-driven elimination quiz as a state machine that Update polls each frame on the
 * server. It recounts players, then moves State from Lobby through Countdown, Question,
 * QuestionResult and RoundResult to Finished, ending each timed phase once the server clock passes
 * PhaseEndServerTime. Answers arrive through ServerReceiveAnswer and wait in a per-question
 * dictionary until ServerResolveQuestion checks them against a problem rebuilt from MatchSeed,
 * Round and QuestionIndex. A wrong or missing answer eliminates the player and grows the prize
 * pool. Event text reaches every peer through a ClientRpc into a bounded log.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Ciclo de vida netcode del campeonato aritmetico. El servidor es la unica
/// autoridad del estado y resuelve cada pregunta. El cliente solo renderiza
/// las NetworkVariables y envia la respuesta de su ronda.
/// </summary>
public class ArithmeticNetworkMatch : NetworkBehaviour
{
    /// <summary>
    /// Replicated as a byte; the order follows the normal flow of one championship.
    /// </summary>
    public enum MatchState : byte
    {
        Lobby,
        Countdown,
        Question,
        QuestionResult,
        RoundResult,
        Finished
    }

    [Header("Prueba")]
    [Tooltip("Con true basta testMinPlayers para arrancar (produccion: false -> minPlayers del config).")]
    public bool useTestMinPlayers = true;
    public int testMinPlayers = 2;

    /// <summary>
    /// Set on spawn and cleared on despawn only if it still points at this object, so an old
    /// despawn does not wipe a newer instance.
    /// </summary>
    public static ArithmeticNetworkMatch Instance { get; private set; }

    public NetworkVariable<MatchState> State = new NetworkVariable<MatchState>(MatchState.Lobby);
    public NetworkVariable<int> Round = new NetworkVariable<int>(1);
    public NetworkVariable<int> QuestionIndex = new NetworkVariable<int>(0);
    public NetworkVariable<int> MatchSeed = new NetworkVariable<int>(0);
    /// <summary>
    /// Absolute server time in seconds written by SetPhase; PhaseOver and the answer deadline both
    /// compare against it.
    /// </summary>
    public NetworkVariable<double> PhaseEndServerTime = new NetworkVariable<double>(0);
    public NetworkVariable<int> ConnectedPlayers = new NetworkVariable<int>(0);
    public NetworkVariable<int> AlivePlayers = new NetworkVariable<int>(0);
    public NetworkVariable<float> PrizePool = new NetworkVariable<float>(0f);
    /// <summary>
    /// Replicated so clients see the same threshold the Lobby check uses.
    /// </summary>
    public NetworkVariable<int> MinPlayersRequired = new NetworkVariable<int>(2);
    public NetworkVariable<FixedString128Bytes> LastQuestionSummary = new NetworkVariable<FixedString128Bytes>();
    public NetworkVariable<FixedString64Bytes> LastRoundWinner = new NetworkVariable<FixedString64Bytes>();
    public NetworkVariable<FixedString64Bytes> ChampionName = new NetworkVariable<FixedString64Bytes>();

    private ArithmeticGameConfig config;
    /// <summary>
    /// Maps client id to submitted answer for the current question only; it is cleared when each
    /// question starts, and a player missing from it at resolution counts as timed out.
    /// </summary>
    private readonly Dictionary<ulong, long> answersThisQuestion = new Dictionary<ulong, long>();
    /// <summary>
    /// Reset at each championship start and incremented once per elimination.
    /// </summary>
    private int eliminationsTotal;
    /// <summary>
    /// Filled on every peer, host included, by BroadcastFeedClientRpc and capped at 60 entries.
    /// </summary>
    public List<string> ClientEventLog { get; } = new List<string>();

    public override void OnNetworkSpawn()
    {
        Instance = this;
        config = ResolveConfig();

        if (IsServer)
        {
            // When the room gate has a room set and a match size of at least two, that size
            // overrides both the test minimum and the config minimum.
            MinPlayersRequired.Value = useTestMinPlayers ? testMinPlayers : config.minPlayers;
            if (ServerRoomGate.RoomId > 0 && ServerRoomGate.MatchSize >= 2)
                MinPlayersRequired.Value = ServerRoomGate.MatchSize;
            PrizePool.Value = config.basePot;
            // Subscribing and then walking the already connected ids also covers clients present
            // before spawn, such as the host; ServerSpawnPlayerFor skips clients that already own
            // a player object, so a client seen by both paths gets one avatar.
            NetworkManager.OnClientConnectedCallback += HandleClientConnected;
            foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
                ServerSpawnPlayerFor(clientId);
        }

        // Runs on server and clients alike, so every peer gets a HUD if the scene has none.
        if (FindFirstObjectByType<ArithmeticNetworkHUD>() == null)
            new GameObject("Arithmetic Network HUD").AddComponent<ArithmeticNetworkHUD>();
    }

    public override void OnNetworkDespawn()
    {
        if (Instance == this) Instance = null;
        if (IsServer && NetworkManager != null)
            NetworkManager.OnClientConnectedCallback -= HandleClientConnected;
    }

    private static ArithmeticGameConfig ResolveConfig()
    {
        // Builds a fresh in-memory config on each spawn, so every tunable takes the config type's
        // field defaults.
        return ScriptableObject.CreateInstance<ArithmeticGameConfig>();
    }

    private void Update()
    {
        // Only a listening server drives the match; clients just read the replicated values.
        if (!IsServer || NetworkManager == null || !NetworkManager.IsListening) return;

        // Recounted every frame so the counts follow joins, leaves and eliminations.
        ConnectedPlayers.Value = AllPlayers().Count();
        AlivePlayers.Value = AlivePlayersNow().Count();

        switch (State.Value)
        {
            case MatchState.Lobby:
                if (ConnectedPlayers.Value >= MinPlayersRequired.Value)
                    ServerStartChampionship();
                break;
            case MatchState.Countdown:
                if (PhaseOver()) ServerStartQuestion();
                break;
            case MatchState.Question:
                // All() is true on an empty set, so the AlivePlayers check below keeps a question
                // with nobody alive waiting for its timer instead of resolving at once.
                bool everyoneAnswered = AlivePlayersNow().All(p => p.HasAnswered.Value);
                if (PhaseOver() || (everyoneAnswered && AlivePlayers.Value > 0))
                    ServerResolveQuestion();
                break;
            case MatchState.QuestionResult:
                if (PhaseOver()) ServerAdvanceAfterQuestion();
                break;
            case MatchState.RoundResult:
                if (PhaseOver()) ServerAdvanceAfterRound();
                break;
        }
    }

    private bool PhaseOver()
    {
        return NetworkManager.ServerTime.Time >= PhaseEndServerTime.Value;
    }

    /// <summary>
    /// Sets state and deadline together. Example: server time 100.0 with a duration of 5 gives a
    /// deadline of 105.0, and PhaseOver turns true from then on.
    /// </summary>
    private void SetPhase(MatchState state, float duration)
    {
        State.Value = state;
        PhaseEndServerTime.Value = NetworkManager.ServerTime.Time + duration;
    }

    private void HandleClientConnected(ulong clientId)
    {
        ServerSpawnPlayerFor(clientId);
    }

    private void ServerSpawnPlayerFor(ulong clientId)
    {
        if (!IsServer) return;
        // Returns for an unknown client or one that already has a player object, so repeated calls
        // for the same id have no effect.
        var client = NetworkManager.ConnectedClients.TryGetValue(clientId, out var nc) ? nc : null;
        if (client == null || client.PlayerObject != null) return;

        if (NetworkRuntimePrefabs.ArithmeticPlayerPrefab == null)
        {
            Debug.LogError("ArithmeticNetworkMatch: prefab de jugador no registrado.");
            return;
        }

        // Activated before spawning so the instance is live even if the registered template is
        // inactive.
        var prefabInstance = Instantiate(NetworkRuntimePrefabs.ArithmeticPlayerPrefab);
        prefabInstance.SetActive(true);
        var networkObject = prefabInstance.GetComponent<NetworkObject>();
        networkObject.SpawnAsPlayerObject(clientId);

        var playerAvatar = prefabInstance.GetComponent<ArithmeticNetworkPlayer>();
        // Client 0 is labelled as host; a username found by the room gate replaces either default.
        var displayName = clientId == 0ul ? "Jugador Host" : "Jugador " + clientId;
        if (ServerRoomGate.Instance != null
            && ServerRoomGate.Instance.TryGetUsername(clientId, out var roomName))
            displayName = roomName;
        playerAvatar.ServerSetDisplayName(displayName);

        // Un jugador que ingresa a mitad del campeonato espera la siguiente ronda.
        if (State.Value == MatchState.Question || State.Value == MatchState.QuestionResult || State.Value == MatchState.Countdown)
            playerAvatar.ServerEliminate();

        Debug.Log("[Aritmetica] Participante listo: " + displayName);
    }

    /// <summary>
    /// Only clients whose player object carries ArithmeticNetworkPlayer are yielded, so a client
    /// without an avatar does not count toward the lobby minimum.
    /// </summary>
    private IEnumerable<ArithmeticNetworkPlayer> AllPlayers()
    {
        foreach (var client in NetworkManager.ConnectedClientsList)
        {
            if (client.PlayerObject == null) continue;
            var player = client.PlayerObject.GetComponent<ArithmeticNetworkPlayer>();
            if (player != null) yield return player;
        }
    }

    private IEnumerable<ArithmeticNetworkPlayer> AlivePlayersNow()
    {
        return AllPlayers().Where(p => !p.IsEliminated.Value);
    }

    private void ServerStartChampionship()
    {
        // Halving both bounds keeps the seed well inside int range; together with round and
        // question index it rebuilds the same problem at resolution.
        MatchSeed.Value = Random.Range(int.MinValue / 2, int.MaxValue / 2);
        Round.Value = 1;
        QuestionIndex.Value = 0;
        eliminationsTotal = 0;
        PrizePool.Value = config.basePot;
        ChampionName.Value = default;
        LastRoundWinner.Value = default;
        foreach (var p in AllPlayers())
        {
            p.ServerReviveForRound();
            p.CorrectTotal.Value = 0;
            p.RoundWins.Value = 0;
        }
        BroadcastFeedClientRpc("Campeonato iniciado: " + ConnectedPlayers.Value + " en juego. Seed " + MatchSeed.Value + ".");
        SetPhase(MatchState.Countdown, config.countdownDuration);
    }

    private void ServerStartQuestion()
    {
        // Incremented before use, so a round's first question has index 1 and no time decay.
        QuestionIndex.Value += 1;
        answersThisQuestion.Clear();
        // Only alive players are reset; eliminated ones wait for the next round's revive.
        foreach (var p in AlivePlayersNow()) p.ServerResetForQuestion();
        float limit = ComputeTimeLimit(Round.Value, QuestionIndex.Value);
        SetPhase(MatchState.Question, limit);
    }

    /// <summary>
    /// Decays linearly per question and is floored at the round minimum. Example: base 10,
    /// decrement 1.5 and minimum 4 give max(4, 10 - 3) = 7 at question 3, and max(4, 2.5) = 4 at
    /// question 6.
    /// </summary>
    public float ComputeTimeLimit(int round, int questionIndex)
    {
        float baseTime = config.GetBaseTime(round);
        float decay = config.GetTimeDecrement(round) * (questionIndex - 1);
        return Mathf.Max(config.GetMinTime(round), baseTime - decay);
    }

    public void ServerReceiveAnswer(ArithmeticNetworkPlayer player, long answer)
    {
        // Every failed guard drops the answer silently: wrong phase, eliminated or already
        // answered player, or a time past the deadline even when Update has not yet resolved the
        // question.
        if (!IsServer || State.Value != MatchState.Question) return;
        if (player == null || player.IsEliminated.Value || player.HasAnswered.Value) return;
        if (NetworkManager.ServerTime.Time > PhaseEndServerTime.Value) return; // respuesta tardia

        // Setting HasAnswered lets Update resolve early once all alive players have answered.
        player.HasAnswered.Value = true;
        answersThisQuestion[player.OwnerClientId] = answer;
    }

    private void ServerResolveQuestion()
    {
        // The problem is not stored, so this check relies on Generate returning the same problem
        // for the same seed, round and index that posed it.
        var problem = ArithmeticProblemGenerator.Generate(MatchSeed.Value, Round.Value, QuestionIndex.Value);
        int correctCount = 0;
        int eliminatedCount = 0;

        // Takes a snapshot of the alive players before any of them are eliminated in this pass.
        foreach (var player in AlivePlayersNow().ToList())
        {
            bool answered = answersThisQuestion.TryGetValue(player.OwnerClientId, out long ans);
            bool correct = answered && ans == problem.answer;
            if (correct)
            {
                correctCount++;
                player.CorrectTotal.Value += 1;
            }
            else
            {
                player.ServerEliminate();
                eliminatedCount++;
                eliminationsTotal++;
                PrizePool.Value += config.potPerElimination;
                // The detailed reason goes only to the room gate report; the feed carries the
                // short form.
                string why = answered ? "fallo: respondio " + ans + " a " + problem.expression + " (correcto " + problem.answer + ")" : "tiempo agotado en " + problem.expression;
                BroadcastFeedClientRpc("R" + Round.Value + ": " + player.DisplayName.Value + " eliminado (" + (answered ? "fallo" : "tiempo agotado") + ").");
                ServerRoomGate.Instance?.ReportEvent(player.DisplayName.Value.ToString(), "eliminated", Round.Value, why);
            }
        }

        // Example: seven alive and five correct ends the summary with "5 acertaron, 2 fuera".
        LastQuestionSummary.Value = new FixedString128Bytes(problem.expression + " = " + problem.answer + "  |  " + correctCount + " acertaron, " + eliminatedCount + " fuera");
        SetPhase(MatchState.QuestionResult, config.questionResultDuration);
    }

    private void ServerAdvanceAfterQuestion()
    {
        var alive = AlivePlayersNow().ToList();
        bool questionsExhausted = QuestionIndex.Value >= config.maxQuestionsPerRound;
        // The round ends when at most one player survives or the question cap is reached;
        // otherwise the next question starts at once, with no countdown.
        if (alive.Count <= 1 || questionsExhausted)
        {
            // Among survivors, the most correct answers wins; with no survivors the whole roster
            // is ranked. OrderByDescending is stable, so on a tie the earlier client in the
            // connected list wins.
            var roundChampion = alive.Count > 0
                ? alive.OrderByDescending(p => p.CorrectTotal.Value).First()
                : AllPlayers().OrderByDescending(p => p.CorrectTotal.Value).FirstOrDefault();
            if (roundChampion != null)
            {
                roundChampion.RoundWins.Value += 1;
                LastRoundWinner.Value = roundChampion.DisplayName.Value;
                BroadcastFeedClientRpc("Ronda " + Round.Value + ": gana " + roundChampion.DisplayName.Value + ".");
            }
            else
            {
                LastRoundWinner.Value = new FixedString64Bytes("Nadie");
            }
            SetPhase(MatchState.RoundResult, 6f);
        }
        else
        {
            ServerStartQuestion();
        }
    }

    private void ServerAdvanceAfterRound()
    {
        // After the last round the championship ends instead of starting a new countdown.
        if (Round.Value >= config.maxRounds)
        {
            ServerFinishChampionship();
        }
        else
        {
            Round.Value += 1;
            QuestionIndex.Value = 0;
            LastRoundWinner.Value = default;
            // Revives every player, including late joiners who were eliminated on entry.
            foreach (var p in AllPlayers()) p.ServerReviveForRound();
            SetPhase(MatchState.Countdown, config.countdownDuration);
        }
    }

    private void ServerFinishChampionship()
    {
        // Ranks by round wins, then by total correct answers, to break ties.
        var champion = AllPlayers()
            .OrderByDescending(p => p.RoundWins.Value)
            .ThenByDescending(p => p.CorrectTotal.Value)
            .FirstOrDefault();
        ChampionName.Value = champion != null ? champion.DisplayName.Value : new FixedString64Bytes("Nadie");
        BroadcastFeedClientRpc("CAMPEON: " + ChampionName.Value + ". Pozo " + config.currencySymbol + PrizePool.Value.ToString("F1") + ".");
        // Update has no case for Finished, so only ServerRestartChampionship leaves it; the huge
        // duration just puts the deadline out of reach.
        SetPhase(MatchState.Finished, float.MaxValue / 4f);
    }

    public void ServerRestartChampionship()
    {
        if (!IsServer) return;
        if (State.Value != MatchState.Finished) return;
        ServerStartChampionship();
    }

    public void ServerForceStart()
    {
        if (!IsServer) return;
        if (State.Value != MatchState.Lobby) return;
        // This path checks a fixed two players rather than MinPlayersRequired.
        if (ConnectedPlayers.Value < 2)
        {
            Debug.LogWarning("[Aritmetica] Se necesitan al menos 2 jugadores.");
            return;
        }
        ServerStartChampionship();
    }

    [ClientRpc]
    private void BroadcastFeedClientRpc(string message)
    {
        ClientEventLog.Add(message);
        // Once the log passes 60 entries the oldest one is dropped, keeping the newest 60.
        if (ClientEventLog.Count > 60) ClientEventLog.RemoveAt(0);
    }
}
