/*
 * Drives the multiplayer panel and both networked games end to end. The test process starts the
 * host or server through the panel's buttons, and a Player process started by StartPlayer joins as
 * the client by typing the port and clicking CLIENT. LoadSceneWithPanelPort prepares the scene and
 * the port field. Answer recomputes the expected arithmetic answer from the match's synced values.
 * HostAnswersRight and ClientRuns enter answers from the two sides, and the tests wait on synced
 * match state with Until in real time.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The multiplayer panel and the networked games: this process is the host (or server), a second
/// Player process is the client, both on 127.0.0.1.
/// </summary>
public class NetworkTests : GameTest
{
    /// <summary>
    /// Loads Semaforo with the production UI and lets two frames pass. It then types a free port
    /// into GUI field 1, the field the panel test also uses for the port. The last frame lets the
    /// typed value take effect before the caller presses HOST, SERVER or CLIENT.
    /// </summary>
    private static int LoadSceneWithPanelPort()
    {
        Scenes.Load("Semaforo", false);
        Frames(2);
        int port = FreePort();
        GUI.TypeInField(1, port.ToString());
        Frames(1);
        return port;
    }

    private static string Answer(ArithmeticNetworkMatch match)
    {
        // Rebuilds the current problem from the same seed, round and question index that the match
        // holds. The tests rely on Generate giving the same answer for the same three values.
        return ArithmeticProblemGenerator.Generate(match.MatchSeed.Value, match.Round.Value, match.QuestionIndex.Value).answer.ToString();
    }

    /// <summary>The host types the right answer on the numpad and sends it.</summary>
    private static void HostAnswersRight(ArithmeticNetworkMatch match)
    {
        foreach (char digit in Answer(match))
        {
            // Numpad keys follow each other in the Key enum, so the digit '7' becomes Key.Numpad0
            // + 7. Stepping one frame per key makes each press register on its own.
            InputState.Press(Key.Numpad0 + (digit - '0'));
            Frames(1);
        }
        InputState.Press(Key.Enter);
        Frames(1);
        // Confirms that Enter sent the answer: the local player's synced HasAnswered flag is set.
        Assert.True(ArithmeticNetworkPlayer.Local.HasAnswered.Value);
    }

    /// <summary>
    /// Has the client Player run the commands while this process steps no frames, so no phase
    /// times out meanwhile, and gives the lines of the screen it prints after them.
    /// </summary>
    private static string[] ClientRuns(Process client, StringWriter output, params string[] commands)
    {
        // Each printed screen ends with this rule line. Counting its matches before and after
        // shows whether the client printed a new screen.
        const string end = "\n------------------";
        int screens = Regex.Matches(Text(output), end).Count;
        // The leading wait 0.3 lets the client settle before acting. The trailing screen makes it
        // print the block that the loop below waits for.
        foreach (string command in new[] { "wait 0.3" }.Concat(commands).Append("screen"))
        {
            client.StandardInput.WriteLine(command);
        }
        client.StandardInput.Flush();
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every 50 ms for up to 30 seconds of wall time. No Unity frames step in this loop.
        while (Regex.Matches(Text(output), end).Count == screens && clock.Elapsed.TotalSeconds < 30)
        {
            Thread.Sleep(50);
        }
        string text = Text(output);
        // Fails with the whole client output when no new screen arrived within the time limit.
        Assert.True(Regex.Matches(text, end).Count > screens, "no screen printed\n" + text);
        // Keeps only the last screen block, from its header to the end, as lines. Callers can then
        // match a whole label line such as "[Label] 12".
        return text.Substring(text.LastIndexOf("---- pantalla ----")).Split('\n');
    }

    [Fact]
    public void Panel_PortGameToggleHostServerClientAndStop()
    {
        Scenes.Load("Semaforo", false);
        Frames(2);
        Assert.True(GuiShows("Red: Offline"));

        // Port 0 is rejected: HOST logs the invalid port and NetworkManager never starts
        // listening.
        GUI.TypeInField(1, "0");
        Frames(1);
        PressGui("HOST");
        Assert.True(Logged("Puerto invalido: '0'"));
        Assert.False(NetworkManager.Singleton.IsListening);

        // The game button names the current game, and each press switches to the other one.
        PressGui("Juego: SEMAFORO");
        Assert.Equal("aritmetica", ServerRoomGate.GameId);
        PressGui("Juego: ARITMETICA");
        Assert.Equal("semaforo", ServerRoomGate.GameId);

        // With a valid free port the host counts itself as the one connection. The offline local
        // player is hidden while the network session is active.
        int port = FreePort();
        GUI.TypeInField(1, port.ToString());
        Frames(1);
        PressGui("HOST");
        Frames(2);
        Assert.True(GuiShows("Red: Host"));
        Assert.True(GuiShows("Conectados: 1"));
        Assert.True(GuiShows("Estado: Lobby"));
        Assert.True(GameManager.Instance.NetworkSessionActive);
        Assert.False(GameManager.Instance.LocalPlayer.gameObject.activeSelf);

        // Stopping the network brings back the offline player and clears
        // NetworkMatchManager.Instance.
        PressGui("DETENER RED");
        Assert.True(GuiShows("Red: Offline"));
        Assert.True(GameManager.Instance.LocalPlayer.gameObject.activeSelf);
        Assert.Null(NetworkMatchManager.Instance);

        // A dedicated server runs no local player, so it shows zero connections.
        PressGui("SERVER");
        Assert.True(GuiShows("Red: Server dedicado"));
        Assert.True(GuiShows("Conectados: 0"));
        PressGui("DETENER RED");

        // Nobody listens on the port any more: the client gives up and the panel is back offline.
        PressGui("CLIENT");
        Until(() => GuiShows("Red: Offline"), 10f, realTime: true);
    }

    [Fact]
    public void NetworkedSemaforo_HostAndClientPlayTheChampionship()
    {
        int port = LoadSceneWithPanelPort();
        // A 30-unit track and a 1-second countdown keep the three rounds short. resultDisplayTime
        // is set on the match manager read after HOST starts it.
        GameManager.Instance.config.trackLength = 30f;
        GameManager.Instance.config.countdownDuration = 1f;
        PressGui("HOST");
        NetworkMatchManager match = NetworkMatchManager.Instance;
        match.resultDisplayTime = 1f;
        Assert.Equal(NetworkMatchManager.MatchState.Lobby, match.CurrentMatchState.Value);

        // The client holds W from the start: it runs on green and is caught on the first red.
        StringWriter client = new StringWriter();
        // 120 pairs of "wait 1" and "screen" make the client print its screen about every second.
        // The champion panel therefore reaches its output later on.
        string[] screens = Enumerable.Repeat(new[] { "wait 1", "screen" }, 120).SelectMany(c => c).ToArray();
        // "hold W 600" keeps the client running through every phase, green or red.
        StartPlayer("Semaforo", client, new[] { $"type 1 {port}", "click CLIENT", "hold W 600" }.Concat(screens).ToArray());
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Countdown, 60f, realTime: true);
        // Runners are told apart by owner: the host's runner is owned by
        // NetworkManager.ServerClientId.
        NetworkRunner clientRunner = NetworkRunner.All.Single(r => r.OwnerClientId != NetworkManager.ServerClientId);
        NetworkRunner hostRunner = NetworkRunner.All.Single(r => r.OwnerClientId == NetworkManager.ServerClientId);
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing, 10f, realTime: true);
        Assert.True(NetworkTrafficLight.Instance.IsGreenPhase);
        Until(() => clientRunner.State.IsEliminated.Value, 20f, realTime: true);
        Assert.True(clientRunner.State.Progress.Value > 0f);
        Assert.Equal(1, clientRunner.State.Faults.Value);
        Assert.Equal(6, match.PrizePoolSoles.Value);

        // The host runs on green only and wins each round at the finish.
        Until(() =>
        {
            // Holds W only while the light is green during Playing, one poll at a time. The host
            // therefore never moves on red and keeps zero faults.
            if (NetworkTrafficLight.Instance.IsGreenPhase && match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing)
            {
                InputState.Hold(Key.W, 0f);
            }
            return match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Finished;
        }, 180f, realTime: true);
        Assert.Equal(0, hostRunner.State.Faults.Value);
        Assert.Equal(3, hostRunner.State.RoundWins.Value);
        Assert.Equal("Jugador Host", match.ChampionName.Value.ToString());
        Frames(1);
        // Both panels list the ranking under the champion.
        Assert.True(GuiShows("1. Jugador Host - 3 rondas - 300%"));
        Assert.Contains(GUI.LastFrame, e => e.Text.StartsWith("2. Jugador 1 - 0 rondas - "));
        // The client's printed screen must show the champion line and the ranking as consecutive
        // label lines.
        Until(() => Printed(client, "Campeon: Jugador Host\n[Label] 1. Jugador Host - 3 rondas - 300%\n[Label] 2. Jugador 1 - 0 rondas - "), 30f, realTime: true);

        // NUEVO CAMPEONATO resets the round to 1 and the round wins to 0, and goes straight to
        // Countdown.
        PressGui("NUEVO CAMPEONATO");
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Countdown, 10f, realTime: true);
        Assert.Equal(1, match.CurrentRound.Value);
        Assert.Equal(0, hostRunner.State.RoundWins.Value);

        // A player who joins mid-round waits, eliminated, for the next round.
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing, 10f, realTime: true);
        // The third client connects during Playing. It becomes NetworkRunner.All[2] and is already
        // eliminated for that round.
        StartPlayer("Semaforo", new StringWriter(), $"type 1 {port}", "click CLIENT");
        Until(() => NetworkRunner.All.Count == 3, 60f, realTime: true);
        Assert.True(NetworkRunner.All[2].State.IsEliminated.Value);
    }

    [Fact]
    public void NetworkedArithmetic_AnswersByRpcEliminationsRoundsAndChampion()
    {
        // Setting GameId before the scene loads makes HOST spawn the arithmetic match.
        ServerRoomGate.GameId = "aritmetica";
        int port = LoadSceneWithPanelPort();
        PressGui("HOST");
        ArithmeticNetworkMatch match = ArithmeticNetworkMatch.Instance;
        Frames(2);
        // With only the host connected, a forced start is refused and the match stays in Lobby.
        PressGui("FORZAR INICIO");
        Assert.True(Logged("[Aritmetica] Se necesitan al menos 2 jugadores."));
        Assert.Equal(ArithmeticNetworkMatch.MatchState.Lobby, match.State.Value);

        StringWriter clientOutput = new StringWriter();
        Process clientPlayer = StartPlayer("Semaforo", clientOutput, $"type 1 {port}", "click CLIENT");
        Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Countdown, 60f, realTime: true);
        // The client's player is the one whose owner is not client id 0, the host.
        ArithmeticNetworkPlayer client = Object.FindObjectsByType<ArithmeticNetworkPlayer>(FindObjectsSortMode.None).Single(p => p.OwnerClientId != 0);
        // Sends 99999 and Enter, which the test treats as a wrong answer in rounds 2 and 3.
        string[] wrongAnswer = { "key Digit9", "key Digit9", "key Digit9", "key Digit9", "key Digit9", "key Enter" };
        // The room gate posts a round_win on each change to a winner's name.
        int roundWinChanges = 0;
        // Counts only changes to a non-empty name, so clearing the winner between rounds is not
        // counted.
        match.LastRoundWinner.OnValueChanged += (previous, current) => roundWinChanges += current.ToString().Length > 0 ? 1 : 0;

        // Each round the client goes out in a different way: by timeout in round 1, and by a wrong
        // answer in rounds 2 and 3. Round 2 adds a right answer first. The host answers right
        // every time and wins each round.
        for (int round = 1; round <= 3; round++)
        {
            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Question, 30f, realTime: true);
            Assert.Equal(round, match.Round.Value);
            Assert.False(client.IsEliminated.Value);
            if (round == 1)
            {
                // Round 1: the client types 12, sends nothing and runs out of time.
                Assert.Contains("[Label] 12", ClientRuns(clientPlayer, clientOutput, "key Digit1", "key Digit2"));
            }
            else if (round == 2)
            {
                // Round 2 starts with an empty answer, and the client's right answer keeps it alive.
                Assert.Contains("[Label] _", ClientRuns(clientPlayer, clientOutput));
                // Turns each digit of the right answer into a Digit key, then adds Enter. For an
                // answer of 42 this sends key Digit4, key Digit2, key Enter.
                ClientRuns(clientPlayer, clientOutput, Answer(match).Select(digit => "key Digit" + digit).Append("key Enter").ToArray());
                HostAnswersRight(match);
                Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.QuestionResult, 30f, realTime: true);
                Assert.False(client.IsEliminated.Value);
                Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Question, 30f, realTime: true);
                ClientRuns(clientPlayer, clientOutput, wrongAnswer);
            }
            else
            {
                ClientRuns(clientPlayer, clientOutput, wrongAnswer);
            }
            HostAnswersRight(match);

            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.QuestionResult, 30f, realTime: true);
            Assert.True(client.IsEliminated.Value);
            // The event log names the cause: "tiempo agotado" for round 1's timeout and "fallo"
            // for the wrong answers.
            Assert.Contains("R" + round + ": Jugador 1 eliminado (" + (round == 1 ? "tiempo agotado" : "fallo") + ").", match.ClientEventLog);
            // After round 3 the match may move straight to Finished, so either state ends the
            // wait.
            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.RoundResult
                || match.State.Value == ArithmeticNetworkMatch.MatchState.Finished, 10f, realTime: true);
            Assert.Equal("Jugador Host", match.LastRoundWinner.Value.ToString());
        }

        Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Finished, 10f, realTime: true);
        Assert.Equal("Jugador Host", match.ChampionName.Value.ToString());
        Assert.Equal(3, roundWinChanges);
        // Expects 6.5, that is 5 + 3 × 0.5, compared to three decimal places.
        Assert.Equal(5f + 3 * 0.5f, match.PrizePool.Value, 3);
        Frames(1);
        Assert.True(GuiShows("CAMPEON: Jugador Host"));

        PressGui("NUEVO CAMPEONATO");
        // A new championship skips the lobby: the state is Countdown at once, with round and wins
        // reset.
        Assert.Equal(ArithmeticNetworkMatch.MatchState.Countdown, match.State.Value);
        Assert.Equal(1, match.Round.Value);
        Assert.Equal(0, ArithmeticNetworkPlayer.Local.RoundWins.Value);
    }
}
