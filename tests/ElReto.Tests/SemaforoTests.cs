/*
 * Plays the single-player Semaforo championship against the AI rivals through the production UI
 * and the legacy GUI. LoadSemaforo loads the scene in either mode. RunOnGreenUntil holds W only on
 * green polls. PlayRoundToAFaultOnRed ends a round by moving on red. Each test moves from avatar
 * choice through Waiting and Countdown, plays three rounds, and resets to AvatarSelection.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>The Semaforo championship against the AI rivals, through the scene the Player loads.</summary>
public class SemaforoTests : GameTest
{
    private GameManager LoadSemaforo(bool legacyUi)
    {
        Scenes.Load("Semaforo", legacyUi);
        Frames(2);
        return GameManager.Instance;
    }

    private static TrafficLightController Light => TrafficLightController.Instance;

    /// <summary>Holds W while the light is green until the condition holds.</summary>
    private static void RunOnGreenUntil(System.Func<bool> condition, float maxSeconds = 60f)
    {
        Until(() =>
        {
            if (Light.IsGreen())
            {
                InputState.Hold(Key.W, 0f);
            }
            return condition();
        }, maxSeconds);
    }

    /// <summary>
    /// Builds more than 2 units of progress on green first. It then waits for red and holds W for
    /// 0.2 s, which must end the round within 2 seconds.
    /// </summary>
    private void PlayRoundToAFaultOnRed(GameManager manager)
    {
        Until(() => manager.CurrentState == GameManager.GameState.Playing);
        RunOnGreenUntil(() => manager.LocalPlayer.GetProgress() > 2f);
        Until(() => Light.IsRed());
        InputState.Hold(Key.W, 0.2f);
        Until(() => manager.CurrentState != GameManager.GameState.Playing, 2f);
    }

    [Fact]
    public void ChampionshipAgainstRivals_FaultObstacleChampionAndReset()
    {
        GameManager manager = LoadSemaforo(legacyUi: false);

        Assert.Equal(GameManager.GameState.AvatarSelection, manager.CurrentState);
        // The builder generates the arena at load, and the scene has four rivals and a session
        // manager.
        Assert.NotNull(Object.FindFirstObjectByType<GameEnvironmentBuilder>().transform.Find("Generated Arena"));
        Assert.Equal(4, manager.Competitors.Length);
        Assert.NotNull(Object.FindFirstObjectByType<MultiplayerSessionManager>());

        // With the detail open, the first Enter confirms the avatar (Waiting) and the second
        // starts the countdown.
        manager.OpenAvatarDetail(RunnerAvatarTheme.Samurai);
        InputState.Press(Key.Enter);
        Frames(1);
        Assert.Equal(GameManager.GameState.Waiting, manager.CurrentState);
        Assert.Equal(RunnerAvatarTheme.Samurai, manager.LocalPlayer.selectedAvatarTheme);

        InputState.Press(Key.Enter);
        Frames(1);
        Assert.Equal(GameManager.GameState.Countdown, manager.CurrentState);
        Until(() => manager.CurrentState == GameManager.GameState.Playing);
        Assert.True(Light.IsGreen());

        // Round 1: running on green moves the player, moving on red loses the round.
        RunOnGreenUntil(() => manager.LocalPlayer.GetProgress() > 2f);
        Until(() => Light.IsRed());
        InputState.Hold(Key.W, 0.2f);
        Frames(2);
        Assert.True(Logged("Falta. Pierdes la ronda."));
        Assert.True(manager.LocalPlayer.IsEliminated());
        Assert.Equal(GameManager.GameState.RoundResult, manager.CurrentState);
        Assert.StartsWith("Rival", manager.LastRoundWinner);
        Assert.True(Light.IsRed());
        // A new theme while knocked out puts the scattered pieces back in place.
        Transform foot = manager.LocalPlayer.transform.Find("Runner Avatar/Right Foot");
        // After the fault the foot has left its rest position, and SetTheme puts it back.
        Assert.NotEqual(new Vector3(0.18f, 0.12f, 0.12f), foot.localPosition);
        manager.LocalPlayer.GetComponent<SimpleRunnerAvatar>().SetTheme(RunnerAvatarTheme.Samurai);
        Assert.Equal(new Vector3(0.18f, 0.12f, 0.12f), foot.localPosition);

        // Round 2: running straight down the middle meets the first sweeper.
        InputState.Press(Key.Enter);
        Frames(1);
        Assert.Equal(2, manager.CurrentRound);
        Assert.Equal(0f, manager.LocalPlayer.GetProgress());
        Until(() => manager.CurrentState == GameManager.GameState.Playing);
        RunOnGreenUntil(() => manager.CurrentState != GameManager.GameState.Playing);
        Assert.True(Logged("Eliminado por obstaculo: Sweeper One"));

        InputState.Press(Key.Enter);
        Frames(1);
        // Round 3 is the last, so the fault leaves the game Finished.
        PlayRoundToAFaultOnRed(manager);
        Assert.Equal(GameManager.GameState.Finished, manager.CurrentState);
        int[] wins = Enumerable.Range(0, manager.Competitors.Length).Select(manager.GetCompetitorRoundWins).ToArray();
        // The champion is the competitor with the most wins, the first one on a tie. If no rival
        // won a round, the local player is expected.
        string champion = wins.Max() > 0 ? manager.Competitors[System.Array.IndexOf(wins, wins.Max())].GetDisplayName() : "Jugador Local";
        Assert.Equal(champion, manager.WinnerName);

        // R resets to AvatarSelection with round 1 and zero player wins.
        InputState.Press(Key.R);
        Frames(1);
        Assert.Equal(GameManager.GameState.AvatarSelection, manager.CurrentState);
        Assert.Equal(1, manager.CurrentRound);
        Assert.Equal(0, manager.PlayerRoundWins);
    }

    [Fact]
    public void ProductionUi_LoginAvatarCatalogAndRaceHud()
    {
        // Points the backend at a free port where nothing listens, so the login screen stays up
        // until VOLVER dismisses it.
        BackendConfig.SetBaseUrl("http://127.0.0.1:" + FreePort());
        GameManager manager = LoadSemaforo(legacyUi: false);

        Assert.True(UiShows("EL RETO"));
        Until(() => UiShows("Inicia sesion con tu cuenta del portal."), 10f, realTime: true);
        ClickUi("VOLVER");
        Assert.False(UiShows("EL RETO"));

        // Category labels appear in the same order as GetAvatarCategories.
        Assert.Equal(manager.GetAvatarCategories().Select(c => c.Title), Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
            .Where(t => t.name.StartsWith("Categoria ")).Select(t => t.text));
        // The catalog shows 30 avatar buttons.
        Assert.Equal(30, Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Count(b => b.name.StartsWith("Avatar ")));
        ClickUi("Mago");
        Assert.True(manager.IsAvatarDetailOpen);
        Assert.Equal("Mago", Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Single(t => t.name == "Nombre").text);
        ClickUi("X");
        Assert.False(manager.IsAvatarDetailOpen);
        ClickUi("Zorro");
        ClickUi("CONFIRMAR Y ENTRAR");
        Assert.Equal(GameManager.GameState.Waiting, manager.CurrentState);
        Assert.Equal(RunnerAvatarTheme.Fox, manager.LocalPlayer.selectedAvatarTheme);
        // Confirming the avatar removes the catalog buttons, and a new championship brings them
        // back.
        Assert.Null(UiButton("Mago"));

        ClickUi("INICIAR RONDA 1");
        Assert.Equal(GameManager.GameState.Countdown, manager.CurrentState);
        PlayRoundToAFaultOnRed(manager);
        Frames(1);
        Assert.True(UiShows("Ronda 1 ganada por " + manager.LastRoundWinner));
        ClickUi("SIGUIENTE RONDA");
        PlayRoundToAFaultOnRed(manager);
        ClickUi("SIGUIENTE RONDA");
        PlayRoundToAFaultOnRed(manager);
        Frames(1);
        Assert.True(UiShows("Campeon: " + manager.WinnerName));

        ClickUi("NUEVO CAMPEONATO");
        Assert.Equal(GameManager.GameState.AvatarSelection, manager.CurrentState);
        Assert.NotNull(UiButton("Mago"));

        // From a new start, Enter, Enter, Enter choose the avatar and start the round: the login is put away.
        manager = LoadSemaforo(legacyUi: false);
        Until(() => UiShows("Inicia sesion con tu cuenta del portal."), 10f, realTime: true);
        for (int i = 0; i < 3; i++)
        {
            InputState.Press(Key.Enter);
            Frames(1);
        }
        // The third Enter leaves the game in Countdown, and neither login button remains.
        Assert.Equal(GameManager.GameState.Countdown, manager.CurrentState);
        Assert.False(UiShows("EL RETO"));
        Assert.Null(UiButton("ENTRAR"));
        Assert.Null(UiButton("VOLVER"));
    }

    [Fact]
    public void PrototypeUi_ButtonsPlayTheSameFlow()
    {
        GameManager manager = LoadSemaforo(legacyUi: true);

        // The legacy GUI is read from the entries drawn in the last frame.
        Assert.Contains(GUI.LastFrame, e => e.Text == "ELIGE TU AVATAR");
        PressGui("Pirata");
        Assert.True(manager.IsAvatarDetailOpen);
        PressGui("X");
        Assert.False(manager.IsAvatarDetailOpen);
        PressGui("Robot");
        PressGui("CONFIRMAR Y ENTRAR");
        Assert.Equal(RunnerAvatarTheme.Robot, manager.LocalPlayer.selectedAvatarTheme);
        PressGui("INICIAR RONDA 1");
        Until(() => manager.CurrentState == GameManager.GameState.Playing);

        // The held on-screen buttons move the runner forward and to the side.
        Until(() => Light.IsGreen());
        // The start position is taken on green. Holding AVANZAR and IZQ for 0.3 s must add
        // progress and lower x.
        Vector3 start = manager.LocalPlayer.transform.position;
        GUI.HoldButton("AVANZAR", 0.3f);
        GUI.HoldButton("IZQ", 0.3f);
        Seconds(0.3f);
        Assert.True(manager.LocalPlayer.GetProgress() > 0f);
        Assert.True(manager.LocalPlayer.transform.position.x < start.x);

        Until(() => Light.IsRed());
        // Holding AVANZAR on red is a fault and must end the round within 2 seconds.
        GUI.HoldButton("AVANZAR", 0.3f);
        Until(() => manager.CurrentState == GameManager.GameState.RoundResult, 2f);
        PressGui("SIGUIENTE RONDA");
        Assert.Equal(2, manager.CurrentRound);
        PlayRoundToAFaultOnRed(manager);
        PressGui("SIGUIENTE RONDA");
        PlayRoundToAFaultOnRed(manager);
        // The last frame must show the final winner, matching WinnerName.
        Assert.Contains(GUI.LastFrame, e => e.Text == "Ganador final: " + manager.WinnerName);
        PressGui("NUEVO CAMPEONATO");
        Assert.Equal(GameManager.GameState.AvatarSelection, manager.CurrentState);
    }
}
