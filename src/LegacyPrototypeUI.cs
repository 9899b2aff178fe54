/*
 * Draws an immediate-mode Unity GUI for the race game from OnGUI. Each call reads its state from
 * the GameManager singleton and writes back only through the manager's methods and the local
 * player's mobile input. Nothing is drawn while the manager is missing or its useLegacyImguiUI
 * flag is off. During avatar selection a separate catalogue or detail screen replaces the race
 * HUD. Otherwise the HUD widgets are drawn in a fixed order so the later overlays cover the
 * earlier ones. Styles are created lazily on the first call and reused after that.
 */
using UnityEngine;

public class LegacyPrototypeUI : MonoBehaviour
{
    /// <summary>
    /// Built together by EnsureGuiStyles; a non-null centeredStyle is the marker that all of them
    /// already exist.
    /// </summary>
    private GUIStyle centeredStyle;
    private GUIStyle bigButtonStyle;
    private GUIStyle smallButtonStyle;
    private GUIStyle statusStyle;
    private GUIStyle panelStyle;
    private GUIStyle categoryStyle;
    private GUIStyle cardStyle;
    private GUIStyle countdownStyle;
    private GUIStyle countdownSubStyle;

    /// <summary>
    /// Unity can call this several times per frame, once per GUI event, so each call re-reads the
    /// game state and redraws everything; only the styles persist between calls.
    /// </summary>
    void OnGUI()
    {
        GameManager manager = GameManager.Instance;
        if (manager == null || !manager.useLegacyImguiUI)
        {
            return;
        }

        // Styles are created here and not in Awake because GUI.skin can only be read from inside
        // OnGUI.
        EnsureGuiStyles();

        float width = Screen.width;
        float height = Screen.height;
        float centerX = width * 0.5f;

        // The avatar screen draws its own controls and returns early, so the race HUD and its
        // overlays never appear on top of it.
        if (manager.CurrentState == GameManager.GameState.AvatarSelection)
        {
            DrawAvatarSelectionScreen(manager, width, height, centerX);
            return;
        }

        // Order matters here: the round result, final, countdown and teleport overlays come last
        // so they are painted over the HUD, with the teleport fade on top of everything.
        DrawLight(centerX);
        DrawTimer(manager, width);
        DrawRoundHeader(manager, centerX);
        DrawProgress(manager, width, height);
        DrawCompetitionPanel(manager);
        DrawControls(manager, centerX, height);
        DrawRoundResultOverlay(manager, width, height, centerX);
        DrawFinalOverlay(manager, width, height, centerX);
        DrawCountdownOverlay(manager, width, height, centerX);
        DrawTeleportOverlay(manager, width, height, centerX);
    }

    /// <summary>
    /// Shows the current light as a tinted box centred at the top of the screen; with no
    /// TrafficLightController instance it falls back to the red state.
    /// </summary>
    void DrawLight(float centerX)
    {
        TrafficLightController.LightState lightState = TrafficLightController.Instance != null
            ? TrafficLightController.Instance.CurrentLight
            : TrafficLightController.LightState.Red;

        Color previousColor = GUI.color;
        GUI.color = GetLightColor(lightState);
        GUI.Box(new Rect(centerX - 110, 20, 220, 64), GetLightLabel(lightState), centeredStyle);
        // Restoring GUI.color keeps the tint from leaking into every widget drawn after this one.
        GUI.color = previousColor;
    }

    /// <summary>
    /// Any state other than Green or Amber maps to red, which also matches the fallback used in
    /// DrawLight.
    /// </summary>
    Color GetLightColor(TrafficLightController.LightState lightState)
    {
        switch (lightState)
        {
            case TrafficLightController.LightState.Green:
                return Color.green;
            case TrafficLightController.LightState.Amber:
                return new Color(1f, 0.62f, 0.02f);
            default:
                return Color.red;
        }
    }

    /// <summary>
    /// Uses the same fallback as GetLightColor, so the colour and the text always agree.
    /// </summary>
    string GetLightLabel(TrafficLightController.LightState lightState)
    {
        switch (lightState)
        {
            case TrafficLightController.LightState.Green:
                return "VERDE";
            case TrafficLightController.LightState.Amber:
                return "AMBAR";
            default:
                return "ROJO";
        }
    }

    /// <summary>
    /// Picks the status line from the game state; the countdown case rounds up, so 2.1 seconds left
    /// shows 3. A second label always shows the current round against GetMaxRounds.
    /// </summary>
    void DrawRoundHeader(GameManager manager, float centerX)
    {
        string text;
        switch (manager.CurrentState)
        {
            case GameManager.GameState.Waiting:
                text = "Campeonato de 3 rondas - una vida por ronda";
                break;
            case GameManager.GameState.AvatarSelection:
                text = "Selecciona tu avatar";
                break;
            case GameManager.GameState.Countdown:
                text = Mathf.CeilToInt(manager.CountdownRemaining).ToString();
                break;
            case GameManager.GameState.Playing:
                text = "Llega a la meta. Si fallas, pierdes la ronda.";
                break;
            case GameManager.GameState.RoundResult:
                text = "Ronda " + manager.CurrentRound + " ganada por " + manager.LastRoundWinner;
                break;
            case GameManager.GameState.Finished:
                text = "Campeon: " + manager.WinnerName;
                break;
            default:
                text = string.Empty;
                break;
        }

        GUI.Label(new Rect(centerX - 430f, 96f, 860f, 64f), text, statusStyle);
        GUI.Label(new Rect(centerX - 180f, 150f, 360f, 44f), "Ronda " + manager.CurrentRound + "/" + manager.GetMaxRounds(), statusStyle);
    }

    /// <summary>
    /// Outside the Playing state the full configured round duration is shown instead of the live
    /// remaining time.
    /// </summary>
    void DrawTimer(GameManager manager, float width)
    {
        float remaining = manager.CurrentState == GameManager.GameState.Playing
            ? manager.RoundTimeRemaining
            : manager.config.roundDuration;
        // Rounding up and then clamping at zero means 75.2 s shows 01:16 and a negative remainder
        // shows 00:00. Minutes are not capped, so 3600 s shows 60:00.
        int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(remaining));
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        GUI.Label(new Rect(width - 300f, 176f, 260f, 42f), "Tiempo " + minutes.ToString("00") + ":" + seconds.ToString("00"), statusStyle);
    }

    /// <summary>
    /// Progress is read as a percentage from 0 to 100; with no local player it counts as 0.
    /// </summary>
    void DrawProgress(GameManager manager, float width, float height)
    {
        PlayerController player = manager.LocalPlayer;
        float progress = player != null ? player.GetProgress() : 0f;
        Rect rawBar = new Rect(32f, height - 64f, width - 64f, 28f);
        GUI.Box(rawBar, string.Empty);

        Color previousColor = GUI.color;
        GUI.color = new Color(0.1f, 0.65f, 1f);
        // The fill width is clamped, so progress 42.6 fills 42.6% of the bar and is labelled 43%,
        // while values above 100 or below 0 stay inside the bar.
        GUI.Box(new Rect(rawBar.x, rawBar.y, rawBar.width * Mathf.Clamp01(progress / 100f), rawBar.height), string.Empty);
        GUI.color = previousColor;
        GUI.Label(rawBar, Mathf.RoundToInt(progress) + "%", centeredStyle);
    }

    /// <summary>
    /// Top-left scoreboard: the local player's row comes first, then at most four competitor rows
    /// 30 px apart, then the prize text at a fixed 210 px offset.
    /// </summary>
    void DrawCompetitionPanel(GameManager manager)
    {
        AICompetitorController[] competitors = manager.Competitors;
        Rect panelRect = new Rect(18f, 18f, 330f, 250f);
        GUI.Box(panelRect, "Marcador", panelStyle);

        PlayerController player = manager.LocalPlayer;
        float playerProgress = player != null ? player.GetProgress() : 0f;
        string playerStatus = player != null && player.IsEliminated() ? "ELIM" : "VIVO";
        GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 48f, panelRect.width - 36f, 26f),
            "Tu: " + manager.PlayerRoundWins + " pts | " + Mathf.RoundToInt(playerProgress) + "% | " + playerStatus, statusStyle);

        // Row position comes from the array index, so a null competitor leaves a blank gap instead
        // of shifting later rows up; round wins are looked up by that same index.
        for (int i = 0; i < competitors.Length && i < 4; i++)
        {
            AICompetitorController ai = competitors[i];
            if (ai == null)
            {
                continue;
            }

            int wins = manager.GetCompetitorRoundWins(i);
            string status = ai.IsEliminated() ? "ELIM" : "VIVO";
            GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 82f + i * 30f, panelRect.width - 36f, 28f),
                ai.GetDisplayName() + ": " + wins + " pts | " + Mathf.RoundToInt(ai.GetProgress()) + "% | " + status, statusStyle);
        }

        GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 210f, panelRect.width - 36f, 28f), manager.GetPrizeText(), statusStyle);
    }

    /// <summary>
    /// Each button is drawn only in the game state that allows its action and acts only on the
    /// event where it reports a click.
    /// </summary>
    void DrawControls(GameManager manager, float centerX, float height)
    {
        // This branch is reached only from DrawAvatarSelectionScreen, and the confirm button shows
        // only once a theme's detail view is open.
        if (manager.CurrentState == GameManager.GameState.AvatarSelection)
        {
            if (!manager.IsAvatarDetailOpen)
            {
                return;
            }

            // The button width is capped at 430 px and shrinks on narrow screens to keep a 32 px
            // margin on each side.
            float detailButtonWidth = Mathf.Min(430f, Screen.width - 64f);
            if (GUI.Button(new Rect(centerX - detailButtonWidth * 0.5f, height - 116f, detailButtonWidth, 74f),
                "CONFIRMAR Y ENTRAR", bigButtonStyle))
            {
                manager.ConfirmAvatarSelection();
            }

            return;
        }

        if (manager.CurrentState == GameManager.GameState.Waiting &&
            GUI.Button(new Rect(centerX - 150f, height * 0.5f - 88f, 300f, 76f), "INICIAR RONDA 1", bigButtonStyle))
        {
            manager.StartCountdown();
        }

        PlayerController player = manager.LocalPlayer;
        bool advanceHeld = false;
        float moveDirection = 0f;

        // The movement buttons exist only while playing with a living local player; RepeatButton
        // reports true for as long as it is held.
        if (manager.CurrentState == GameManager.GameState.Playing && player != null && !player.IsEliminated())
        {
            bool leftHeld = GUI.RepeatButton(new Rect(32f, height - 190f, 132f, 96f), "IZQ", bigButtonStyle);
            bool rightHeld = GUI.RepeatButton(new Rect(182f, height - 190f, 132f, 96f), "DER", bigButtonStyle);
            advanceHeld = GUI.RepeatButton(new Rect(Screen.width - 292f, height - 190f, 260f, 104f), "AVANZAR", bigButtonStyle);

            // Holding both sides cancels out to 0, left alone gives -1 and right alone gives +1.
            if (leftHeld) moveDirection--;
            if (rightHeld) moveDirection++;
        }

        // Input is pushed on every call, including outside Playing, so once the buttons are
        // released or hidden the player's stored direction and advance are overwritten with zero.
        if (player != null)
        {
            player.SetMobileMoveInput(moveDirection, advanceHeld);
        }

        if (manager.CurrentState == GameManager.GameState.RoundResult &&
            GUI.Button(new Rect(centerX - 160f, height * 0.5f + 80f, 320f, 82f), "SIGUIENTE RONDA", bigButtonStyle))
        {
            manager.StartNextRound();
        }

        if (manager.CurrentState == GameManager.GameState.Finished &&
            GUI.Button(new Rect(centerX - 145f, height * 0.5f + 112f, 290f, 82f), "NUEVO CAMPEONATO", bigButtonStyle))
        {
            manager.ResetGame();
        }
    }

    /// <summary>
    /// Dims the whole screen slightly and shows the current selection. It then draws either the
    /// catalogue or the enlarged detail view, followed by the confirm control.
    /// </summary>
    void DrawAvatarSelectionScreen(GameManager manager, float width, float height, float centerX)
    {
        Color previousColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.08f);
        GUI.Box(new Rect(0f, 0f, width, height), string.Empty);
        GUI.color = previousColor;

        GUI.Label(new Rect(32f, 26f, 520f, 52f), "ELIGE TU AVATAR", centeredStyle);
        GUI.Label(new Rect(42f, 78f, 500f, 36f), "Seleccionado: " + manager.GetAvatarThemeLabel(manager.SelectedAvatarTheme), statusStyle);

        if (manager.IsAvatarDetailOpen)
        {
            DrawAvatarDetailScreen(manager, width, height, centerX);
        }
        else
        {
            DrawAvatarSelector(manager, width, height, centerX);
        }

        DrawControls(manager, centerX, height);
    }

    /// <summary>
    /// Lays out each category as a title column followed by a wrapping grid of theme buttons, with
    /// categories stacked vertically.
    /// </summary>
    void DrawAvatarSelector(GameManager manager, float width, float height, float centerX)
    {
        if (manager.CurrentState != GameManager.GameState.AvatarSelection)
        {
            return;
        }

        // Screens narrower than 980 px get tighter spacing and smaller buttons. The panel height
        // is capped both by the screen height minus 150 px and by a fixed maximum.
        bool compactWidth = width < 980f;
        float panelWidth = Mathf.Min(width - 64f, compactWidth ? width - 48f : 1180f);
        float panelHeight = Mathf.Min(height - 150f, compactWidth ? 510f : 560f);
        Rect selectorRect = new Rect((width - panelWidth) * 0.5f, 132f, panelWidth, panelHeight);
        GUI.Box(selectorRect, "Catalogo de avatares", panelStyle);
        GUI.Label(new Rect(selectorRect.x + 28f, selectorRect.y + 46f, selectorRect.width - 56f, 34f),
            "Toca un avatar para verlo en grande. Luego confirma para entrar al estadio.", statusStyle);

        float gap = compactWidth ? 6f : 7f;
        float categoryWidth = compactWidth ? 128f : 172f;
        float buttonWidth = compactWidth ? 86f : 100f;
        float buttonHeight = compactWidth ? 30f : 34f;
        float x = selectorRect.x + 24f;
        float y = selectorRect.y + 96f;
        // Counts how many buttons fit beside the title column, never fewer than two. At a width of
        // 1280 the panel is 1180 px wide, so (1180 - 172 - 56 + 7) / 107 floors to 8 per row.
        int buttonsPerRow = Mathf.Max(2, Mathf.FloorToInt((selectorRect.width - categoryWidth - 56f + gap) / (buttonWidth + gap)));

        GameManager.AvatarCategory[] categories = manager.GetAvatarCategories();
        for (int categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
        {
            GameManager.AvatarCategory category = categories[categoryIndex];
            GUI.Label(new Rect(x, y, categoryWidth - 12f, buttonHeight), category.Title, categoryStyle);

            for (int buttonIndex = 0; buttonIndex < category.Themes.Length; buttonIndex++)
            {
                int row = buttonIndex / buttonsPerRow;
                int col = buttonIndex % buttonsPerRow;
                Rect buttonRect = new Rect(x + categoryWidth + col * (buttonWidth + gap), y + row * (buttonHeight + gap), buttonWidth, buttonHeight);
                RunnerAvatarTheme theme = category.Themes[buttonIndex];
                // The selected theme gets a cyan tint and the card style. Pressing any button
                // opens that theme's detail view rather than confirming it.
                bool selected = theme == manager.SelectedAvatarTheme;
                Color previousColor = GUI.color;
                if (selected)
                {
                    GUI.color = new Color(0.08f, 0.8f, 1f);
                }

                if (GUI.Button(buttonRect, manager.GetAvatarThemeLabel(theme), selected ? cardStyle : smallButtonStyle))
                {
                    manager.OpenAvatarDetail(theme);
                }

                GUI.color = previousColor;
            }

            // Moves past this category's rows plus an 8 px gap: 10 themes at 8 per row take 2
            // rows, so y moves by 2 × 41 + 8 = 90 px.
            int rows = Mathf.CeilToInt(category.Themes.Length / (float)buttonsPerRow);
            y += rows * (buttonHeight + gap) + 8f;
        }
    }

    /// <summary>
    /// The X button in the top-right closes the detail view. The theme name and caption sit near
    /// the bottom, leaving the middle of the screen clear.
    /// </summary>
    void DrawAvatarDetailScreen(GameManager manager, float width, float height, float centerX)
    {
        float closeSize = 62f;
        float closePadding = 26f;
        if (GUI.Button(new Rect(width - closeSize - 32f, closePadding, closeSize, closeSize), "X", bigButtonStyle))
        {
            manager.CloseAvatarDetail();
        }

        Rect labelRect = new Rect(centerX - 260f, height - 204f, 520f, 68f);
        GUI.Box(labelRect, manager.GetAvatarThemeLabel(manager.SelectedAvatarTheme), panelStyle);
        GUI.Label(new Rect(centerX - 360f, height - 150f, 720f, 34f), "Vista previa del avatar seleccionado", statusStyle);
    }

    /// <summary>
    /// Drawn only in RoundResult; the SIGUIENTE RONDA button from DrawControls sits just below this
    /// box.
    /// </summary>
    void DrawRoundResultOverlay(GameManager manager, float width, float height, float centerX)
    {
        if (manager.CurrentState != GameManager.GameState.RoundResult)
        {
            return;
        }

        GUI.Box(new Rect(centerX - 310f, height * 0.5f - 158f, 620f, 220f), "RONDA TERMINADA", panelStyle);
        GUI.Label(new Rect(centerX - 280f, height * 0.5f - 82f, 560f, 50f), "Ganador: " + manager.LastRoundWinner, statusStyle);
        GUI.Label(new Rect(centerX - 280f, height * 0.5f - 32f, 560f, 42f), "Marcador: Tu " + manager.PlayerRoundWins + " pts", statusStyle);
    }

    /// <summary>
    /// The prize line depends on an exact match of WinnerName against the local player's display
    /// string; any other name gets the Premio para wording.
    /// </summary>
    void DrawFinalOverlay(GameManager manager, float width, float height, float centerX)
    {
        if (manager.CurrentState != GameManager.GameState.Finished)
        {
            return;
        }

        GUI.Box(new Rect(centerX - 350f, height * 0.5f - 184f, 700f, 280f), "CAMPEONATO TERMINADO", panelStyle);
        GUI.Label(new Rect(centerX - 310f, height * 0.5f - 92f, 620f, 54f), "Ganador final: " + manager.WinnerName, statusStyle);
        GUI.Label(new Rect(centerX - 310f, height * 0.5f - 38f, 620f, 54f),
            manager.WinnerName == "Jugador Local" ? "Ganaste " + manager.GetPrizeText() : "Premio para " + manager.WinnerName,
            statusStyle);
    }

    void DrawCountdownOverlay(GameManager manager, float width, float height, float centerX)
    {
        if (manager.CurrentState != GameManager.GameState.Countdown)
        {
            return;
        }

        // Clamping at 1 keeps the big number from ever reaching 0: with 0.3 s left, or none, it
        // still shows 1.
        int seconds = Mathf.Max(1, Mathf.CeilToInt(manager.CountdownRemaining));
        // The pulse swings between 0.92 and 1.08 of the base size; on a 1280×720 screen the base
        // is 720 × 0.26 ≈ 187 px.
        float pulse = 1f + Mathf.Sin(Time.time * 12f) * 0.08f;
        // The shared countdownStyle is resized on every call, which is why EnsureGuiStyles gives
        // it no font size of its own.
        countdownStyle.fontSize = Mathf.RoundToInt(Mathf.Min(width, height) * 0.26f * pulse);
        Color previousColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.44f);
        GUI.Box(new Rect(0f, 0f, width, height), string.Empty);
        GUI.color = previousColor;
        GUI.Label(new Rect(centerX - 260f, height * 0.5f - 210f, 520f, 320f), seconds.ToString(), countdownStyle);
        GUI.Label(new Rect(centerX - 360f, height * 0.5f + 86f, 720f, 56f), "PREPARATE", countdownSubStyle);
    }

    /// <summary>
    /// Fades a black screen out as TeleportFlashRemaining falls. At half the flash duration the
    /// alpha is 0.41, and it reaches 0 when the timer runs out.
    /// </summary>
    void DrawTeleportOverlay(GameManager manager, float width, float height, float centerX)
    {
        if (manager.TeleportFlashRemaining <= 0f)
        {
            return;
        }

        float alpha = Mathf.Clamp01(manager.TeleportFlashRemaining / GameManager.TeleportFlashDuration);
        Color previousColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.82f, alpha));
        GUI.Box(new Rect(0f, 0f, width, height), string.Empty);
        GUI.color = previousColor;
        GUI.Label(new Rect(centerX - 360f, height * 0.5f - 42f, 720f, 84f), "TELETRANSPORTANDO AL ESTADIO", countdownSubStyle);
    }

    /// <summary>
    /// centeredStyle is the only check, so all the styles are built together on the first call and
    /// never rebuilt afterwards.
    /// </summary>
    void EnsureGuiStyles()
    {
        if (centeredStyle != null)
        {
            return;
        }

        centeredStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 30,
            fontStyle = FontStyle.Bold
        };

        bigButtonStyle = new GUIStyle(GUI.skin.button)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 28,
            fontStyle = FontStyle.Bold
        };

        smallButtonStyle = new GUIStyle(GUI.skin.button)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            wordWrap = true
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

        categoryStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 18,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.92f, 0.95f, 1f) }
        };

        cardStyle = new GUIStyle(GUI.skin.button)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            wordWrap = true
        };
        // Text colour is set for the normal, hover and active states so the selected card's label
        // stays white under the cyan tint in each of them.
        cardStyle.normal.textColor = Color.white;
        cardStyle.hover.textColor = Color.white;
        cardStyle.active.textColor = Color.white;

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
    }
}
