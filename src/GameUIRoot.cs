/*
 * Builds its whole canvas in Awake, then in Start subscribes to the GameManager and
 * TrafficLightController singletons. It replays their current values at once, so the HUD is right
 * before any event arrives. Event handlers switch visibility and cache the round and champion
 * lines. Update polls the manager every frame for the round, clock, progress and status texts.
 * Awake must finish building before Start runs, because the handlers called from Start write to
 * the HUD fields.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// Production uGUI interface of the Semaforo championship: the canvas with the avatar selection
/// and login screens, and the race HUD (light, round, time, progress, the state's line and the
/// round buttons) shown outside avatar selection. GameManager creates it unless useLegacyImguiUI
/// is set.
/// </summary>
public class GameUIRoot : MonoBehaviour
{
    /// <summary>
    /// Null when no GameManager exists at Start; Update then leaves the HUD untouched and the
    /// buttons' manager?. calls do nothing.
    /// </summary>
    private GameManager manager;
    private LoginScreen loginScreen;
    /// <summary>
    /// Update checks its active flag, so no per-frame text work runs during avatar selection.
    /// </summary>
    private GameObject hudRoot;
    private Text lightText;
    private Text roundText;
    private Text timeText;
    private Text progressText;
    private Text statusText;
    private Button startButton;
    private Button nextRoundButton;
    private Button newChampionshipButton;
    /// <summary>
    /// Empty until the first RoundCompleted; the status line shows it only in RoundResult.
    /// </summary>
    private string roundLine = string.Empty;
    /// <summary>
    /// Empty until GameEnded; the status line shows it only in Finished.
    /// </summary>
    private string championLine = string.Empty;

    private void Awake()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // With a 1080x1920 reference and a match of 0.5, the scale is the geometric mean of the
        // width and height ratios: on a 1080x1080 screen, sqrt(1 × 0.5625) gives 0.75.
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080f, 1920f);
        scaler.matchWidthOrHeight = 0.5f;
        // Without the raycaster, the canvas buttons would never receive clicks.
        gameObject.AddComponent<GraphicRaycaster>();
        EnsureEventSystem();

        // Built first, so it sits under both screens in sibling order and draws beneath them.
        BuildHud();
        // The login is created last so it draws over the avatar selection it covers at start.
        UIFactory.CreateStretchedChild(transform, "Avatar Selection Screen").gameObject.AddComponent<AvatarSelectionScreen>();
        loginScreen = UIFactory.CreateStretchedChild(transform, "Login Screen").gameObject.AddComponent<LoginScreen>();
        // Subscribed in Awake, right after creation, so a login made before Start is not missed.
        loginScreen.LoggedIn += HandleLoggedIn;
    }

    private void Start()
    {
        manager = GameManager.Instance;
        if (manager != null)
        {
            manager.StateChanged += HandleStateChanged;
            manager.RoundCompleted += HandleRoundCompleted;
            manager.GameEnded += HandleGameEnded;
            // Replays the current state, so HUD and button visibility are correct even if no
            // StateChanged event ever fires.
            HandleStateChanged(manager.CurrentState);
        }

        if (TrafficLightController.Instance != null)
        {
            TrafficLightController.Instance.LightChanged += HandleLightChanged;
            // Shows the current light at once instead of the default "ROJO" text.
            HandleLightChanged(TrafficLightController.Instance.CurrentLight);
        }

        // Opened after the state replay, so the login shows at start whatever the state; a later
        // change away from AvatarSelection hides it.
        loginScreen.Open();
    }

    private void OnDestroy()
    {
        if (manager != null)
        {
            manager.StateChanged -= HandleStateChanged;
            manager.RoundCompleted -= HandleRoundCompleted;
            manager.GameEnded -= HandleGameEnded;
        }

        if (TrafficLightController.Instance != null)
        {
            // Looks up the controller again here; if it is gone by now, nothing is unsubscribed.
            TrafficLightController.Instance.LightChanged -= HandleLightChanged;
        }
    }

    private void Update()
    {
        if (manager == null || !hudRoot.activeSelf)
        {
            return;
        }

        // With CurrentRound 2 and GetMaxRounds() 3, this shows "Ronda 2/3".
        roundText.text = "Ronda " + manager.CurrentRound + "/" + manager.GetMaxRounds();
        // Outside Playing the clock shows the full round length, as in the prototype UI.
        float remaining = manager.CurrentState == GameManager.GameState.Playing ? manager.RoundTimeRemaining : manager.config.roundDuration;
        // Rounding up means 0.2 s left still shows 1 second; the clamp keeps a negative remainder
        // at 0.
        int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(remaining));
        // For 75.3 seconds, CeilToInt gives 76, shown as "01:16".
        timeText.text = "Tiempo " + (totalSeconds / 60).ToString("00") + ":" + (totalSeconds % 60).ToString("00");
        PlayerController player = manager.LocalPlayer;
        // Rounded to a whole percent; with no local player the HUD shows 0%.
        progressText.text = "Progreso " + Mathf.RoundToInt(player != null ? player.GetProgress() : 0f) + "%";
        statusText.text = GetStatusLine();
    }

    private string GetStatusLine()
    {
        switch (manager.CurrentState)
        {
            case GameManager.GameState.Waiting:
                return "Campeonato de 3 rondas - una vida por ronda";
            case GameManager.GameState.Countdown:
                // Rounds up with a floor of 1, so 2.4 s shows "3" and 0.3 s or 0 shows "1"; the
                // countdown never shows 0.
                return Mathf.Max(1, Mathf.CeilToInt(manager.CountdownRemaining)).ToString();
            case GameManager.GameState.Playing:
                return "Llega a la meta. Si fallas, pierdes la ronda.";
            case GameManager.GameState.RoundResult:
                return roundLine;
            case GameManager.GameState.Finished:
                return championLine;
            default:
                return string.Empty;
        }
    }

    private void HandleLoggedIn(string username)
    {
        // The username travels in the connection payload of the next online session.
        ServerRoomGate.LocalUsername = username;
    }

    private void HandleStateChanged(GameManager.GameState state)
    {
        // The HUD is hidden only in AvatarSelection. Each button below shows in exactly one state,
        // so at most one is visible.
        hudRoot.SetActive(state != GameManager.GameState.AvatarSelection);
        startButton.gameObject.SetActive(state == GameManager.GameState.Waiting);
        nextRoundButton.gameObject.SetActive(state == GameManager.GameState.RoundResult);
        newChampionshipButton.gameObject.SetActive(state == GameManager.GameState.Finished);
        if (state != GameManager.GameState.AvatarSelection)
        {
            // Any state past avatar selection closes the login.
            loginScreen.Hide();
        }
    }

    private void HandleRoundCompleted(int round, string winner)
    {
        // For round 2 won by P1, this gives "Ronda 2 ganada por P1".
        roundLine = "Ronda " + round + " ganada por " + winner;
    }

    private void HandleGameEnded(string champion)
    {
        championLine = "Campeon: " + champion;
    }

    private void HandleLightChanged(TrafficLightController.LightState state)
    {
        switch (state)
        {
            case TrafficLightController.LightState.Green:
                lightText.text = "VERDE";
                lightText.color = UITheme.Green;
                break;
            case TrafficLightController.LightState.Amber:
                lightText.text = "AMBAR";
                lightText.color = UITheme.Amber;
                break;
            // Red and any other light state both show as "ROJO".
            default:
                lightText.text = "ROJO";
                lightText.color = UITheme.Red;
                break;
        }
    }

    private void BuildHud()
    {
        hudRoot = UIFactory.CreateStretchedChild(transform, "Race HUD").gameObject;

        Image lightPanel = UIFactory.CreatePanel(hudRoot.transform, "Semaforo Panel", UITheme.PanelDark, false);
        // Centered at the top edge: 360x110 px, 24 px below the top of the canvas.
        UIFactory.SetAnchor(lightPanel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(360f, 110f), new Vector2(0f, -24f));
        lightText = UIFactory.CreateText(lightPanel.transform, "Semaforo", "ROJO", 64, UITheme.Red, TextAnchor.MiddleCenter, true, false);
        UIFactory.Stretch(lightText.rectTransform);

        // The offsets are distances from the top edge, and each line is 56 px tall. The gaps are
        // 54 px between the round and time lines and 76 px between the time and status lines.
        roundText = CreateHudLine("Ronda", -150f, 40);
        timeText = CreateHudLine("Tiempo", -204f, 34);
        statusText = CreateHudLine("Estado", -280f, 42);
        statusText.color = UITheme.Gold;

        progressText = UIFactory.CreateText(hudRoot.transform, "Progreso", string.Empty, 38, UITheme.TextMain, TextAnchor.MiddleCenter, true, false);
        // Spans the full width minus 64 px (32 px per side), 60 px tall, 40 px above the bottom.
        UIFactory.SetAnchor(progressText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-64f, 60f), new Vector2(0f, 40f));

        // The lambdas use manager?. because manager is only read in Start and may stay null.
        startButton = CreateHudButton("Iniciar", "INICIAR RONDA 1", () => manager?.StartCountdown());
        nextRoundButton = CreateHudButton("Siguiente", "SIGUIENTE RONDA", () => manager?.StartNextRound());
        newChampionshipButton = CreateHudButton("Nuevo", "NUEVO CAMPEONATO", () => manager?.ResetGame());
        // The HUD starts hidden until HandleStateChanged sees a state other than AvatarSelection.
        hudRoot.SetActive(false);
    }

    private Text CreateHudLine(string name, float offsetY, int fontSize)
    {
        Text text = UIFactory.CreateText(hudRoot.transform, name, string.Empty, fontSize, UITheme.TextMain, TextAnchor.MiddleCenter, true, true);
        // Stretches horizontally from the top; a width delta of -64 leaves 32 px margins on each
        // side.
        UIFactory.SetAnchor(text.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-64f, 56f), new Vector2(0f, offsetY));
        return text;
    }

    private Button CreateHudButton(string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        Button button = UIFactory.CreateButton(hudRoot.transform, name, label, UITheme.ButtonConfirm, 40, onClick);
        // All three buttons share one rect, 620x120 px and 160 px above the bottom. The state
        // switch shows only one at a time.
        UIFactory.SetAnchor(button.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(620f, 120f), new Vector2(0f, 160f));
        button.gameObject.SetActive(false);
        return button;
    }

    private static void EnsureEventSystem()
    {
        // Reuses any EventSystem already in the scene, so no second one is created.
        if (FindFirstObjectByType<EventSystem>() != null)
        {
            return;
        }

        GameObject eventSystemObject = new GameObject("EventSystem");
        eventSystemObject.AddComponent<EventSystem>();
        // Uses the Input System UI module, so clicks come through the new Input System package.
        eventSystemObject.AddComponent<InputSystemUIInputModule>();
    }
}
