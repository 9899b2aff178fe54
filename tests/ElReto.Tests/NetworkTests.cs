using System.IO;
using System.Linq;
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
    private static int LoadSceneWithPanelPort()
    {
        Scenes.Load("Semaforo", false);
        Frames(2);
        int port = FreePort();
        GUI.TypeInField(1, port.ToString());
        Frames(1);
        return port;
    }

    [Fact]
    public void Panel_PortGameToggleHostServerClientAndStop()
    {
        Scenes.Load("Semaforo", false);
        Frames(2);
        Assert.True(GuiShows("Red: Offline"));

        GUI.TypeInField(1, "0");
        Frames(1);
        PressGui("HOST");
        Assert.True(Logged("Puerto invalido: '0'"));
        Assert.False(NetworkManager.Singleton.IsListening);

        PressGui("Juego: SEMAFORO");
        Assert.Equal("aritmetica", ServerRoomGate.GameId);
        PressGui("Juego: ARITMETICA");
        Assert.Equal("semaforo", ServerRoomGate.GameId);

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

        PressGui("DETENER RED");
        Assert.True(GuiShows("Red: Offline"));
        Assert.True(GameManager.Instance.LocalPlayer.gameObject.activeSelf);
        Assert.Null(NetworkMatchManager.Instance);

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
        GameManager.Instance.config.trackLength = 30f;
        GameManager.Instance.config.countdownDuration = 1f;
        PressGui("HOST");
        NetworkMatchManager match = NetworkMatchManager.Instance;
        match.resultDisplayTime = 1f;
        Assert.Equal(NetworkMatchManager.MatchState.Lobby, match.CurrentMatchState.Value);

        // The client holds W from the start: it runs on green and is caught on the first red.
        StringWriter client = new StringWriter();
        string[] screens = Enumerable.Repeat(new[] { "wait 1", "screen" }, 120).SelectMany(c => c).ToArray();
        StartPlayer("Semaforo", client, new[] { $"type 1 {port}", "click CLIENT", "hold W 600" }.Concat(screens).ToArray());
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Countdown, 60f, realTime: true);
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
            if (NetworkTrafficLight.Instance.IsGreenPhase && match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing)
            {
                InputState.Hold(Key.W, 0f);
            }
            return match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Finished;
        }, 180f, realTime: true);
        Assert.Equal(0, hostRunner.State.Faults.Value);
        Assert.Equal(3, hostRunner.State.RoundWins.Value);
        Assert.Equal("Jugador Host", match.ChampionName.Value.ToString());
        Assert.StartsWith("1. Jugador Host - 3 rondas - 300%", match.ClientFinalRankingText);
        Until(() => Printed(client, "Campeon: Jugador Host"), 30f, realTime: true);

        PressGui("NUEVO CAMPEONATO");
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Countdown, 10f, realTime: true);
        Assert.Equal(1, match.CurrentRound.Value);
        Assert.Equal(0, hostRunner.State.RoundWins.Value);

        // A player who joins mid-round waits, eliminated, for the next round.
        Until(() => match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing, 10f, realTime: true);
        StartPlayer("Semaforo", new StringWriter(), $"type 1 {port}", "click CLIENT");
        Until(() => NetworkRunner.All.Count == 3, 60f, realTime: true);
        Assert.True(NetworkRunner.All[2].State.IsEliminated.Value);
    }

    [Fact]
    public void NetworkedArithmetic_AnswersByRpcEliminationsRoundsAndChampion()
    {
        ServerRoomGate.GameId = "aritmetica";
        int port = LoadSceneWithPanelPort();
        PressGui("HOST");
        ArithmeticNetworkMatch match = ArithmeticNetworkMatch.Instance;
        Frames(2);
        PressGui("FORZAR INICIO");
        Assert.True(Logged("[Aritmetica] Se necesitan al menos 2 jugadores."));
        Assert.Equal(ArithmeticNetworkMatch.MatchState.Lobby, match.State.Value);

        // The client answers 99999, never right, at every question.
        string[] wrongAnswers = Enumerable.Repeat(new[] { "key Digit9", "key Digit9", "key Digit9", "key Digit9", "key Digit9", "key Enter", "wait 0.3" }, 300).SelectMany(c => c).ToArray();
        StartPlayer("Semaforo", new StringWriter(), new[] { $"type 1 {port}", "click CLIENT" }.Concat(wrongAnswers).ToArray());
        Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Countdown, 60f, realTime: true);
        ArithmeticNetworkPlayer client = Object.FindObjectsByType<ArithmeticNetworkPlayer>(FindObjectsSortMode.None).Single(p => p.OwnerClientId != 0);

        for (int round = 1; round <= 3; round++)
        {
            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Question, 30f, realTime: true);
            Assert.Equal(round, match.Round.Value);
            Assert.False(client.IsEliminated.Value);
            ArithmeticProblem problem = ArithmeticProblemGenerator.Generate(match.MatchSeed.Value, match.Round.Value, match.QuestionIndex.Value);
            foreach (char digit in problem.answer.ToString())
            {
                InputState.Press(Key.Numpad0 + (digit - '0'));
                Frames(1);
            }
            InputState.Press(Key.Enter);
            Frames(1);
            Assert.True(ArithmeticNetworkPlayer.Local.HasAnswered.Value);

            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.QuestionResult, 30f, realTime: true);
            Assert.True(client.IsEliminated.Value);
            Assert.Contains("R" + round + ": Jugador 1 eliminado (fallo).", match.ClientEventLog);
            Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.RoundResult
                || match.State.Value == ArithmeticNetworkMatch.MatchState.Finished, 10f, realTime: true);
            Assert.Equal("Jugador Host", match.LastRoundWinner.Value.ToString());
        }

        Until(() => match.State.Value == ArithmeticNetworkMatch.MatchState.Finished, 10f, realTime: true);
        Assert.Equal("Jugador Host", match.ChampionName.Value.ToString());
        Assert.Equal(5f + 3 * 0.5f, match.PrizePool.Value, 3);
        Frames(1);
        Assert.True(GuiShows("CAMPEON: Jugador Host"));

        PressGui("NUEVO CAMPEONATO");
        Assert.Equal(ArithmeticNetworkMatch.MatchState.Countdown, match.State.Value);
        Assert.Equal(1, match.Round.Value);
        Assert.Equal(0, ArithmeticNetworkPlayer.Local.RoundWins.Value);
    }
}
