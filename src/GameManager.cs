/*
 * Runs a single-player race championship in Unity. It starts with an avatar selection screen, then
 * plays rounds that go from waiting through a countdown into timed play and a result, until the
 * configured round count ends the match. Update drives the state machine from frame time and
 * keyboard input, while public methods such as EndGame and EliminateLocalPlayer let other
 * components end a round; every transition goes through SetState, which raises StateChanged. Round
 * wins are kept for the local player and in an array parallel to the rival controllers found in
 * the scene. At start it creates any missing session manager, orbit camera, environment builder,
 * rivals and UI, and builds the selection preview from primitives. While a Netcode session is
 * listening, local play is suspended and its objects are hidden, then restored and reset when the
 * session stops.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Acts as a scene singleton: Awake keeps the first instance in the static Instance property and
/// destroys the GameObject of any later one.
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// AvatarSelection is the first member, so CurrentState starts there by default without a
    /// SetState call, and no StateChanged is raised for it at startup.
    /// </summary>
    public enum GameState
    {
        AvatarSelection,
        Waiting,
        Countdown,
        Playing,
        RoundResult,
        Finished
    }

    public static GameManager Instance { get; private set; }

    /// <summary>
    /// Fires only on a real change, since SetState returns early when the new state equals the
    /// current one.
    /// </summary>
    public event Action<GameState> StateChanged;
    public event Action<string> GameEnded;
    public event Action<RunnerAvatarTheme> AvatarSelectionChanged;
    public event Action<bool> AvatarDetailToggled;
    /// <summary>
    /// Carries the round number and the winner label, and is raised before the state moves to
    /// RoundResult or Finished, so handlers still read CurrentState as Playing.
    /// </summary>
    public event Action<int, string> RoundCompleted;

    [Header("Configuracion")]
    public GameConfig config;

    [Header("UI")]
    [Tooltip("Si esta activo usa la UI IMGUI del prototipo (LegacyPrototypeUI) en lugar de la UI uGUI de produccion.")]
    public bool useLegacyImguiUI;

    public GameState CurrentState { get; private set; }
    public int PlayerRoundWins { get; private set; }
    /// <summary>
    /// Counts from 1; CompleteRound finishes the match once it reaches config.maxRounds, so with
    /// maxRounds 3 the third completed round ends the championship.
    /// </summary>
    public int CurrentRound { get; private set; } = 1;
    public string WinnerName { get; private set; } = string.Empty;
    public string LastRoundWinner { get; private set; } = string.Empty;
    public float CountdownRemaining => countdownTimer;
    public float RoundTimeRemaining => roundTimer;
    public PlayerController LocalPlayer => GetLocalPlayer();
    public AICompetitorController[] Competitors => competitors;
    public RunnerAvatarTheme SelectedAvatarTheme => selectedAvatarTheme;
    public bool IsAvatarDetailOpen => avatarDetailOpen;
    /// <summary>
    /// Set to TeleportFlashDuration on avatar confirmation; Update only subtracts while it is
    /// positive, so it can end slightly below zero rather than exactly at zero.
    /// </summary>
    public float TeleportFlashRemaining => teleportFlashTimer;
    public const float TeleportFlashDuration = 1.1f;

    /// <summary>
    /// countdownTimer and roundTimer hold seconds and are decremented by Update only in the
    /// Countdown and Playing states respectively.
    /// </summary>
    private float countdownTimer;
    private float roundTimer;
    private PlayerController localPlayer;
    private AICompetitorController[] competitors = Array.Empty<AICompetitorController>();
    /// <summary>
    /// One win count per rival, indexed like competitors; ResetMatchState rebuilds it, and
    /// EnsureCompetitors rebuilds it when the rival count changes.
    /// </summary>
    private int[] competitorRoundWins = Array.Empty<int>();
    private GameObject avatarPreview;
    private SimpleRunnerAvatar avatarPreviewRenderer;
    private GameObject avatarDetailStageRoot;
    private GameObject avatarShowcaseRoot;
    private OrbitCameraController orbitCamera;
    private RunnerAvatarTheme selectedAvatarTheme = RunnerAvatarTheme.Ninja;
    /// <summary>
    /// True while the selection camera setup is applied, so UpdateAvatarPreview restores the
    /// gameplay camera once after leaving selection instead of every frame.
    /// </summary>
    private bool selectionCameraActive;
    private bool avatarDetailOpen;
    /// <summary>
    /// Parallel to allAvatarThemes: entry i renders theme i, which RefreshShowcaseSelection and
    /// AnimateShowcase rely on to find the selected model.
    /// </summary>
    private SimpleRunnerAvatar[] avatarShowcaseRenderers = Array.Empty<SimpleRunnerAvatar>();
    private RunnerAvatarTheme[] allAvatarThemes = Array.Empty<RunnerAvatarTheme>();
    private float teleportFlashTimer;
    /// <summary>
    /// Set while a network session has hidden the local player and rivals, so Update suppresses or
    /// restores them only when the session starts or stops.
    /// </summary>
    private bool localSimSuppressed;

    /// <summary>
    /// Groups themes under a display title for the selection menu; the struct is readonly, but
    /// Themes is an array reference shared with every reader.
    /// </summary>
    public readonly struct AvatarCategory
    {
        public readonly string Title;
        public readonly RunnerAvatarTheme[] Themes;

        public AvatarCategory(string title, RunnerAvatarTheme[] themes)
        {
            Title = title;
            Themes = themes;
        }
    }

    /// <summary>
    /// Sets the order of themes in the menu and in BuildAllAvatarThemes; the seven categories hold
    /// 30 entries, all distinct.
    /// </summary>
    private readonly AvatarCategory[] avatarCategories = new[]
    {
        new AvatarCategory("TEMATICOS", new[]
        {
            RunnerAvatarTheme.Ninja,
            RunnerAvatarTheme.Knight,
            RunnerAvatarTheme.Pirate,
            RunnerAvatarTheme.Astronaut,
            RunnerAvatarTheme.Cowboy,
            RunnerAvatarTheme.Samurai,
            RunnerAvatarTheme.Mummy,
            RunnerAvatarTheme.Skeleton
        }),
        new AvatarCategory("ANIMALES", new[]
        {
            RunnerAvatarTheme.Panda,
            RunnerAvatarTheme.Bear,
            RunnerAvatarTheme.Fox,
            RunnerAvatarTheme.Penguin,
            RunnerAvatarTheme.Dino,
            RunnerAvatarTheme.Chicken,
            RunnerAvatarTheme.Cat,
            RunnerAvatarTheme.Bunny
        }),
        new AvatarCategory("ROBOTS", new[]
        {
            RunnerAvatarTheme.Robot
        }),
        new AvatarCategory("DEPORTES", new[]
        {
            RunnerAvatarTheme.Football,
            RunnerAvatarTheme.Soccer,
            RunnerAvatarTheme.Basketball
        }),
        new AvatarCategory("DIVERTIDOS / FANTASIA", new[]
        {
            RunnerAvatarTheme.Banana,
            RunnerAvatarTheme.Fries,
            RunnerAvatarTheme.Burger,
            RunnerAvatarTheme.Cactus,
            RunnerAvatarTheme.Wizard,
            RunnerAvatarTheme.Alien
        }),
        new AvatarCategory("ESPECIALES", new[]
        {
            RunnerAvatarTheme.Gold,
            RunnerAvatarTheme.Ice,
            RunnerAvatarTheme.Neon
        }),
        new AvatarCategory("MONSTRUOS", new[]
        {
            RunnerAvatarTheme.PotMonster
        })
    };

    /// <summary>
    /// Returns the field itself rather than a copy, so a change a caller makes to a category's
    /// Themes array also changes what BuildAllAvatarThemes collects.
    /// </summary>
    public AvatarCategory[] GetAvatarCategories()
    {
        return avatarCategories;
    }

    /// <summary>
    /// Runs before Start, so Instance and a non-null config are in place when components start; a
    /// missing config is replaced by a runtime GameConfig with its default values, plus a warning.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (config == null)
        {
            config = ScriptableObject.CreateInstance<GameConfig>();
            Debug.LogWarning("GameManager no tiene GameConfig asignado. Se usara configuracion por defecto en runtime.");
        }
    }

    /// <summary>
    /// Order matters: localPlayer is found first so EnsureOrbitCamera can target it, the preview
    /// renderer exists before ApplySelectedAvatarTheme themes it, and ResetMatchState runs last so
    /// the win array matches the rivals EnsureCompetitors found or spawned.
    /// </summary>
    private void Start()
    {
        localPlayer = FindFirstObjectByType<PlayerController>();
        EnsureMultiplayerSessionManager();
        EnsureOrbitCamera();
        EnsureEnvironment();
        EnsureCompetitors();
        EnsureAvatarPreview();
        EnsureUserInterface();
        ApplySelectedAvatarTheme();
        ResetMatchState();
    }

    private void Update()
    {
        // While a Netcode session is listening, the local state machine and keyboard handling are
        // skipped for the frame; only the preview update runs.
        if (NetworkSessionActive)
        {
            if (!localSimSuppressed) SuppressLocalSimulation();
            UpdateAvatarPreview();
            return;
        }
        else if (localSimSuppressed)
        {
            RestoreLocalSimulation();
        }

        // Because the Playing check follows, the frame whose countdown reaches zero also takes one
        // deltaTime off the freshly set round timer.
        if (CurrentState == GameState.Countdown)
        {
            countdownTimer -= Time.deltaTime;

            if (countdownTimer <= 0f)
            {
                StartPlaying();
            }
        }

        if (CurrentState == GameState.Playing)
        {
            roundTimer -= Time.deltaTime;

            // When the round clock runs out, the round goes to the contestant with the most
            // progress, as picked by GetLeaderName.
            if (roundTimer <= 0f)
            {
                roundTimer = 0f;
                CompleteRound(GetLeaderName());
            }
        }

        if (teleportFlashTimer > 0f)
        {
            teleportFlashTimer -= Time.deltaTime;
        }

        // Enter advances the flow. In selection, the first press opens the detail view of the
        // highlighted theme and the second confirms it. In RoundResult it starts the next round,
        // and in Waiting it starts the countdown. In Countdown, Playing and Finished it does
        // nothing.
        if (Keyboard.current != null && Keyboard.current.enterKey.wasPressedThisFrame)
        {
            if (CurrentState == GameState.AvatarSelection)
            {
                if (avatarDetailOpen)
                    ConfirmAvatarSelection();
                else
                    OpenAvatarDetail(selectedAvatarTheme);
            }
            else if (CurrentState == GameState.RoundResult)
            {
                StartNextRound();
            }
            else if (CurrentState == GameState.Waiting)
            {
                StartCountdown();
            }
        }

        // R restarts the championship from any state, back to avatar selection with all wins
        // cleared.
        if (Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame)
        {
            ResetGame();
        }

        // X or Escape only closes the detail view; the selection screen itself stays.
        if (CurrentState == GameState.AvatarSelection && avatarDetailOpen && Keyboard.current != null)
        {
            if (Keyboard.current.xKey.wasPressedThisFrame || Keyboard.current.escapeKey.wasPressedThisFrame)
                CloseAvatarDetail();
        }

        // Runs every frame so the preview sway and camera follow the state; outside selection it
        // restores the camera only once.
        UpdateAvatarPreview();
    }

    /// <summary>
    /// Acts only from Waiting, which ConfirmAvatarSelection enters; play begins after
    /// config.countdownDuration seconds through Update and StartPlaying.
    /// </summary>
    public void StartCountdown()
    {
        if (CurrentState != GameState.Waiting)
        {
            return;
        }

        ResetRoundContestants();
        countdownTimer = config.countdownDuration;
        SetState(GameState.Countdown);
        Debug.Log($"Ronda {CurrentRound} preparando.");
    }

    /// <summary>
    /// Commits the chosen theme and starts a fresh match: wins and round number are cleared,
    /// contestants reset, the preview hidden with the gameplay camera restored, and the teleport
    /// flash timer started before entering Waiting.
    /// </summary>
    public void ConfirmAvatarSelection()
    {
        if (CurrentState != GameState.AvatarSelection)
        {
            return;
        }

        ApplySelectedAvatarTheme();
        ResetMatchState();
        ResetRoundContestants();
        avatarDetailOpen = false;
        AvatarDetailToggled?.Invoke(false);
        HideAvatarPreview();
        teleportFlashTimer = TeleportFlashDuration;
        SetState(GameState.Waiting);
        Debug.Log($"Avatar seleccionado: {GetAvatarThemeLabel(selectedAvatarTheme)}");
    }

    /// <summary>
    /// Entered only from Update when the countdown expires; sets the round clock and starts the
    /// traffic light when one exists.
    /// </summary>
    private void StartPlaying()
    {
        roundTimer = config.roundDuration;
        SetState(GameState.Playing);
        TrafficLightController.Instance?.StartLight();
        Debug.Log($"Ronda {CurrentRound} iniciada.");
    }

    /// <summary>
    /// Lets another component declare a round winner by name, ignored outside Playing; AwardRound
    /// matches the name against "Jugador Local", "Tu" or a rival display name.
    /// </summary>
    public void EndGame(string winnerName)
    {
        if (CurrentState != GameState.Playing)
        {
            return;
        }

        CompleteRound(winnerName);
    }

    /// <summary>
    /// Hands the round to the leading active rival, with the player excluded even if its own
    /// elimination flag is not yet set.
    /// </summary>
    public void EliminateLocalPlayer()
    {
        if (CurrentState != GameState.Playing)
        {
            return;
        }

        CompleteRound(GetLeaderName(excludePlayer: true));
    }

    /// <summary>
    /// Advances only from RoundResult, so a Finished match needs ResetGame; the countdown reuses
    /// the first round's duration.
    /// </summary>
    public void StartNextRound()
    {
        if (CurrentState != GameState.RoundResult)
        {
            return;
        }

        CurrentRound++;
        ResetRoundContestants();
        countdownTimer = config.countdownDuration;
        SetState(GameState.Countdown);
    }

    /// <summary>
    /// Stops the light, clears the match and returns to selection with the detail view closed;
    /// unlike ConfirmAvatarSelection it keeps the previously selected theme.
    /// </summary>
    public void ResetGame()
    {
        WinnerName = string.Empty;
        LastRoundWinner = string.Empty;
        TrafficLightController.Instance?.StopLight();
        ResetMatchState();
        ResetRoundContestants();
        SetState(GameState.AvatarSelection);
        avatarDetailOpen = false;
        AvatarDetailToggled?.Invoke(false);
        ShowAvatarPreview();
        Debug.Log("Campeonato reiniciado.");
    }

    /// <summary>
    /// changed is computed before the assignment, so AvatarSelectionChanged fires only for a
    /// different theme, while AvatarDetailToggled(true) fires on every open, including a reopen of
    /// the same theme.
    /// </summary>
    public void OpenAvatarDetail(RunnerAvatarTheme avatarTheme)
    {
        if (CurrentState != GameState.AvatarSelection)
        {
            return;
        }

        bool changed = selectedAvatarTheme != avatarTheme;
        selectedAvatarTheme = avatarTheme;
        avatarDetailOpen = true;
        ApplySelectedAvatarTheme();
        ShowAvatarPreview();

        if (changed)
        {
            AvatarSelectionChanged?.Invoke(selectedAvatarTheme);
        }

        AvatarDetailToggled?.Invoke(true);
    }

    /// <summary>
    /// Works in any state, though Update calls it only during selection; with the flag cleared,
    /// ShowAvatarPreview hides the large model and stage and switches to the wider selection
    /// camera.
    /// </summary>
    public void CloseAvatarDetail()
    {
        if (!avatarDetailOpen)
        {
            return;
        }

        avatarDetailOpen = false;
        ShowAvatarPreview();
        AvatarDetailToggled?.Invoke(false);
    }

    /// <summary>
    /// The Playing guard makes a second completion a no-op: once the state moves on, later calls
    /// from the timer, EndGame or EliminateLocalPlayer are ignored. With maxRounds 3, completing
    /// round 2 goes to RoundResult, and completing round 3 goes to Finished and raises GameEnded
    /// with the champion.
    /// </summary>
    private void CompleteRound(string winnerName)
    {
        if (CurrentState != GameState.Playing)
        {
            return;
        }

        // A blank name is recorded as "Sin ganador", which matches neither player label in
        // AwardRound and, unless a rival has that display name, no rival either, so no one gets a
        // win; the same holds for "Semaforo".
        LastRoundWinner = string.IsNullOrWhiteSpace(winnerName) ? "Sin ganador" : winnerName;
        AwardRound(LastRoundWinner);
        TrafficLightController.Instance?.StopLight();
        RoundCompleted?.Invoke(CurrentRound, LastRoundWinner);

        if (CurrentRound >= config.maxRounds)
        {
            WinnerName = GetChampionName();
            SetState(GameState.Finished);
            GameEnded?.Invoke(WinnerName);
            Debug.Log($"Campeonato terminado. Campeon: {WinnerName}");
            return;
        }

        SetState(GameState.RoundResult);
        Debug.Log($"Ronda {CurrentRound} terminada. Ganador: {LastRoundWinner}");
    }

    /// <summary>
    /// Player wins are recognised by the two fixed labels; any other name is looked up among rivals
    /// and counted only if its index fits the win array.
    /// </summary>
    private void AwardRound(string winnerName)
    {
        if (winnerName == "Jugador Local" || winnerName == "Tu")
        {
            PlayerRoundWins++;
            return;
        }

        int competitorIndex = GetCompetitorIndex(winnerName);
        if (competitorIndex >= 0 && competitorIndex < competitorRoundWins.Length)
        {
            competitorRoundWins[competitorIndex]++;
        }
    }

    /// <summary>
    /// Starts with the local player and replaces it only on a strictly higher count, so ties go to
    /// the player, then to the earlier rival. With player 1 and rivals 1, 2 and 0, the second rival
    /// wins with 2.
    /// </summary>
    private string GetChampionName()
    {
        string champion = "Jugador Local";
        int best = PlayerRoundWins;

        for (int i = 0; i < competitors.Length && i < competitorRoundWins.Length; i++)
        {
            if (competitorRoundWins[i] > best)
            {
                best = competitorRoundWins[i];
                champion = competitors[i].GetDisplayName();
            }
        }

        return champion;
    }

    /// <summary>
    /// Picks the non-eliminated contestant with the highest progress. An eliminated or missing
    /// local player starts unnamed at -1 so any active rival beats it; with no active rival the
    /// leader stays empty and "Semaforo" is returned.
    /// </summary>
    private string GetLeaderName(bool excludePlayer = false)
    {
        // A rival must strictly exceed the best progress, so the active local player keeps a tie
        // and earlier rivals beat later equal ones. With the player out at -1 and rivals at 0.4
        // and 0.7, the 0.7 rival leads.
        bool playerOut = excludePlayer || localPlayer == null || localPlayer.IsEliminated();
        string leader = playerOut ? string.Empty : "Jugador Local";
        float bestProgress = playerOut ? -1f : localPlayer.GetProgress();

        foreach (AICompetitorController competitor in competitors)
        {
            if (competitor != null && !competitor.IsEliminated() && competitor.GetProgress() > bestProgress)
            {
                bestProgress = competitor.GetProgress();
                leader = competitor.GetDisplayName();
            }
        }

        return string.IsNullOrWhiteSpace(leader) ? "Semaforo" : leader;
    }

    /// <summary>
    /// Returns the first rival whose display name equals the given name, or -1; two rivals sharing
    /// a name both map to the first index.
    /// </summary>
    private int GetCompetitorIndex(string competitorName)
    {
        for (int i = 0; i < competitors.Length; i++)
        {
            if (competitors[i] != null && competitors[i].GetDisplayName() == competitorName)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Rebuilding competitorRoundWins from the current rival count zeroes every rival's wins; the
    /// round timer falls back to 0 when config is missing.
    /// </summary>
    private void ResetMatchState()
    {
        CurrentRound = 1;
        PlayerRoundWins = 0;
        WinnerName = string.Empty;
        LastRoundWinner = string.Empty;
        roundTimer = config != null ? config.roundDuration : 0f;
        EnsureCompetitors();
        competitorRoundWins = new int[competitors.Length];
    }

    private void ResetRoundContestants()
    {
        // FindFirstObjectByType skips inactive objects by default, so a deactivated player yields
        // null and the null-conditional call skips the reset.
        localPlayer = FindFirstObjectByType<PlayerController>();
        localPlayer?.ResetPlayer();

        // The rival array is replaced on every round reset, while competitorRoundWins keeps its
        // old length; AwardRound and GetChampionName bound both lengths for that reason. Sorted by
        // instance id, so an index maps to the same rival across queries.
        competitors = FindObjectsByType<AICompetitorController>(FindObjectsSortMode.InstanceID);
        foreach (AICompetitorController competitor in competitors)
        {
            competitor.ResetCompetitor();
        }
    }

    /// <summary>
    /// The one place CurrentState changes; setting the current state again raises nothing.
    /// </summary>
    private void SetState(GameState state)
    {
        if (CurrentState == state)
        {
            return;
        }

        CurrentState = state;
        StateChanged?.Invoke(CurrentState);
    }

    /// <summary>
    /// Maps each theme to its Spanish display label; a theme with no case shows as "Runner".
    /// </summary>
    public string GetAvatarThemeLabel(RunnerAvatarTheme avatarTheme)
    {
        switch (avatarTheme)
        {
            case RunnerAvatarTheme.Ninja:
                return "Ninja";
            case RunnerAvatarTheme.Knight:
                return "Caballero";
            case RunnerAvatarTheme.Pirate:
                return "Pirata";
            case RunnerAvatarTheme.Astronaut:
                return "Astronauta";
            case RunnerAvatarTheme.Cowboy:
                return "Vaquero";
            case RunnerAvatarTheme.Samurai:
                return "Samurai";
            case RunnerAvatarTheme.Mummy:
                return "Momia";
            case RunnerAvatarTheme.Skeleton:
                return "Esqueleto";
            case RunnerAvatarTheme.Panda:
                return "Panda";
            case RunnerAvatarTheme.Bear:
                return "Oso";
            case RunnerAvatarTheme.Fox:
                return "Zorro";
            case RunnerAvatarTheme.Penguin:
                return "Pinguino";
            case RunnerAvatarTheme.Dino:
                return "Dino";
            case RunnerAvatarTheme.Chicken:
                return "Gallina";
            case RunnerAvatarTheme.Cat:
                return "Gato";
            case RunnerAvatarTheme.Bunny:
                return "Conejo";
            case RunnerAvatarTheme.Football:
                return "Football";
            case RunnerAvatarTheme.Soccer:
                return "Futbol";
            case RunnerAvatarTheme.Basketball:
                return "Basket";
            case RunnerAvatarTheme.Banana:
                return "Banana";
            case RunnerAvatarTheme.Fries:
                return "Papas";
            case RunnerAvatarTheme.Burger:
                return "Burger";
            case RunnerAvatarTheme.Cactus:
                return "Cactus";
            case RunnerAvatarTheme.Wizard:
                return "Mago";
            case RunnerAvatarTheme.Alien:
                return "Alien";
            case RunnerAvatarTheme.Robot:
                return "Robot";
            case RunnerAvatarTheme.Gold:
                return "Oro";
            case RunnerAvatarTheme.Ice:
                return "Hielo";
            case RunnerAvatarTheme.Neon:
                return "Neon";
            case RunnerAvatarTheme.PotMonster:
                return "Monstruo";
            default:
                return "Runner";
        }
    }

    /// <summary>
    /// Pushes the selected theme to the player, the preview model and the showcase sizes; a missing
    /// player or preview is skipped, so it can run before either exists.
    /// </summary>
    private void ApplySelectedAvatarTheme()
    {
        localPlayer = FindFirstObjectByType<PlayerController>();
        if (localPlayer != null)
        {
            localPlayer.SetAvatarTheme(selectedAvatarTheme);
        }

        if (avatarPreviewRenderer != null)
        {
            avatarPreviewRenderer.SetTheme(selectedAvatarTheme);
            avatarPreviewRenderer.SetRunning(true);
        }

        RefreshShowcaseSelection();
    }

    /// <summary>
    /// Built once and left inactive; the capsule collider is removed so the preview has no physics
    /// contact, and ShowAvatarPreview later rescales it from 0.92 to 1.65.
    /// </summary>
    private void EnsureAvatarPreview()
    {
        if (avatarPreview != null)
        {
            return;
        }

        avatarPreview = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        avatarPreview.name = "Avatar Selection Preview";
        avatarPreview.transform.position = new Vector3(0f, 0f, -128f);
        avatarPreview.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        avatarPreview.transform.localScale = Vector3.one * 0.92f;

        Collider previewCollider = avatarPreview.GetComponent<Collider>();
        if (previewCollider != null)
        {
            Destroy(previewCollider);
        }

        avatarPreviewRenderer = avatarPreview.AddComponent<SimpleRunnerAvatar>();
        avatarPreviewRenderer.useRealModelIfAvailable = true;
        avatarPreviewRenderer.SetTheme(selectedAvatarTheme);
        avatarPreviewRenderer.SetRunning(true);
        CreatePreviewPedestal();
        EnsureAvatarDetailStage();
        avatarPreview.SetActive(false);
    }

    /// <summary>
    /// Parented to the preview, so the thin cylinder under its feet moves, scales and hides with
    /// it.
    /// </summary>
    private void CreatePreviewPedestal()
    {
        GameObject pedestal = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pedestal.name = "Avatar Preview Pedestal";
        pedestal.transform.SetParent(avatarPreview.transform, false);
        pedestal.transform.localPosition = new Vector3(0f, -0.08f, 0f);
        pedestal.transform.localScale = new Vector3(0.95f, 0.08f, 0.95f);

        Renderer renderer = pedestal.GetComponent<Renderer>();
        if (renderer != null)
        {
            // Uses the URP Lit shader when found, otherwise Standard.
            renderer.material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            renderer.material.color = new Color(0.06f, 0.08f, 0.1f);
        }

        Collider collider = pedestal.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }
    }

    /// <summary>
    /// Lays out every theme in a grid of 10 columns with startX = -(10 - 1) * 1.85 * 0.5 = -8.325.
    /// Index 12 lands at row 1, column 2, so x = -4.625 and z = -125.2 + 2.1 = -123.1; 30 themes
    /// fill three rows.
    /// </summary>
    private void EnsureAvatarShowcase()
    {
        if (avatarShowcaseRoot != null)
        {
            return;
        }

        // allAvatarThemes must exist before the renderer array, whose length and order follow it.
        allAvatarThemes = BuildAllAvatarThemes();
        avatarShowcaseRoot = new GameObject("Avatar Selection Showcase");
        avatarShowcaseRoot.transform.position = Vector3.zero;

        Material floorMat = CreateRuntimeMaterial(new Color(0.005f, 0.006f, 0.008f));
        Material lineMat = CreateRuntimeMaterial(new Color(0.05f, 0.62f, 1f));

        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Showcase Black Floor";
        floor.transform.SetParent(avatarShowcaseRoot.transform, false);
        floor.transform.position = new Vector3(0f, -0.08f, -120.5f);
        floor.transform.localScale = new Vector3(32f, 0.08f, 24f);
        floor.GetComponent<Renderer>().material = floorMat;
        Destroy(floor.GetComponent<Collider>());

        GameObject backdrop = GameObject.CreatePrimitive(PrimitiveType.Cube);
        backdrop.name = "Showcase Backdrop";
        backdrop.transform.SetParent(avatarShowcaseRoot.transform, false);
        backdrop.transform.position = new Vector3(0f, 4.4f, -111.5f);
        backdrop.transform.localScale = new Vector3(42f, 12f, 0.5f);
        backdrop.GetComponent<Renderer>().material = floorMat;
        Destroy(backdrop.GetComponent<Collider>());

        GameObject line = GameObject.CreatePrimitive(PrimitiveType.Cube);
        line.name = "Showcase Light Line";
        line.transform.SetParent(avatarShowcaseRoot.transform, false);
        line.transform.position = new Vector3(0f, 0.02f, -128.2f);
        line.transform.localScale = new Vector3(24f, 0.04f, 0.08f);
        line.GetComponent<Renderer>().material = lineMat;
        Destroy(line.GetComponent<Collider>());

        CreateShowcaseLight("Showcase Key", new Vector3(-7f, 7f, -130f), new Color(0.7f, 0.9f, 1f), 1.8f);
        CreateShowcaseLight("Showcase Rim", new Vector3(7f, 6f, -118f), new Color(1f, 0.35f, 0.2f), 1f);

        avatarShowcaseRenderers = new SimpleRunnerAvatar[allAvatarThemes.Length];
        const int columns = 10;
        const float spacingX = 1.85f;
        const float spacingZ = 2.1f;
        float startX = -(columns - 1) * spacingX * 0.5f;

        for (int i = 0; i < allAvatarThemes.Length; i++)
        {
            int row = i / columns;
            int col = i % columns;
            Vector3 position = new Vector3(
                startX + col * spacingX,
                0f,
                -125.2f + row * spacingZ);

            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            model.name = $"Showcase {allAvatarThemes[i]}";
            model.transform.SetParent(avatarShowcaseRoot.transform, false);
            model.transform.position = position;
            model.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            model.transform.localScale = Vector3.one * 0.62f;
            Destroy(model.GetComponent<Collider>());

            SimpleRunnerAvatar renderer = model.AddComponent<SimpleRunnerAvatar>();
            renderer.useRealModelIfAvailable = true;
            renderer.SetTheme(allAvatarThemes[i]);
            renderer.SetRunning(true);
            avatarShowcaseRenderers[i] = renderer;
        }

        RefreshShowcaseSelection();
    }

    /// <summary>
    /// Builds a backdrop, floor, accent line and two point lights around the preview spot at z
    /// -128, all under one root that ShowAvatarPreview toggles with the detail view.
    /// </summary>
    private void EnsureAvatarDetailStage()
    {
        if (avatarDetailStageRoot != null)
        {
            return;
        }

        avatarDetailStageRoot = new GameObject("Avatar Detail Stage");
        Material blackMaterial = CreateRuntimeMaterial(new Color(0.003f, 0.004f, 0.006f));
        Material floorMaterial = CreateRuntimeMaterial(new Color(0.035f, 0.045f, 0.055f));
        Material accentMaterial = CreateRuntimeMaterial(new Color(0.05f, 0.62f, 1f));

        GameObject backdrop = GameObject.CreatePrimitive(PrimitiveType.Cube);
        backdrop.name = "Avatar Detail Backdrop";
        backdrop.transform.SetParent(avatarDetailStageRoot.transform, false);
        backdrop.transform.position = new Vector3(0f, 3.1f, -123.8f);
        backdrop.transform.localScale = new Vector3(28f, 10f, 0.6f);
        backdrop.GetComponent<Renderer>().material = blackMaterial;
        Destroy(backdrop.GetComponent<Collider>());

        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Avatar Detail Floor";
        floor.transform.SetParent(avatarDetailStageRoot.transform, false);
        floor.transform.position = new Vector3(0f, -0.12f, -128f);
        floor.transform.localScale = new Vector3(18f, 0.08f, 10f);
        floor.GetComponent<Renderer>().material = floorMaterial;
        Destroy(floor.GetComponent<Collider>());

        GameObject line = GameObject.CreatePrimitive(PrimitiveType.Cube);
        line.name = "Avatar Detail Light Line";
        line.transform.SetParent(avatarDetailStageRoot.transform, false);
        line.transform.position = new Vector3(0f, 0.02f, -132.2f);
        line.transform.localScale = new Vector3(8f, 0.05f, 0.08f);
        line.GetComponent<Renderer>().material = accentMaterial;
        Destroy(line.GetComponent<Collider>());

        CreateDetailStageLight("Avatar Detail Key", new Vector3(-3.6f, 5.2f, -133.2f), new Color(0.85f, 0.94f, 1f), 2.2f);
        CreateDetailStageLight("Avatar Detail Rim", new Vector3(3.8f, 4.2f, -125.6f), new Color(1f, 0.42f, 0.18f), 1.1f);
        avatarDetailStageRoot.SetActive(false);
    }

    /// <summary>
    /// The point light, with range 18, sits under the stage root, so it turns off with the stage.
    /// </summary>
    private void CreateDetailStageLight(string name, Vector3 position, Color color, float intensity)
    {
        GameObject lightObject = new GameObject(name);
        lightObject.transform.SetParent(avatarDetailStageRoot.transform, false);
        lightObject.transform.position = position;
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 18f;
        light.intensity = intensity;
        light.color = color;
    }

    /// <summary>
    /// Flattens the categories in order and skips repeats with List.Contains, so a theme listed
    /// twice keeps only its first position.
    /// </summary>
    private RunnerAvatarTheme[] BuildAllAvatarThemes()
    {
        System.Collections.Generic.List<RunnerAvatarTheme> themes = new System.Collections.Generic.List<RunnerAvatarTheme>();
        AvatarCategory[] categories = avatarCategories;

        for (int categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
        {
            RunnerAvatarTheme[] themesInCategory = categories[categoryIndex].Themes;
            for (int themeIndex = 0; themeIndex < themesInCategory.Length; themeIndex++)
            {
                RunnerAvatarTheme avatarTheme = themesInCategory[themeIndex];
                if (!themes.Contains(avatarTheme))
                {
                    themes.Add(avatarTheme);
                }
            }
        }

        return themes.ToArray();
    }

    /// <summary>
    /// Enlarges the selected showcase model from 0.62 to 0.86 and lifts it 0.18 units while
    /// resetting the others; the height is assigned, not added, so repeated calls don't accumulate.
    /// </summary>
    private void RefreshShowcaseSelection()
    {
        if (avatarShowcaseRenderers == null || avatarShowcaseRenderers.Length == 0)
        {
            return;
        }

        for (int i = 0; i < avatarShowcaseRenderers.Length; i++)
        {
            SimpleRunnerAvatar renderer = avatarShowcaseRenderers[i];
            if (renderer == null)
            {
                continue;
            }

            bool isSelected = i < allAvatarThemes.Length && allAvatarThemes[i] == selectedAvatarTheme;
            renderer.transform.localScale = Vector3.one * (isSelected ? 0.86f : 0.62f);
            renderer.transform.localPosition = new Vector3(renderer.transform.localPosition.x, isSelected ? 0.18f : 0f, renderer.transform.localPosition.z);
        }
    }

    /// <summary>
    /// Spins each model about world up at 42 degrees per second for the selected theme and 12 for
    /// the rest, scaled by frame time.
    /// </summary>
    private void AnimateShowcase()
    {
        if (avatarShowcaseRenderers == null)
        {
            return;
        }

        for (int i = 0; i < avatarShowcaseRenderers.Length; i++)
        {
            SimpleRunnerAvatar renderer = avatarShowcaseRenderers[i];
            if (renderer == null)
            {
                continue;
            }

            bool isSelected = i < allAvatarThemes.Length && allAvatarThemes[i] == selectedAvatarTheme;
            float rotateSpeed = isSelected ? 42f : 12f;
            renderer.transform.Rotate(Vector3.up, rotateSpeed * Time.deltaTime, Space.World);
        }
    }

    /// <summary>
    /// Same light setup as the detail stage, parented to the showcase root so it hides with it.
    /// </summary>
    private void CreateShowcaseLight(string name, Vector3 position, Color color, float intensity)
    {
        GameObject lightObject = new GameObject(name);
        lightObject.transform.SetParent(avatarShowcaseRoot.transform, false);
        lightObject.transform.position = position;
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 18f;
        light.intensity = intensity;
        light.color = color;
    }

    /// <summary>
    /// Uses the same shader fallback as the pedestal and sets the material's main color.
    /// </summary>
    private Material CreateRuntimeMaterial(Color color)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        return new Material(shader) { color = color };
    }

    /// <summary>
    /// Called every frame during selection, so it re-applies layout, camera pose and field of view
    /// each frame and disables the orbit camera so it cannot move the view. The yaw sways 10
    /// degrees either side of 180 using Time.time, but only while the detail view is open.
    /// </summary>
    private void ShowAvatarPreview()
    {
        EnsureAvatarPreview();
        EnsureAvatarDetailStage();
        // The large preview and its stage appear only in the detail view; the grid showcase is
        // always hidden here.
        avatarPreview.SetActive(avatarDetailOpen);
        avatarPreview.transform.position = new Vector3(0f, 0f, -128f);
        float yaw = avatarDetailOpen ? 180f + Mathf.Sin(Time.time * 0.9f) * 10f : 180f;
        avatarPreview.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        avatarPreview.transform.localScale = Vector3.one * 1.65f;
        avatarDetailStageRoot.SetActive(avatarDetailOpen);

        if (avatarShowcaseRoot != null)
        {
            avatarShowcaseRoot.SetActive(false);
        }

        Camera mainCamera = Camera.main;
        if (mainCamera == null)
        {
            return;
        }

        if (orbitCamera == null)
        {
            orbitCamera = mainCamera.GetComponent<OrbitCameraController>();
        }

        if (orbitCamera != null)
        {
            orbitCamera.enabled = false;
        }

        mainCamera.clearFlags = CameraClearFlags.SolidColor;
        mainCamera.backgroundColor = Color.black;

        // Both camera poses look at (0, 1.05, -128), above the preview spot; the detail pose sits
        // slightly closer and narrows the field of view to 32 degrees, against 40.
        if (avatarDetailOpen)
        {
            mainCamera.transform.position = new Vector3(0f, 2.05f, -135.5f);
            Vector3 detailLookTarget = new Vector3(0f, 1.05f, -128f);
            mainCamera.transform.rotation = Quaternion.LookRotation(detailLookTarget - mainCamera.transform.position, Vector3.up);
            mainCamera.fieldOfView = 32f;
            selectionCameraActive = true;
        }
        else
        {
            mainCamera.transform.position = new Vector3(0f, 2.0f, -135f);
            Vector3 lookTarget = new Vector3(0f, 1.05f, -128f);
            mainCamera.transform.rotation = Quaternion.LookRotation(lookTarget - mainCamera.transform.position, Vector3.up);
            mainCamera.fieldOfView = 40f;
            selectionCameraActive = true;
        }
    }

    /// <summary>
    /// Reverses ShowAvatarPreview: hides all selection scenery, sets a 66-degree field of view with
    /// the skybox, and re-enables the orbit camera, caching it if it was not yet found.
    /// </summary>
    private void HideAvatarPreview()
    {
        if (avatarPreview != null)
        {
            avatarPreview.SetActive(false);
        }

        if (avatarDetailStageRoot != null)
        {
            avatarDetailStageRoot.SetActive(false);
        }

        if (avatarShowcaseRoot != null)
        {
            avatarShowcaseRoot.SetActive(false);
        }

        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            mainCamera.fieldOfView = 66f;
            mainCamera.clearFlags = CameraClearFlags.Skybox;
        }

        if (orbitCamera == null && mainCamera != null)
        {
            orbitCamera = mainCamera.GetComponent<OrbitCameraController>();
        }

        if (orbitCamera != null)
        {
            orbitCamera.enabled = true;
        }

        selectionCameraActive = false;
    }

    /// <summary>
    /// Outside selection, HideAvatarPreview runs only while selectionCameraActive is set, so
    /// gameplay camera settings are not overwritten each frame.
    /// </summary>
    private void UpdateAvatarPreview()
    {
        if (CurrentState != GameState.AvatarSelection)
        {
            if (selectionCameraActive)
                HideAvatarPreview();
            return;
        }

        ShowAvatarPreview();
    }

    /// <summary>
    /// Adds a MultiplayerSessionManager only when the scene has none.
    /// </summary>
    private void EnsureMultiplayerSessionManager()
    {
        if (FindFirstObjectByType<MultiplayerSessionManager>() != null)
        {
            return;
        }

        GameObject sessionObject = new GameObject("Multiplayer Session Manager");
        sessionObject.AddComponent<MultiplayerSessionManager>();
    }

    /// <summary>
    /// True once NetworkManager.Singleton exists and is listening, which Netcode reports while a
    /// server, host or client is running.
    /// </summary>
    public bool NetworkSessionActive =>
        Unity.Netcode.NetworkManager.Singleton != null &&
        Unity.Netcode.NetworkManager.Singleton.IsListening;

    /// <summary>
    /// Adds an OrbitCameraController to the main camera if missing, targeting the local player when
    /// one was found; an existing controller keeps its own target.
    /// </summary>
    private void EnsureOrbitCamera()
    {
        Camera mainCamera = Camera.main;
        if (mainCamera == null)
        {
            return;
        }

        if (mainCamera.GetComponent<OrbitCameraController>() != null)
        {
            return;
        }

        OrbitCameraController orbit = mainCamera.gameObject.AddComponent<OrbitCameraController>();
        if (localPlayer != null)
        {
            orbit.target = localPlayer.transform;
        }
    }

    /// <summary>
    /// Spawns a GameEnvironmentBuilder sharing this config only if the scene has none.
    /// </summary>
    private void EnsureEnvironment()
    {
        if (FindFirstObjectByType<GameEnvironmentBuilder>() != null)
        {
            return;
        }

        GameObject builderObject = new GameObject("Game Environment Builder");
        GameEnvironmentBuilder builder = builderObject.AddComponent<GameEnvironmentBuilder>();
        builder.config = config;
    }

    /// <summary>
    /// Stops the light and deactivates the rivals and player currently held in the fields.
    /// </summary>
    private void SuppressLocalSimulation()
    {
        localSimSuppressed = true;
        TrafficLightController.Instance?.StopLight();

        foreach (AICompetitorController c in competitors)
            if (c != null) c.gameObject.SetActive(false);

        if (localPlayer != null) localPlayer.gameObject.SetActive(false);

        Debug.Log("Sesion de red activa: simulacion local suprimida.");
    }

    /// <summary>
    /// Objects are reactivated before ResetGame because its rival and player searches skip inactive
    /// objects; the reset returns the match to avatar selection.
    /// </summary>
    private void RestoreLocalSimulation()
    {
        localSimSuppressed = false;

        foreach (AICompetitorController c in competitors)
            if (c != null) c.gameObject.SetActive(true);

        if (localPlayer != null) localPlayer.gameObject.SetActive(true);

        ResetGame();
        Debug.Log("Sesion de red terminada: simulacion local restaurada.");
    }

    /// <summary>
    /// Adopts scene rivals when any exist, resizing the wins array only when the count changed so
    /// existing counts survive; otherwise it spawns new rivals.
    /// </summary>
    private void EnsureCompetitors()
    {
        if (FindFirstObjectByType<AICompetitorController>() != null)
        {
            competitors = FindObjectsByType<AICompetitorController>(FindObjectsSortMode.InstanceID);
            if (competitorRoundWins.Length != competitors.Length)
            {
                competitorRoundWins = new int[competitors.Length];
            }
            return;
        }

        // lanes, colors and themes are parallel arrays of equal length; the lane count sets how
        // many rivals are created.
        float[] lanes = { -5.4f, -2.7f, 2.7f, 5.4f };
        Color[] colors =
        {
            new Color(0.1f, 0.55f, 1f),
            new Color(1f, 0.72f, 0.08f),
            new Color(0.8f, 0.24f, 1f),
            new Color(0.1f, 0.9f, 0.48f)
        };
        RunnerAvatarTheme[] themes =
        {
            RunnerAvatarTheme.Football,
            RunnerAvatarTheme.Pirate,
            RunnerAvatarTheme.Alien,
            RunnerAvatarTheme.Cactus
        };
        competitors = new AICompetitorController[lanes.Length];
        competitorRoundWins = new int[lanes.Length];

        for (int i = 0; i < lanes.Length; i++)
        {
            GameObject competitorObject = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            competitorObject.name = $"Competidor {i + 1}";
            competitorObject.transform.position = new Vector3(lanes[i], 1f, 0f);
            competitorObject.transform.localScale = new Vector3(0.8f, 1.15f, 0.8f);

            Collider collider = competitorObject.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }

            // The capsule collider is replaced by a CharacterController 2 units tall, centered one
            // unit up.
            CharacterController controller = competitorObject.AddComponent<CharacterController>();
            controller.height = 2f;
            controller.radius = 0.38f;
            controller.center = Vector3.up;

            AICompetitorController competitor = competitorObject.AddComponent<AICompetitorController>();
            competitor.config = config;
            competitor.competitorName = $"Rival {i + 1}";
            // Each spawned rival gets a random speed factor between 0.76 and 0.96 and a reaction
            // delay between 0.08 and 0.28 seconds, so these values differ from one launch to the
            // next.
            competitor.speedMultiplier = UnityEngine.Random.Range(0.76f, 0.96f);
            competitor.reactionDelay = UnityEngine.Random.Range(0.08f, 0.28f);
            competitor.color = colors[i];
            competitor.avatarTheme = themes[i % themes.Length];
            competitors[i] = competitor;
        }
    }

    /// <summary>
    /// Creates a UI root of the chosen kind, IMGUI prototype or uGUI, unless one of that kind
    /// already exists.
    /// </summary>
    private void EnsureUserInterface()
    {
        if (useLegacyImguiUI)
        {
            if (FindFirstObjectByType<LegacyPrototypeUI>() == null)
            {
                GameObject uiObject = new GameObject("Legacy Prototype UI");
                uiObject.AddComponent<LegacyPrototypeUI>();
            }
            return;
        }

        if (FindFirstObjectByType<GameUIRoot>() == null)
        {
            GameObject uiRootObject = new GameObject("Game UI Root");
            uiRootObject.AddComponent<GameUIRoot>();
        }
    }

    /// <summary>
    /// Re-finds the player lazily; Unity's null check also treats a destroyed player as null.
    /// </summary>
    private PlayerController GetLocalPlayer()
    {
        if (localPlayer == null)
        {
            localPlayer = FindFirstObjectByType<PlayerController>();
        }

        return localPlayer;
    }

    /// <summary>
    /// An out-of-range index reads as 0 wins instead of throwing.
    /// </summary>
    public int GetCompetitorRoundWins(int index)
    {
        if (index < 0 || index >= competitorRoundWins.Length)
        {
            return 0;
        }

        return competitorRoundWins[index];
    }

    /// <summary>
    /// The fallback of 3 rounds and the default prize text apply only when there is no config.
    /// </summary>
    public int GetMaxRounds()
    {
        return config != null ? config.maxRounds : 3;
    }

    public string GetPrizeText()
    {
        return config != null ? config.prizeText : "Premio simulado";
    }
}
