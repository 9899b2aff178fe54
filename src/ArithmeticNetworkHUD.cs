/*
 * Shows the heads-up display of the networked arithmetic match with IMGUI, reading the shared
 * match object and the local player's networked flags. Update gathers physical digit keys into a
 * shared answer buffer during the Question state, and OnGUI draws one panel per match state plus
 * an on-screen keypad that edits the same buffer. Both input paths send through SubmitAnswer,
 * which parses the digits and sends them in a server RPC. The buffer is tied to a round and
 * question key and is emptied whenever that key changes. The styles are built on the first OnGUI
 * call, before anything is drawn.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using static ArithmeticNetworkMatch;

/// <summary>
/// HUD IMGUI de la NUEVA partida Multiplayer (networked).
///
/// No usa PlayerPrefs ni las escenas de la campaña single: toda la información sale de los
/// NetworkVariables del NetworkManager y del jugador local (ArithmeticNetworkPlayer.Local).
/// </summary>
public class ArithmeticNetworkHUD : MonoBehaviour
{
    /// <summary>
    /// Reads the singleton again on every access, so it may be null until the match exists; each
    /// entry point checks it first.
    /// </summary>
    private ArithmeticNetworkMatch Match => ArithmeticNetworkMatch.Instance;

    /// <summary>
    /// Holds at most 9 digit characters, which always fit in a long. It is cleared when an answer
    /// is sent or a new question starts.
    /// </summary>
    private string answerBuffer = string.Empty;
    /// <summary>
    /// The question the buffer belongs to, packed as Round * 1000 + QuestionIndex, e.g. round 3,
    /// question 7 gives 3007; two pairs collide once QuestionIndex reaches 1000. A new question
    /// empties the buffer.
    /// </summary>
    private int bufferQuestionKey;

    /// <summary>
    /// Stay null until EnsureStyles fills all four on the first OnGUI call.
    /// </summary>
    private GUIStyle bigStyle, labelStyle, buttonStyle, panelStyle;

    // ------------------------------------------------------------------ Input físico
    private static readonly (Key key, char digit)[] DigitKeys =
    {
        ( Key.Digit0, '0' ), ( Key.Digit1, '1' ), ( Key.Digit2, '2' ), ( Key.Digit3, '3' ), ( Key.Digit4, '4' ),
        ( Key.Digit5, '5' ), ( Key.Digit6, '6' ), ( Key.Digit7, '7' ), ( Key.Digit8, '8' ), ( Key.Digit9, '9' ),
        // Numpad
        ( Key.Numpad0, '0' ), ( Key.Numpad1, '1' ), ( Key.Numpad2, '2' ), ( Key.Numpad3, '3' ), ( Key.Numpad4, '4' ),
        ( Key.Numpad5, '5' ), ( Key.Numpad6, '6' ), ( Key.Numpad7, '7' ), ( Key.Numpad8, '8' ), ( Key.Numpad9, '9' )
    };

    /// <summary>
    /// Digits are gathered only while a question is open; other states leave the buffer untouched.
    /// </summary>
    void Update()
    {
        if (Match == null || Match.State.Value != MatchState.Question)
            return;

        // Digits typed and not sent stay with their question; the next one starts empty.
        int question = Match.Round.Value * 1000 + Match.QuestionIndex.Value;
        // This check runs before the eliminated and answered early exits, so the buffer is cleared
        // even for a player who cannot type.
        if (question != bufferQuestionKey)
        {
            answerBuffer = string.Empty;
            bufferQuestionKey = question;
        }

        // Si ya eliminado o ya respondí este turno, ignorar input.
        if (LocalEliminated() || LocalAnswered())
            return;

        // Is null when no keyboard is present; the on-screen keypad still works then.
        var kb = Keyboard.current;
        if (kb == null)
            return;

        // Each table entry is checked on its own, so a top-row digit and a numpad digit pressed in
        // the same frame are both added in table order, each under the 9-character cap.
        foreach (var (key, digit) in DigitKeys)
        {
            if (kb[key].wasPressedThisFrame && answerBuffer.Length < 9)
                answerBuffer += digit;
        }
        // Backspace runs after the digits, so if a digit and backspace come in one frame the new
        // digit is removed.
        if (kb.backspaceKey.wasPressedThisFrame && answerBuffer.Length > 0)
            answerBuffer = answerBuffer.Substring(0, answerBuffer.Length - 1);
        // Enter runs last, so it sends the buffer with this frame's edits already applied.
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            SubmitAnswer();
    }

    // ------------------------------------------------------------------ Helpers locales
    private bool LocalEliminated()
    {
        // A missing local player counts as eliminated, which blocks keyboard input and hides the
        // keypad.
        return ArithmeticNetworkPlayer.Local == null || ArithmeticNetworkPlayer.Local.IsEliminated.Value;
    }

    private bool LocalAnswered()
    {
        // A missing local player counts as not answered; callers test LocalEliminated first, which
        // covers that case.
        return ArithmeticNetworkPlayer.Local != null && ArithmeticNetworkPlayer.Local.HasAnswered.Value;
    }

    private void SubmitAnswer()
    {
        // Pressing OK or Enter with an empty buffer sends nothing.
        if (answerBuffer.Length == 0 || ArithmeticNetworkPlayer.Local == null || Match == null)
            return;
        // If parsing fails, the buffer is kept and nothing is sent.
        if (!long.TryParse(answerBuffer, out var value))
            return;

        // The server handles the answer; once the player's HasAnswered flag is set, input stops
        // and the waiting message is shown.
        ArithmeticNetworkPlayer.Local.SubmitAnswerServerRpc(value);
        answerBuffer = string.Empty;
    }

    /// <summary>
    /// Remaining time is the server-set phase end minus the current server time, floored at zero.
    /// For example, an end of 105.0 and a server time of 101.3 give 3.7, which the countdown shows
    /// as 4.
    /// </summary>
    private float PhaseRemaining()
    {
        if (Match == null || NetworkManager.Singleton == null)
            return 0f;
        return Mathf.Max(0f, (float)(Match.PhaseEndServerTime.Value - NetworkManager.Singleton.ServerTime.Time));
    }

    // ------------------------------------------------------------------ Render
    void OnGUI()
    {
        // Nothing is drawn, not even the top bar, until the match object exists.
        if (Match == null)
            return;

        // Must run before any drawing, because the styles are copied from GUI.skin, which is only
        // usable inside OnGUI.
        EnsureStyles();
        float w = Screen.width, h = Screen.height;

        // A state with no case here draws only the top bar and the event feed.
        switch (Match.State.Value)
        {
            case MatchState.Lobby:
                DrawCenterPanel(w, h, "RETO ARITMETICO",
                    $"Esperando jugadores: {Match.ConnectedPlayers.Value}/{Match.MinPlayersRequired.Value}",
                    "El ultimo en pie se lleva el pozo");
                // The lambda runs only when the host clicks; non-server peers never see the
                // button.
                DrawHostControls(w, h, "FORZAR INICIO", () => Match.ServerForceStart());
                break;

            case MatchState.Countdown:
                DrawCenterPanel(w, h, $"RONDA {Match.Round.Value}",
                    Mathf.CeilToInt(PhaseRemaining()).ToString(),
                    "Prepara tu mente...");
                break;

            case MatchState.Question:
                DrawQuestion(w, h);
                break;

            case MatchState.QuestionResult:
                DrawCenterPanel(w, h, "RESULTADO", Match.LastQuestionSummary.Value.ToString(),
                    $"Vivos: {Match.AlivePlayers.Value}");
                break;

            case MatchState.RoundResult:
                DrawCenterPanel(w, h, $"FIN DE RONDA {Match.Round.Value}",
                    $"Gana la ronda: {Match.LastRoundWinner.Value}",
                    "Todos reviven para la siguiente...");
                break;

            case MatchState.Finished:
                DrawCenterPanel(w, h, $"CAMPEONATO TERMINADO",
                    $"CAMPEON: {Match.ChampionName.Value}",
                    $"Pozo: S/{Match.PrizePool.Value:F1} - el backend liquida el premio");
                DrawHostControls(w, h, "NUEVO CAMPEONATO", () => Match.ServerRestartChampionship());
                break;
        }

        // These are drawn after the state panel, so they appear on top of it.
        DrawTopBar(w);
        DrawFeed(w, h);
    }

    private void DrawTopBar(float w)
    {
        GUI.Box(new Rect(w * 0.5f - 330f, 10f, 660f, 44f), GUIContent.none, panelStyle);
        GUI.Label(new Rect(w * 0.5f - 320f, 16f, 640f, 32f),
            $"CONOCIMIENTO  |  Ronda {Match.Round.Value}  |  Vivos {Match.AlivePlayers.Value}/{Match.ConnectedPlayers.Value}  |  Pozo S/{Match.PrizePool.Value:F1}",
            labelStyle);
    }

    private void DrawQuestion(float w, float h)
    {
        // The problem is rebuilt on every OnGUI event from the seed, round and question index
        // instead of being stored.
        var problem = ArithmeticProblemGenerator.Generate(Match.MatchSeed.Value, Match.Round.Value, Match.QuestionIndex.Value);
        float limit = Match.ComputeTimeLimit(Match.Round.Value, Match.QuestionIndex.Value);
        float remaining = PhaseRemaining();
        // A limit of zero or less gives an empty bar and avoids dividing by zero. For example, 6
        // seconds left of 12 gives 0.5.
        float ratio = limit > 0f ? Mathf.Clamp01(remaining / limit) : 0f;

        // Barra global de tiempo de la pregunta.
        GUI.Box(new Rect(w * 0.5f - 300f, 70f, 600f, 22f), GUIContent.none, panelStyle);
        var oldColor = GUI.color;
        // The bar is green above one half, orange above one quarter and red otherwise, so the 0.5
        // case above shows orange.
        GUI.color = ratio > 0.5f ? Color.green : (ratio > 0.25f ? new Color(1f, 0.62f, 0f) : Color.red);
        // The fill shrinks from 596 px toward zero as the ratio falls.
        GUI.DrawTexture(new Rect(w * 0.5f - 298f, 72f, 596f * ratio, 18f), Texture2D.whiteTexture);
        // Restoring the colour keeps the labels and buttons after this from being tinted.
        GUI.color = oldColor;

        GUI.Label(new Rect(0f, h * 0.16f, w, 120f), $"Pregunta {Match.QuestionIndex.Value}", labelStyle);
        GUI.Label(new Rect(0f, h * 0.22f, w, 160f), problem.expression + " = ?", bigStyle);

        if (LocalEliminated())
        {
            GUI.Label(new Rect(0f, h * 0.44f, w, 60f), "ELIMINADO - modo espectador", labelStyle);
            return;
        }
        if (LocalAnswered())
        {
            GUI.Label(new Rect(0f, h * 0.44f, w, 60f), "Respuesta enviada. Esperando rivales...", labelStyle);
            return;
        }

        // The answer box shows an underscore while the buffer is empty.
        GUI.Box(new Rect(w * 0.5f - 160f, h * 0.42f, 320f, 64f), GUIContent.none, panelStyle);
        GUI.Label(new Rect(w * 0.5f - 150f, h * 0.42f + 12f, 300f, 44f),
            answerBuffer.Length > 0 ? answerBuffer : "_", bigStyleSmall());

        // Teclado numérico en pantalla: 3 filas x 3 + fila de 0, backspace, OK.
        var rows = new[] { "789", "456", "123" };
        // keyStep is one key plus a 10 px gap: 96 + 10 = 106, so three columns are 3 * 106 - 10 =
        // 308 px wide, centred on the screen.
        float keySize = 96f, keyStep = keySize + 10f;
        float panelW = keyStep * 3 - 10f;
        float startX = w * 0.5f - panelW * 0.5f;
        // The keypad starts 84 px below the top of the 64 px answer box, which leaves a 20 px gap.
        float startY = h * 0.42f + 84f;
        for (int r = 0; r < rows.Length; r++)
        {
            for (int col = 0; col < 3; col++)
            {
                var rect = new Rect(startX + col * keyStep, startY + r * keyStep, keySize, keySize);
                if (GUI.Button(rect, rows[r][col].ToString(), buttonStyle))
                {
                    // Uses the same 9-character cap as the physical keyboard.
                    if (answerBuffer.Length < 9) answerBuffer += rows[r][col];
                }
            }
        }
        // The fourth row, at index 3, holds 0, backspace and OK in the three columns.
        var zeroBtn = new Rect(startX, startY + 3 * keyStep, keySize, keySize);
        var backBtn = new Rect(startX + keyStep, startY + 3 * keyStep, keySize, keySize);
        var okBtn = new Rect(startX + keyStep * 2, startY + 3 * keyStep, keySize, keySize);
        if (GUI.Button(zeroBtn, "0", buttonStyle)) { if (answerBuffer.Length < 9) answerBuffer += "0"; }
        if (GUI.Button(backBtn, "<", buttonStyle) && answerBuffer.Length > 0)
            answerBuffer = answerBuffer.Substring(0, answerBuffer.Length - 1);
        // OK sends through the same path as Enter.
        if (GUI.Button(okBtn, "OK", buttonStyle)) SubmitAnswer();
    }

    private void DrawCenterPanel(float w, float h, string title, string body, string footer)
    {
        // The 720 by 240 box is centred horizontally and starts at 28% of the screen height; the
        // three labels sit inside it.
        GUI.Box(new Rect(w * 0.5f - 360f, h * 0.28f, 720f, 240f), GUIContent.none, panelStyle);
        GUI.Label(new Rect(0f, h * 0.30f, w, 60f), title, labelStyle);
        GUI.Label(new Rect(0f, h * 0.36f, w, 110f), body, bigStyleSmall());
        GUI.Label(new Rect(0f, h * 0.47f, w, 40f), footer, labelStyle);
    }

    private void DrawHostControls(float w, float h, string label, Action action)
    {
        // Solo el host/servidor ve el botón.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            return;
        // The action runs once, on the click event.
        if (GUI.Button(new Rect(w * 0.5f - 150f, h * 0.55f, 300f, 60f), label, buttonStyle))
            action();
    }

    private void DrawFeed(float w, float h)
    {
        var feed = Match.ClientEventLog;
        if (feed.Count == 0)
            return;
        // Últimas 5 líneas, abajo a la izquierda.
        float y = h - 30f;
        // Walks back from the newest entry and draws at most five, moving up 26 px each time, so
        // the newest is at the bottom. With 8 entries, indices 7 down to 3 are shown.
        for (int i = feed.Count - 1, drawn = 0; i >= 0 && drawn < 5; i--, drawn++)
        {
            GUI.Label(new Rect(16f, y, w * 0.6f, 24f), feed[i], labelStyle);
            y -= 26f;
        }
    }

    private GUIStyle bigStyleSmallCache;
    /// <summary>
    /// Builds a 42 px copy of bigStyle on first use, so it must be called after EnsureStyles.
    /// </summary>
    private GUIStyle bigStyleSmall()
    {
        if (bigStyleSmallCache == null)
            bigStyleSmallCache = new GUIStyle(bigStyle) { fontSize = 42 };
        return bigStyleSmallCache;
    }

    private void EnsureStyles()
    {
        // bigStyle acts as the flag for all four styles, since they are always set together.
        if (bigStyle != null)
            return;
        bigStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 96,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white }
        };
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white }
        };
        buttonStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 30,
            fontStyle = FontStyle.Bold
        };
        // The gray texture gives every panel box the same background.
        panelStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = Texture2D.grayTexture }
        };
    }
}
