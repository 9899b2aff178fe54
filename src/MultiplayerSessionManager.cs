/*
 * Draws an on-screen panel in the top-right corner where the user sets an address and a port,
 * toggles `ServerRoomGate.GameId`, and starts Netcode as host, client or dedicated server. Every
 * start path first runs `PrepareSession`, which finds or creates the `NetworkManager` and its
 * `UnityTransport`, checks the port, registers prefabs, hooks `OnServerStarted`, resets the room
 * gate and writes the transport's connection data; only then is the manager started. Once the
 * server is up, `HandleServerStarted` spawns one match object chosen by the game id. Connection
 * approval is handed to `ServerRoomGate` with the config's player limit. While listening, the
 * panel shows session and match state and offers force-start, restart and shutdown buttons.
 */
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public class MultiplayerSessionManager : MonoBehaviour
{
    /// <summary>
    /// Loopback address, used whenever the address field is blank or whitespace.
    /// </summary>
    private const string DefaultAddress = "127.0.0.1";
    private const string DefaultPort = "7777";
    /// <summary>
    /// Passed as the listen address for host and server, so they bind on every interface while the
    /// typed address is still stored as the connection address.
    /// </summary>
    private const string ListenAllAddress = "0.0.0.0";

    /// <summary>
    /// Edited live by the text fields in `OnGUI` and by `SetConnectionTarget`; it is only read when
    /// a session is prepared.
    /// </summary>
    private string addressInput = DefaultAddress;
    private string portInput = DefaultPort;
    private GUIStyle panelStyle;
    private GUIStyle labelStyle;
    private GUIStyle buttonStyle;
    private GUIStyle fieldStyle;
    /// <summary>
    /// Cached by `EnsureNetworkManager`, which runs on every `OnGUI` call; `PrepareSession` writes
    /// its WebSocket flag and connection data.
    /// </summary>
    private UnityTransport transport;
    /// <summary>
    /// Keeps `HandleServerStarted` from being added twice, because `PrepareSession` runs on every
    /// start attempt, including failed ones.
    /// </summary>
    private bool callbacksHooked;

    [Tooltip("Servidor/host: escuchar por WebSockets para aceptar clientes WebGL. Los clientes de navegador SIEMPRE usan WebSockets (el navegador no tiene UDP).")]
    public bool useWebSockets;

    void Awake()
    {
        EnsureNetworkManager();
    }

    void OnDestroy()
    {
        // Detaches the handler so the manager, which persists across scene loads, no longer holds
        // a delegate to this destroyed component.
        UnhookCallbacks();
    }

    public void StartHost()
    {
        // An invalid port stops here, before anything starts; a false from `StartHost` is only
        // logged and the panel stays in its offline view.
        if (!PrepareSession(listenMode: true)) return;
        if (!NetworkManager.Singleton.StartHost())
        {
            Debug.LogWarning("No se pudo iniciar Host.");
        }
    }

    public void StartClient()
    {
        if (!PrepareSession(listenMode: false)) return;
        if (!NetworkManager.Singleton.StartClient())
        {
            Debug.LogWarning("No se pudo iniciar Client.");
        }
    }

    public void StartDedicatedServer()
    {
        // Listens the same way as host, but `StartServer` runs no local client.
        if (!PrepareSession(listenMode: true)) return;
        if (!NetworkManager.Singleton.StartServer())
        {
            Debug.LogWarning("No se pudo iniciar Server dedicado.");
        }
    }

    /// <summary>
    /// Must run before any `Start*` call so prefabs, the approval payload and the `OnServerStarted`
    /// handler are in place when networking comes up. It returns false only for a bad port, and
    /// then changes nothing beyond creating the manager.
    /// </summary>
    private bool PrepareSession(bool listenMode)
    {
        EnsureNetworkManager();

        if (!TryParsePort(out ushort port))
        {
            Debug.LogWarning($"Puerto invalido: '{portInput}'. Usa un numero entre 1 y 65535.");
            return false;
        }

        string address = string.IsNullOrWhiteSpace(addressInput) ? DefaultAddress : addressInput.Trim();
        NetworkRuntimePrefabs.EnsureRegistered(NetworkManager.Singleton);
        HookCallbacks();
        var gate = ServerRoomGate.EnsureExists();
        // The gate is created if needed and reset on every attempt, before its connection payload
        // is applied to the manager.
        gate.ResetSession();
        ServerRoomGate.ApplyConnectionPayload(NetworkManager.Singleton);

        // The same flag applies to listening and to connecting, so host and client must agree on
        // it.
        transport.UseWebSockets = useWebSockets;

        // Host and server get the extra listen address; a client only needs the remote address and
        // port.
        if (listenMode)
        {
            transport.SetConnectionData(address, port, ListenAllAddress);
        }
        else
        {
            transport.SetConnectionData(address, port);
        }

        return true;
    }

    private bool TryParsePort(out ushort port)
    {
        // Null or blank input becomes "" and fails. "70000" fails as an overflow. "0" parses but
        // is rejected by the `> 0` check, and " 8080 " yields 8080.
        return ushort.TryParse(portInput?.Trim() ?? string.Empty, out port) && port > 0;
    }

    /// <summary>Puerto efectivo configurado.</summary>
    public ushort CurrentPort => TryParsePort(out ushort p) ? p : ushort.Parse(DefaultPort);

    /// <summary>Configura el transporte sin iniciar red (para el autotest).</summary>
    public bool PrepareNetworkOnly(bool listenMode) => PrepareSession(listenMode);

    /// <summary>
    /// Out-of-range values are ignored rather than clamped: a port of 0 or 70000, or a blank
    /// address, keeps the previous input. Nothing is started here.
    /// </summary>
    public void SetConnectionTarget(string address, int port)
    {
        if (!string.IsNullOrWhiteSpace(address)) addressInput = address.Trim();
        if (port > 0 && port <= 65535) portInput = port.ToString();
    }

    /// <summary>
    /// An existing singleton, for example one from the scene, is reused and only its transport is
    /// read. A manager is built only when none exists, and the approval callback is assigned only
    /// on a manager built here.
    /// </summary>
    private void EnsureNetworkManager()
    {
        if (NetworkManager.Singleton != null)
        {
            transport = NetworkManager.Singleton.GetComponent<UnityTransport>();
            return;
        }

        var managerObject = new GameObject("NetworkManager");
        var manager = managerObject.AddComponent<NetworkManager>();
        transport = managerObject.AddComponent<UnityTransport>();
        // With approval on, every incoming connection goes through `HandleConnectionApproval`;
        // scene management is off, so scenes are not synced by Netcode.
        manager.NetworkConfig = new NetworkConfig
        {
            NetworkTransport = transport,
            EnableSceneManagement = false,
            ConnectionApproval = true,
        };
        manager.ConnectionApprovalCallback = HandleConnectionApproval;
        // Keeps the manager alive across scene loads, which is why `OnDestroy` must unhook.
        DontDestroyOnLoad(managerObject);
    }

    private void HookCallbacks()
    {
        // Idempotent: repeated start attempts never stack handlers.
        if (callbacksHooked || NetworkManager.Singleton == null) return;
        NetworkManager.Singleton.OnServerStarted += HandleServerStarted;
        callbacksHooked = true;
    }

    private void UnhookCallbacks()
    {
        if (!callbacksHooked || NetworkManager.Singleton == null) return;
        NetworkManager.Singleton.OnServerStarted -= HandleServerStarted;
        callbacksHooked = false;
    }

    private void HandleConnectionApproval(NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response)
    {
        GameConfig config = NetworkRuntimePrefabs.ResolveConfig();
        // The gate makes the whole decision; `maxPlayers` is resolved again on each request.
        ServerRoomGate.EnsureExists().HandleApproval(request, response, config.maxPlayers);
    }

    private void HandleServerStarted()
    {
        // Only the server or host spawns the match; a pure client returns here.
        if (!NetworkManager.Singleton.IsServer)
        {
            return;
        }

        // Allows at most one match object of either kind, so a second server start in the same
        // process spawns nothing.
        if (NetworkMatchManager.Instance != null || ArithmeticNetworkMatch.Instance != null)
        {
            return;
        }

        // The id "aritmetica" selects the arithmetic prefab; any other value selects the default
        // match prefab.
        bool arithmetic = ServerRoomGate.GameId == "aritmetica";
        GameObject matchPrefab = arithmetic
            ? NetworkRuntimePrefabs.ArithmeticMatchPrefab
            : NetworkRuntimePrefabs.MatchPrefab;

        if (matchPrefab == null)
        {
            Debug.LogError("MultiplayerSessionManager: prefab de partida no registrado.");
            return;
        }

        GameObject matchObject = Instantiate(matchPrefab);
        matchObject.name = arithmetic ? "Arithmetic Match (Servidor)" : "Network Match (Servidor)";
        // Activated before `Spawn`, so the object is active when its `NetworkObject` is spawned to
        // clients.
        matchObject.SetActive(true);
        matchObject.GetComponent<NetworkObject>().Spawn();
    }

    /// <summary>
    /// `OnGUI` can run several times per frame; styles are built once, but `EnsureNetworkManager`
    /// runs on every call and refreshes `transport`.
    /// </summary>
    void OnGUI()
    {
        EnsureStyles();
        EnsureNetworkManager();

        var manager = NetworkManager.Singleton;
        bool listening = manager != null && manager.IsListening;
        float width = 272f;
        // The panel grows while listening to fit the session and match rows, and the final ranking.
        float height = listening ? 320f + GetRankingLines(NetworkMatchManager.Instance).Length * 22f : 246f;
        // On a 1920-wide screen, x = 1920 − 272 − 24 = 1624. While listening with 3 ranking lines,
        // the height is 320 + 66 = 386.
        Rect panel = new Rect(Screen.width - width - 24f, 18f, width, height);

        GUI.Box(panel, GUIContent.none, panelStyle);

        float x = panel.x + 12f;
        float y = panel.y + 10f;
        float contentWidth = panel.width - 24f;

        GUI.Label(new Rect(x, y, contentWidth, 24f), "Red: " + GetModeText(manager), labelStyle);
        y += 28f;

        if (manager == null)
        {
            GUI.Label(new Rect(x, y, contentWidth, 30f), "NetworkManager no creado", labelStyle);
            return;
        }

        // Offline view: the address field is limited to 45 characters and the port field to 5,
        // which still allows "99999", so `TryParsePort` does the real check.
        if (!listening)
        {
            GUI.Label(new Rect(x, y, 40f, 24f), "IP", labelStyle);
            addressInput = GUI.TextField(new Rect(x + 44f, y, contentWidth - 44f, 26f), addressInput, 45, fieldStyle);
            y += 32f;

            GUI.Label(new Rect(x, y, 60f, 24f), "Puerto", labelStyle);
            portInput = GUI.TextField(new Rect(x + 64f, y, 90f, 26f), portInput, 5, fieldStyle);
            y += 32f;

            string gameLabel = ServerRoomGate.GameId == "aritmetica" ? "ARITMETICA" : "SEMAFORO";
            if (GUI.Button(new Rect(x, y, contentWidth, 30f), "Juego: " + gameLabel, buttonStyle))
            {
                // Flips between the two ids; any other id shows SEMAFORO and flips to
                // "aritmetica".
                ServerRoomGate.GameId = ServerRoomGate.GameId == "aritmetica" ? "semaforo" : "aritmetica";
            }
            y += 36f;

            // Three buttons share the width minus two 8 px gaps: (248 − 16) / 3 ≈ 77.3 px each.
            float buttonWidth = (contentWidth - 16f) / 3f;
            if (GUI.Button(new Rect(x, y, buttonWidth, 40f), "HOST", buttonStyle))
            {
                StartHost();
            }

            if (GUI.Button(new Rect(x + buttonWidth + 8f, y, buttonWidth, 40f), "CLIENT", buttonStyle))
            {
                StartClient();
            }

            if (GUI.Button(new Rect(x + (buttonWidth + 8f) * 2f, y, buttonWidth, 40f), "SERVER", buttonStyle))
            {
                StartDedicatedServer();
            }

            y += 48f;
            GUI.Label(new Rect(x, y, contentWidth, 44f), "HOST/SERVER escuchan en el puerto. CLIENT conecta a IP:Puerto.", labelStyle);
            return;
        }

        // Each row advances `y` through `ref`, so the session and match rows stack in order.
        DrawSessionInfo(manager, x, ref y, contentWidth);
        DrawMatchInfo(manager, x, ref y, contentWidth);

        // Anchored 46 px above the panel bottom rather than following `y`, so it stays in place as
        // the rows vary.
        if (GUI.Button(new Rect(x, panel.y + height - 46f, contentWidth, 36f), "DETENER RED", buttonStyle))
        {
            manager.Shutdown();
        }
    }

    private void DrawSessionInfo(NetworkManager manager, float x, ref float y, float w)
    {
        // Only the server side has `ConnectedClientsIds`; a pure client always shows 0.
        int clients = manager.IsServer ? manager.ConnectedClientsIds.Count : 0;
        GUI.Label(new Rect(x, y, w, 24f), $"Conectados: {clients}", labelStyle);
        y += 26f;
    }

    private void DrawMatchInfo(NetworkManager manager, float x, ref float y, float w)
    {
        var match = NetworkMatchManager.Instance;
        if (match == null)
        {
            GUI.Label(new Rect(x, y, w, 26f), "Esperando partida...", labelStyle);
            y += 28f;
            return;
        }

        var traffic = NetworkTrafficLight.Instance;
        // The traffic light is optional; "-" is shown when none exists.
        string lightLabel = traffic != null ? GetLightLabel(traffic.CurrentPhase.Value) : "-";

        GUI.Label(new Rect(x, y, w, 24f), "Estado: " + GetStateLabel(match.CurrentMatchState.Value), labelStyle);
        y += 24f;

        GUI.Label(new Rect(x, y, w, 24f), $"Ronda {match.CurrentRound.Value}/3 | Semaforo: {lightLabel}", labelStyle);
        y += 24f;

        GUI.Label(new Rect(x, y, w, 24f), "Tiempo: " + FormatTime(match.PhaseTimeRemaining.Value), labelStyle);
        y += 24f;

        GUI.Label(new Rect(x, y, w, 24f), $"Vivos: {match.AlivePlayers.Value}/{match.ConnectedPlayers.Value} (min {match.MinPlayersRequired.Value})", labelStyle);
        y += 24f;

        GUI.Label(new Rect(x, y, w, 24f), $"Pozo: S/{match.PrizePoolSoles.Value}", labelStyle);
        y += 26f;

        // Extra rows appear only for Lobby, RoundResult and Finished; Countdown and Playing add
        // none.
        switch (match.CurrentMatchState.Value)
        {
            case NetworkMatchManager.MatchState.Lobby:
                DrawLobbyControls(manager, match, x, ref y, w);
                break;

            case NetworkMatchManager.MatchState.RoundResult:
                GUI.Label(new Rect(x, y, w, 24f), $"Gano: {match.LastRoundWinnerName.Value}", labelStyle);
                y += 26f;
                break;

            case NetworkMatchManager.MatchState.Finished:
                GUI.Label(new Rect(x, y, w, 24f), $"Campeon: {match.ChampionName.Value}", labelStyle);
                y += 26f;
                foreach (string line in GetRankingLines(match))
                {
                    GUI.Label(new Rect(x, y, w, 22f), line, labelStyle);
                    y += 22f;
                }
                DrawFinishedControls(manager, match, x, ref y, w);
                break;
        }
    }

    private void DrawLobbyControls(NetworkManager manager, NetworkMatchManager match, float x, ref float y, float w)
    {
        // A dedicated server calls the server method directly, while a host goes through the
        // ServerRpc. A pure client gets no button, and `y` does not advance.
        if (manager.IsServer && !manager.IsHost)
        {
            if (GUI.Button(new Rect(x, y, w, 34f), "FORZAR INICIO", buttonStyle))
            {
                match.ServerForceStart();
            }
            y += 38f;
        }
        else if (manager.IsHost)
        {
            if (GUI.Button(new Rect(x, y, w, 34f), "FORZAR INICIO", buttonStyle))
            {
                match.RequestForceStartServerRpc();
            }
            y += 38f;
        }
    }

    private void DrawFinishedControls(NetworkManager manager, NetworkMatchManager match, float x, ref float y, float w)
    {
        // Same split as the lobby controls: direct call on a dedicated server, RPC on a host,
        // nothing for a pure client.
        if (manager.IsServer && !manager.IsHost)
        {
            if (GUI.Button(new Rect(x, y, w, 34f), "NUEVO CAMPEONATO", buttonStyle))
            {
                match.ServerRestartChampionship();
            }
            y += 38f;
        }
        else if (manager.IsHost)
        {
            if (GUI.Button(new Rect(x, y, w, 34f), "NUEVO CAMPEONATO", buttonStyle))
            {
                match.RequestRestartServerRpc();
            }
            y += 38f;
        }
    }

    /// <summary>
    /// The final ranking the server sent, one line per player, shown under the champion only while
    /// the match is Finished.
    /// </summary>
    private string[] GetRankingLines(NetworkMatchManager match)
    {
        if (match == null || match.CurrentMatchState.Value != NetworkMatchManager.MatchState.Finished)
        {
            return new string[0];
        }

        // Splits on CR and LF and drops empty entries, so "A\r\nB\n" gives exactly two lines.
        return match.ClientFinalRankingText.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
    }

    private string GetModeText(NetworkManager manager)
    {
        if (manager == null) return "Off";
        // Order matters: a host is also server and client, so Host is checked before Server and
        // Client.
        if (!manager.IsListening) return "Offline";
        if (manager.IsHost) return "Host";
        if (manager.IsServer) return "Server dedicado";
        if (manager.IsClient) return "Client";
        return "Escuchando";
    }

    private string GetStateLabel(NetworkMatchManager.MatchState state)
    {
        return state switch
        {
            NetworkMatchManager.MatchState.Lobby => "Lobby",
            NetworkMatchManager.MatchState.Countdown => "Cuenta regresiva",
            NetworkMatchManager.MatchState.Playing => "En juego",
            NetworkMatchManager.MatchState.RoundResult => "Fin de ronda",
            NetworkMatchManager.MatchState.Finished => "Campeonato terminado",
            _ => state.ToString()
        };
    }

    private string GetLightLabel(NetworkTrafficLight.LightPhase phase)
    {
        // Any phase other than Green or Amber shows ROJO.
        return phase switch
        {
            NetworkTrafficLight.LightPhase.Green => "VERDE",
            NetworkTrafficLight.LightPhase.Amber => "AMBAR",
            _ => "ROJO"
        };
    }

    private string FormatTime(float seconds)
    {
        // Rounds up, so 0.2 s shows 00:01; negative time clamps to 0. For example, 75.3 → 76 →
        // "01:16".
        int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
        int min = total / 60;
        int sec = total % 60;
        return $"{min:00}:{sec:00}";
    }

    private void EnsureStyles()
    {
        // Built lazily here because `GUI.skin` is only usable inside `OnGUI`; `panelStyle` being
        // set stands for all four styles.
        if (panelStyle != null) return;

        panelStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = Texture2D.grayTexture }
        };
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            normal = { textColor = Color.white },
            wordWrap = true
        };
        buttonStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold
        };
        fieldStyle = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 14
        };
    }
}
