/*
 * Draws the on-screen interface for an elimination arithmetic tournament using Unity's
 * immediate-mode GUI. Each frame it reads all state from the ArithmeticGameManager singleton and
 * forwards button presses straight back to it: start countdown, digit entry, sign toggle, erase,
 * submit, next round and reset. OnGUI builds its styles once, draws a top bar, then chooses one
 * screen per game state. The question and question-result states stack a timer bar, answer box,
 * numpad or status line, elimination feed and result panel. Apart from cached GUIStyles the class
 * keeps no state; the countdown and problem font sizes are rewritten every frame to scale with the
 * screen.
 */
using UnityEngine;

public class ArithmeticHUD : MonoBehaviour
{
    /// <summary>
    /// Created on the first OnGUI call by EnsureStyles; titleStyle doubles as the "already built"
    /// check, so it must stay the first style assigned there.
    /// </summary>
    private GUIStyle titleStyle;
    private GUIStyle statusStyle;
    private GUIStyle panelStyle;
    private GUIStyle bigButtonStyle;
    private GUIStyle numpadStyle;
    private GUIStyle problemStyle;
    private GUIStyle answerStyle;
    private GUIStyle feedStyle;
    private GUIStyle countdownStyle;
    private GUIStyle countdownSubStyle;
    private GUIStyle centeredBoxStyle;

    /// <summary>
    /// Unity calls OnGUI for every GUI event (layout, repaint, input), so everything here is
    /// redrawn and re-queried each time and buttons report clicks during input events.
    /// </summary>
    private void OnGUI()
    {
        ArithmeticGameManager gm = ArithmeticGameManager.Instance;
        // With no manager instance nothing is drawn at all, not even the top bar.
        if (gm == null) return;

        // Must run inside OnGUI because GUI.skin, which the styles copy, is only available there.
        EnsureStyles();

        float width = Screen.width;
        float height = Screen.height;
        float centerX = width * 0.5f;

        DrawTopBar(gm, width);

        switch (gm.CurrentState)
        {
            case ArithmeticGameManager.GameState.Waiting:
                DrawLobby(gm, width, height, centerX);
                break;

            case ArithmeticGameManager.GameState.Countdown:
                DrawCountdown(gm, width, height, centerX);
                break;

            case ArithmeticGameManager.GameState.Question:
                DrawQuestion(gm, width, height, centerX);
                DrawFeed(gm, height);
                break;

            // The question is redrawn non-interactive so the numpad disappears, and the result
            // panel is drawn last so it sits on top of the question and feed.
            case ArithmeticGameManager.GameState.QuestionResult:
                DrawQuestion(gm, width, height, centerX, interactive: false);
                DrawFeed(gm, height);
                DrawQuestionResult(gm, width, height, centerX);
                break;

            case ArithmeticGameManager.GameState.RoundResult:
                DrawRoundResult(gm, width, height, centerX);
                break;

            case ArithmeticGameManager.GameState.Finished:
                DrawFinal(gm, width, height, centerX);
                break;
        }
    }

    /// <summary>
    /// While waiting only the enrolled count is shown; every other state shows round, question
    /// number and alive count.
    /// </summary>
    private void DrawTopBar(ArithmeticGameManager gm, float width)
    {
        GUI.Box(new Rect(0f, 0f, width, 58f), string.Empty);
        GUI.Label(new Rect(16f, 8f, 360f, 42f), "RETO ARITMETICO", titleStyle);

        string roundText = gm.CurrentState == ArithmeticGameManager.GameState.Waiting
            ? string.Format("Inscritos: {0}", gm.TotalPlayers)
            : string.Format("Ronda {0}/{1}  |  Pregunta {2}  |  Vivos: {3}/{4}", gm.CurrentRound, gm.GetMaxRounds(), gm.QuestionNumber, gm.AliveCount, gm.TotalPlayers);
        GUI.Label(new Rect(width * 0.5f - 320f, 8f, 640f, 42f), roundText, statusStyle);

        // GUI.color is a global tint for all following controls, so it is saved and restored to
        // keep the gold from leaking into later draws.
        Color previous = GUI.color;
        GUI.color = new Color(1f, 0.78f, 0.16f);
        GUI.Label(new Rect(width - 276f, 8f, 260f, 42f), "POZO " + gm.GetPotText(), statusStyle);
        GUI.color = previous;
    }

    private void DrawLobby(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        // Capped at 720 but shrinks on narrow screens to keep 24 px margins, e.g. a 600 px screen
        // gives a 552 px panel.
        float panelWidth = Mathf.Min(720f, width - 48f);
        Rect panel = new Rect(centerX - panelWidth * 0.5f, 96f, panelWidth, 380f);
        GUI.Box(panel, "TORNEO DE OPERACIONES", panelStyle);

        string[] lines = new string[]
        {
            string.Format("{0} inscritos compiten por el pozo de {1}", gm.TotalPlayers, gm.GetPotText()),
            "Resuelve cada operacion antes de que acabe el tiempo.",
            "Respuesta incorrecta o tiempo agotado = ELIMINADO.",
            "El ultimo en pie gana la ronda. Campeonato a 3 rondas.",
            "Ronda 1: sumas y restas (10s)",
            "Ronda 2: multiplicacion y division (7s)",
            "Ronda 3: operaciones combinadas (5s)",
            "Cada eliminado hace crecer el pozo."
        };

        // Lines are 36 px apart from 58 px below the panel top; the eighth ends at 58 + 7*36 + 34
        // = 344, inside the 380 px panel.
        for (int i = 0; i < lines.Length; i++)
            GUI.Label(new Rect(panel.x + 28f, panel.y + 58f + i * 36f, panel.width - 56f, 34f), lines[i], statusStyle);

        float buttonWidth = Mathf.Min(380f, width - 64f);
        if (GUI.Button(new Rect(centerX - buttonWidth * 0.5f, panel.yMax + 28f, buttonWidth, 78f), "INICIAR TORNEO", bigButtonStyle))
            gm.StartCountdown();

        GUI.Label(new Rect(centerX - 300f, panel.yMax + 114f, 600f, 32f), "(o pulsa ENTER)", statusStyle);
    }

    private void DrawCountdown(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        Color prev = GUI.color;
        // Half-transparent black box over the whole screen dims whatever the top bar drew beneath.
        GUI.color = new Color(0f, 0f, 0f, 0.5f);
        GUI.Box(new Rect(0f, 0f, width, height), string.Empty);
        GUI.color = prev;

        // CeilToInt turns 2.3 seconds into 3, and Max(1, …) keeps the display at 1 instead of
        // showing 0 or a negative number as time runs out.
        int displayed = Mathf.Max(1, Mathf.CeilToInt(gm.CountdownRemaining));
        // Scale factor oscillating between 0.92 and 1.08; on a 1920x1080 screen the font ranges
        // from about 258 to 303 px.
        float pulse = 1f + Mathf.Sin(Time.time * 12f) * 0.08f;
        countdownStyle.fontSize = Mathf.RoundToInt(Mathf.Min(width, height) * 0.26f * pulse);

        GUI.Label(new Rect(centerX - 260f, height * 0.5f - 210f, 520f, 320f), displayed.ToString(), countdownStyle);
        GUI.Label(new Rect(centerX - 360f, height * 0.5f + 86f, 720f, 56f), string.Format("RONDA {0} - PREPARATE", gm.CurrentRound), countdownSubStyle);
    }

    private void DrawQuestion(ArithmeticGameManager gm, float width, float height, float centerX, bool interactive = true)
    {
        DrawTimerBar(gm, width);

        // Font is 11.5% of the smaller screen side, so a 1080 px high landscape screen gets about
        // 124 px.
        problemStyle.fontSize = Mathf.RoundToInt(Mathf.Min(width, height) * 0.115f);
        GUI.Label(new Rect(0f, height * 0.16f, width, height * 0.20f), CurrentExpression(gm), problemStyle);

        string answerText = string.IsNullOrEmpty(gm.LocalAnswerBuffer) ? "_" : gm.LocalAnswerBuffer;
        Color answerColor = Color.white;
        // Precedence: a submitted answer wins, then elimination, then the buffer, with "_" when it
        // is empty; a wrong answer hides the typed digits.
        if (gm.LocalHasAnswered)
        {
            answerText = gm.LocalAnsweredCorrect ? gm.LocalAnswerBuffer + "  CORRECTO" : "INCORRECTO";
            answerColor = gm.LocalAnsweredCorrect ? new Color(0.25f, 1f, 0.45f) : new Color(1f, 0.32f, 0.28f);
        }
        else if (!gm.LocalIsAlive)
        {
            answerText = "ELIMINADO";
            answerColor = new Color(1f, 0.32f, 0.28f);
        }

        Color prev = GUI.color;
        GUI.color = answerColor;
        float boxWidth = Mathf.Min(460f, width - 64f);
        GUI.Box(new Rect(centerX - boxWidth * 0.5f, height * 0.38f, boxWidth, 76f), answerText, answerStyle);
        GUI.color = prev;

        // Eliminated players see only the spectator line; returning here keeps the numpad and
        // waiting text off screen.
        if (!gm.LocalIsAlive)
        {
            GUI.Label(new Rect(centerX - 360f, height * 0.48f, 720f, 40f), "MODO ESPECTADOR - mira como termina la ronda", statusStyle);
            return;
        }

        // An alive player who answered wrong gets neither numpad nor waiting text.
        if (interactive && !gm.LocalHasAnswered)
            DrawNumpad(gm, width, height, centerX);
        else if (gm.LocalHasAnswered && gm.LocalAnsweredCorrect)
            GUI.Label(new Rect(centerX - 360f, height * 0.48f, 720f, 40f), "Esperando al resto de jugadores...", statusStyle);
    }

    private void DrawTimerBar(ArithmeticGameManager gm, float width)
    {
        Rect barRect = new Rect(24f, 66f, width - 48f, 26f);
        GUI.Box(barRect, string.Empty);

        // A zero or negative limit would divide by zero, so it yields an empty bar; Clamp01 keeps
        // the fill inside the bar if remaining time exceeds the limit or goes negative.
        float ratio = gm.QuestionTimeLimit > 0f ? Mathf.Clamp01(gm.QuestionTimeRemaining / gm.QuestionTimeLimit) : 0f;
        // Above half the time green, above a quarter orange, otherwise red; 3 s left of 10 gives
        // 0.3, orange.
        Color barColor = ratio > 0.5f ? new Color(0.15f, 0.85f, 0.3f) : ratio > 0.25f ? new Color(1f, 0.62f, 0.02f) : new Color(0.95f, 0.15f, 0.1f);

        Color prevColor = GUI.color;
        GUI.color = barColor;
        GUI.Box(new Rect(barRect.x, barRect.y, barRect.width * ratio, barRect.height), string.Empty);
        GUI.color = prevColor;

        GUI.Label(barRect, string.Format("{0:0.0}s", gm.QuestionTimeRemaining), centeredBoxStyle);
    }

    private void DrawNumpad(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        // Buttons are at most 96 px and otherwise sized so three fit the screen width: a 360 px
        // screen gives (360 - 48) / 3.6 ≈ 86.7 px.
        float buttonSize = Mathf.Min(96f, (width - 48f) / 3.6f);
        float spacing = 10f;
        float totalWidth = buttonSize * 3f + spacing * 2f;
        float startX = centerX - totalWidth * 0.5f;
        float confirmHeight = 64f;
        // The grid is anchored to the bottom edge: four rows, three gaps, the confirm button and a
        // 40 px margin. At 1080 px height with 96 px buttons it starts at 1080 - 414 - 64 - 40 =
        // 562.
        float startY = height - (buttonSize * 4f + spacing * 3f) - confirmHeight - 40f;

        string[,] digits = new string[,] { { "7", "8", "9" }, { "4", "5", "6" }, { "1", "2", "3" }, { "+/-", "0", "<-" } };

        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                Rect buttonRect = new Rect(startX + col * (buttonSize + spacing), startY + row * (buttonSize + spacing), buttonSize, buttonSize);
                string label = digits[row, col];
                if (GUI.Button(buttonRect, label, numpadStyle))
                {
                    switch (label)
                    {
                        case "+/-":
                            gm.ToggleSign();
                            break;
                        case "<-":
                            gm.EraseLastDigit();
                            break;
                        default:
                            // Only the ten digit labels reach here, so subtracting '0' from their
                            // single character gives 0 to 9.
                            gm.AppendDigit(label[0] - '0');
                            break;
                    }
                }
            }
        }

        // The confirm button spans the full grid width one row below the last row of keys.
        Rect confirmRect = new Rect(startX, startY + 4f * (buttonSize + spacing), totalWidth, confirmHeight);
        if (GUI.Button(confirmRect, "RESPONDER", bigButtonStyle))
            gm.SubmitLocalAnswer();
    }

    private void DrawFeed(ArithmeticGameManager gm, float height)
    {
        if (gm.EliminationFeed.Count == 0) return;

        // Height grows 28 px per entry, e.g. three eliminations give 54 + 84 = 138 px.
        Rect panel = new Rect(18f, 104f, 312f, 54f + gm.EliminationFeed.Count * 28f);
        GUI.Box(panel, "ELIMINADOS", panelStyle);
        for (int i = 0; i < gm.EliminationFeed.Count; i++)
            GUI.Label(new Rect(panel.x + 14f, panel.y + 44f + i * 28f, panel.width - 28f, 26f), gm.EliminationFeed[i], feedStyle);
    }

    private void DrawQuestionResult(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        Rect panel = new Rect(centerX - 300f, height * 0.5f - 140f, 600f, 214f);
        GUI.Box(panel, "RESULTADO", panelStyle);
        // Shows the expression next to the correct answer from the current problem, not the
        // player's input.
        GUI.Label(new Rect(panel.x + 24f, panel.y + 52f, panel.width - 48f, 44f), string.Format("{0} = {1}", CurrentExpression(gm), gm.CurrentProblem.answer), statusStyle);
        GUI.Label(new Rect(panel.x + 24f, panel.y + 98f, panel.width - 48f, 38f), string.Format("Eliminados en esta pregunta: {0}", gm.EliminatedThisQuestion), statusStyle);
        string survivedText = gm.LocalIsAlive ? "Sigues vivo" : "Fuiste eliminado";
        GUI.Label(new Rect(panel.x + 24f, panel.y + 138f, panel.width - 48f, 38f), survivedText + "  |  Pozo: " + gm.GetPotText(), statusStyle);
    }

    private void DrawRoundResult(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        Rect panel = new Rect(centerX - 330f, height * 0.5f - 200f, 660f, 280f);
        GUI.Box(panel, string.Format("RONDA {0} TERMINADA", gm.CurrentRound), panelStyle);

        // LastRoundWinner and the pot are read as the manager currently holds them when this state
        // is shown.
        GUI.Label(new Rect(panel.x + 24f, panel.y + 56f, panel.width - 48f, 46f), "Ganador de la ronda: " + gm.LastRoundWinner, statusStyle);
        GUI.Label(new Rect(panel.x + 24f, panel.y + 104f, panel.width - 48f, 40f), "Pozo acumulado: " + gm.GetPotText(), statusStyle);
        GUI.Label(new Rect(panel.x + 24f, panel.y + 146f, panel.width - 48f, 40f), BuildScoreLine(gm), statusStyle);

        if (GUI.Button(new Rect(centerX - 170f, panel.yMax + 24f, 340f, 78f), "SIGUIENTE RONDA", bigButtonStyle))
            gm.StartNextRound();
    }

    private void DrawFinal(ArithmeticGameManager gm, float width, float height, float centerX)
    {
        Rect panel = new Rect(centerX - 350f, height * 0.5f - 210f, 700f, 300f);
        GUI.Box(panel, "TORNEO TERMINADO", panelStyle);

        GUI.Label(new Rect(panel.x + 24f, panel.y + 60f, panel.width - 48f, 52f), "CAMPEON: " + gm.ChampionName, statusStyle);

        // The local player is recognised only by the champion name being exactly "Tu", the same
        // word the score line uses for the local player.
        string payoutLine = gm.ChampionName == "Tu"
            ? "Ganaste el pozo de " + gm.GetPotText() + " (simulado)"
            : "El pozo de " + gm.GetPotText() + " es para " + gm.ChampionName;
        GUI.Label(new Rect(panel.x + 24f, panel.y + 116f, panel.width - 48f, 44f), payoutLine, statusStyle);

        GUI.Label(new Rect(panel.x + 24f, panel.y + 162f, panel.width - 48f, 40f), BuildScoreLine(gm), statusStyle);

        // ResetTournament is expected to return the state to Waiting so the lobby shows again.
        if (GUI.Button(new Rect(centerX - 180f, panel.yMax + 24f, 360f, 78f), "NUEVO TORNEO", bigButtonStyle))
            gm.ResetTournament();
    }

    /// <summary>
    /// Single pass over Participants: the local player's round wins are kept, and among the others
    /// the strict &gt; comparison keeps the first one listed when several tie for most wins.
    /// </summary>
    private string BuildScoreLine(ArithmeticGameManager gm)
    {
        int localWins = 0;
        string bestBotName = "-";
        // Starting at -1 means a rival with zero wins is still chosen; with no rivals the name
        // stays "-" and Max(0, -1) prints 0 points.
        int bestBotWins = -1;

        foreach (ArithmeticGameManager.Participant participant in gm.Participants)
        {
            if (participant.isLocal)
            {
                localWins = participant.roundWins;
            }
            else if (participant.roundWins > bestBotWins)
            {
                bestBotWins = participant.roundWins;
                bestBotName = participant.displayName;
            }
        }

        return string.Format("Marcador: Tu {0} pts | Mejor rival: {1} ({2} pts)", localWins, bestBotName, Mathf.Max(0, bestBotWins));
    }

    private string CurrentExpression(ArithmeticGameManager gm)
    {
        // Falls back to "..." while the current problem has no expression yet, e.g. before the
        // first one is set.
        if (!string.IsNullOrEmpty(gm.CurrentProblem.expression))
            return gm.CurrentProblem.expression;

        return "...";
    }

    private void EnsureStyles()
    {
        // The styles are built once; later calls return immediately.
        if (titleStyle != null) return;

        // Each style copies the matching built-in skin style and overrides only alignment, size,
        // weight and colour.
        titleStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.35f, 0.85f, 1f) }
        };

        statusStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            wordWrap = true
        };

        panelStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.UpperCenter,
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };

        bigButtonStyle = new GUIStyle(GUI.skin.button)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 28,
            fontStyle = FontStyle.Bold
        };

        numpadStyle = new GUIStyle(GUI.skin.button)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 30,
            fontStyle = FontStyle.Bold
        };

        // No fontSize here because DrawQuestion sets it every frame from the screen size;
        // countdownStyle below works the same way via DrawCountdown.
        problemStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };

        answerStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 34,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };

        feedStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(1f, 0.55f, 0.5f) }
        };

        countdownStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };

        countdownSubStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 34,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.95f, 0.98f, 1f) }
        };

        // Despite its name this copies the label style; it centres the seconds text over the timer
        // bar.
        centeredBoxStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 17,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };
    }
}
