/*
 * A single MonoBehaviour gates Netcode connections to a backend room and logs the match to the
 * backend. Clients put their room id, ticket and username into the connection data as JSON. The
 * host's approval handler checks capacity, parses that payload and holds the approval pending
 * until ElRetoApiClient.VerifyTicket answers, then stores the verified username per client id.
 * Each frame, Update subscribes once, on the server and only with a positive RoomId, to connection
 * callbacks and to whichever match manager exists, and posts queued events in batches. Entering
 * play marks the room started, and the first champion name queues a final event, forces a flush
 * and settles the room.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ElReto.Backend;

/// <summary>
/// Puerta de la sala para Netcode: verifica los tickets de inscripcion en la API (una sola vez por
/// cliente, al conectarse), registra la bitacora de la partida y, cuando hay campeon, informa el
/// desenlace y liquida la sala.
/// </summary>
public class ServerRoomGate : MonoBehaviour
{
    public static ServerRoomGate Instance { get; private set; }

    // Parametros de la sala.
    public static long RoomId { get; set; }
    public static int MatchSize { get; set; }
    public static string GameId { get; set; } = "semaforo";

    // Datos locales del cliente, enviados como payload al conectar.
    public static string LocalTicket { get; set; } = string.Empty;
    public static string LocalUsername { get; set; } = string.Empty;

    /// <summary>
    /// Filled only after a ticket is verified; the log handlers fall back to a label with the
    /// client id when an id is missing here.
    /// </summary>
    private readonly Dictionary<ulong, string> usernameByClient = new Dictionary<ulong, string>();
    /// <summary>
    /// Queue of log entries waiting to be posted; FlushEventsIfNeeded empties it into one batch.
    /// </summary>
    private readonly List<MatchEventItemDto> pendingEvents = new List<MatchEventItemDto>();
    private float eventFlushTimer;
    /// <summary>
    /// Joins whose VerifyTicket call has not answered yet; incremented before the request and
    /// decremented in its callback, so the capacity check counts them as seats.
    /// </summary>
    private int pendingApprovals;
    private bool startReported;
    private bool finishReported;
    private bool matchHooked;
    private bool networkHooked;

    /// <summary>
    /// Returns the existing instance or creates one on a new GameObject that survives scene loads;
    /// AddComponent runs Awake on the new active object, which sets Instance before returning.
    /// </summary>
    public static ServerRoomGate EnsureExists()
    {
        if (Instance != null)
        {
            return Instance;
        }

        GameObject gateObject = new GameObject("Server Room Gate");
        DontDestroyOnLoad(gateObject);
        return gateObject.AddComponent<ServerRoomGate>();
    }

    private void Awake()
    {
        // A second copy destroys its own GameObject, so the first registered instance keeps
        // receiving callbacks and holding state.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    /// <summary>
    /// The hooks are retried every frame because the NetworkManager may not be running as server
    /// yet, or the match object may not exist yet; each one sets its flag once it succeeds.
    /// </summary>
    private void Update()
    {
        HookMatchIfNeeded();
        HookNetworkIfNeeded();
        FlushEventsIfNeeded();
    }

    // ---------------- Log en vivo de la partida ----------------

    // Registra un acontecimiento de la partida (solo en el servidor; los clientes lo ignoran):
    // conexiones, desconexiones, ganadores de ronda y campeon. El lote se envia a la API desde el
    // Update, asi el POST nunca bloquea la simulacion.
    public void ReportEvent(string username, string eventName, int round, string detail)
    {
        // Without a room (test session) nothing is logged, and clients return here because only
        // the server posts the log.
        if (RoomId <= 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer)
        {
            return;
        }

        pendingEvents.Add(new MatchEventItemDto
        {
            username = username,
            @event = eventName,
            round = round,
            detail = detail,
            serverTime = manager.ServerTime.Time
        });
    }

    private void FlushEventsIfNeeded(bool force = false)
    {
        if (pendingEvents.Count == 0)
        {
            return;
        }

        // The timer only advances while events wait, since an empty queue returns above. Example:
        // 3 events queued together are posted about 5 seconds later, while 25 queued in one frame
        // are posted that same frame.
        eventFlushTimer += Time.deltaTime;
        if (!force && eventFlushTimer < 5f && pendingEvents.Count < 25)
        {
            return;
        }

        // The queue is copied and cleared before posting, so events reported while the request is
        // in flight go into the next batch; roomId is captured so the callback names the room this
        // batch was sent for.
        eventFlushTimer = 0f;
        MatchEventItemDto[] batch = pendingEvents.ToArray();
        pendingEvents.Clear();
        long roomId = RoomId;

        // A failed post is only logged; the batch is not put back in the queue.
        ElRetoApiClient.EnsureExists().PostMatchEvents(roomId, batch, (result, error) =>
        {
            if (error != null)
            {
                Debug.LogWarning($"[Gate] Bitacora de sala #{roomId} no enviada ({batch.Length} eventos): {error}");
            }
        });
    }

    // ---------------- Conexiones y desconexiones de red ----------------

    // Bitacora de quien se conecta y quien se desconecta con red activa.
    private void HookNetworkIfNeeded()
    {
        if (networkHooked || RoomId <= 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer)
        {
            return;
        }

        // These handlers stay attached until ResetSession removes them.
        manager.OnClientConnectedCallback += HandleClientConnectedForLog;
        manager.OnClientDisconnectCallback += HandleClientDisconnectedForLog;
        networkHooked = true;
    }

    private void HandleClientConnectedForLog(ulong clientId)
    {
        // Uses the verified username when one is stored, otherwise a label built from the numeric
        // client id.
        string username = usernameByClient.TryGetValue(clientId, out string nick) ? nick : $"cliente {clientId}";
        ReportEvent(username, "connected", 0, null);
    }

    private void HandleClientDisconnectedForLog(ulong clientId)
    {
        string username = usernameByClient.TryGetValue(clientId, out string nick) ? nick : $"cliente {clientId}";
        ReportEvent(username, "disconnected", 0, "salio o perdio conexion");
    }

    // Clientes: serializa los datos locales como payload de conexion para que el host los verifique.
    public static void ApplyConnectionPayload(NetworkManager manager)
    {
        // Null ticket or username become empty strings, so the JSON always carries both fields;
        // the data is only sent if set before the client starts connecting.
        if (manager == null || manager.NetworkConfig == null)
        {
            return;
        }

        ConnectionPayloadDto payload = new ConnectionPayloadDto
        {
            roomId = RoomId,
            ticket = LocalTicket ?? string.Empty,
            username = LocalUsername ?? string.Empty
        };
        manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
    }

    // Host server-authoritative: aprueba o rechaza a cada cliente en el momento de conectarse,
    // verificando su ticket contra backend. Mientras la verificacion corre, la aprobacion queda pendiente.
    public void HandleApproval(
        NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response,
        int maxPlayers)
    {
        // Netcode is told not to spawn a player object for this client on approval.
        response.CreatePlayerObject = false;

        // Counts clients already connected and those still pending verification, so several
        // pending joins cannot together exceed maxPlayers.
        int connected = NetworkManager.Singleton.ConnectedClientsIds.Count;
        // Example: with maxPlayers 50, 47 connected and 3 pending, 47 + 3 = 50 is not below 50, so
        // the join is refused.
        if (connected + pendingApprovals >= maxPlayers)
        {
            response.Approved = false;
            response.Reason = "Sala llena";
            return;
        }

        // Sesion de prueba: sin sala, todo cliente se aprueba.
        if (RoomId <= 0)
        {
            response.Approved = true;
            return;
        }

        ConnectionPayloadDto payload = ParsePayload(request.Payload);
        // Missing or malformed payloads, a payload for another room and an empty ticket are
        // rejected at once, with no backend call.
        if (payload == null || payload.roomId != RoomId || string.IsNullOrEmpty(payload.ticket))
        {
            response.Approved = false;
            response.Reason = "Sin ticket de inscripcion para esta sala";
            return;
        }

        // Pending keeps Netcode waiting; the lambda holds the response object and completes it by
        // setting Approved and clearing Pending when VerifyTicket answers.
        response.Pending = true;
        pendingApprovals++;
        ulong clientId = request.ClientNetworkId;
        ElRetoApiClient.EnsureExists().VerifyTicket(RoomId, payload.ticket, (result, error) =>
        {
            pendingApprovals--;
            if (error != null || result == null || !result.valid)
            {
                response.Approved = false;
                // Uses the backend's reason text when it sends one, otherwise a generic message.
                response.Reason = result != null && !string.IsNullOrEmpty(result.motivo)
                    ? result.motivo
                    : "No se pudo verificar tu inscripcion";
                response.Pending = false;
                Debug.LogWarning($"[Gate] Conexion {clientId} rechazada: {response.Reason} {error}");
                return;
            }

            // Stored before approval completes, so the connected callback and TryGetUsername
            // already see the verified name.
            usernameByClient[clientId] = result.username;
            response.Approved = true;
            response.Pending = false;
            Debug.Log($"[Gate] Conexion {clientId} verificada: {result.username} (sala #{RoomId}).");
        });
    }

    /// <summary>
    /// Returns null for empty bytes or text JsonUtility cannot parse, so HandleApproval rejects
    /// both with the same reason instead of throwing.
    /// </summary>
    private static ConnectionPayloadDto ParsePayload(byte[] payloadBytes)
    {
        if (payloadBytes == null || payloadBytes.Length == 0)
        {
            return null;
        }

        try
        {
            return JsonUtility.FromJson<ConnectionPayloadDto>(Encoding.UTF8.GetString(payloadBytes));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Username verificado de un cliente conectado.
    public bool TryGetUsername(ulong clientId, out string username)
    {
        // False for ids that never passed ticket verification.
        return usernameByClient.TryGetValue(clientId, out username);
    }

    public void ResetSession()
    {
        // Removes the connection handlers and clears the flags, so the next Update hooks again for
        // a new session; events still queued are dropped unsent.
        if (networkHooked && NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= HandleClientConnectedForLog;
            NetworkManager.Singleton.OnClientDisconnectCallback -= HandleClientDisconnectedForLog;
        }

        usernameByClient.Clear();
        pendingEvents.Clear();
        eventFlushTimer = 0f;
        startReported = false;
        finishReported = false;
        matchHooked = false;
        networkHooked = false;
    }

    // Hook del modo online: semaforo de ring (NetworkMatchManager) o aritmetico. La suscripcion
    // queda en el host.
    private void HookMatchIfNeeded()
    {
        if (matchHooked || RoomId <= 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer)
        {
            return;
        }

        // A ring match is checked first; the arithmetic match is hooked only when no ring instance
        // exists, so at most one kind is hooked per session.
        NetworkMatchManager ringMatch = NetworkMatchManager.Instance;
        if (ringMatch != null)
        {
            ringMatch.CurrentMatchState.OnValueChanged += HandleMatchStateChanged;
            ringMatch.ChampionName.OnValueChanged += HandleChampionChanged;
            // Empty names are skipped, and the round is read from CurrentRound at the moment the
            // winner changes.
            ringMatch.LastRoundWinnerName.OnValueChanged += (previous, current) =>
            {
                string winner = current.ToString();
                if (!string.IsNullOrEmpty(winner))
                {
                    ReportEvent(winner, "round_win", ringMatch.CurrentRound.Value, null);
                }
            };
            matchHooked = true;
            return;
        }

        ArithmeticNetworkMatch arithmeticMatch = ArithmeticNetworkMatch.Instance;
        if (arithmeticMatch != null)
        {
            arithmeticMatch.State.OnValueChanged += HandleArithmeticStateChanged;
            arithmeticMatch.ChampionName.OnValueChanged += HandleChampionChanged;
            arithmeticMatch.LastRoundWinner.OnValueChanged += (previous, current) =>
            {
                string winner = current.ToString();
                if (!string.IsNullOrEmpty(winner))
                {
                    ReportEvent(winner, "round_win", arithmeticMatch.Round.Value, null);
                }
            };
            matchHooked = true;
        }
    }

    private void HandleMatchStateChanged(NetworkMatchManager.MatchState previous, NetworkMatchManager.MatchState current)
    {
        // Primera vez que la partida entra en juego real: la sala ya no admite inscripciones.
        if (current != NetworkMatchManager.MatchState.Playing)
        {
            return;
        }

        ReportStartOnce();
    }

    private void HandleArithmeticStateChanged(ArithmeticNetworkMatch.MatchState previous, ArithmeticNetworkMatch.MatchState current)
    {
        // For the arithmetic mode the match counts as started when it first enters the Question
        // state.
        if (current != ArithmeticNetworkMatch.MatchState.Question)
        {
            return;
        }

        ReportStartOnce();
    }

    private void ReportStartOnce()
    {
        if (startReported)
        {
            return;
        }

        // The flag is set before the request, so later state changes never send StartRoom again,
        // even if this request fails.
        startReported = true;
        ElRetoApiClient.EnsureExists().StartRoom(RoomId, (result, error) =>
        {
            if (error != null)
            {
                Debug.LogWarning($"[Gate] No se pudo marcar la sala #{RoomId} como running: {error}");
                return;
            }

            Debug.Log($"[Gate] Sala #{RoomId} en curso: inscripciones y retiros cerrados.");
        });
    }

    private void HandleChampionChanged(FixedString64Bytes previous, FixedString64Bytes current)
    {
        string champion = current.ToString();
        // Only the first non-empty champion name settles the room; later changes or an empty name
        // are ignored.
        if (finishReported || string.IsNullOrEmpty(champion))
        {
            return;
        }

        finishReported = true;
        ReportEvent(champion, "champion", 0, "campeonato terminado");
        // The forced flush posts the champion event and any pending events at once instead of
        // waiting for the 5-second window.
        FlushEventsIfNeeded(force: true);
        // A failure to settle is logged as an error and not retried; finishReported stays set.
        ElRetoApiClient.EnsureExists().FinishRoom(RoomId, champion, (result, error) =>
        {
            if (error != null)
            {
                Debug.LogError($"[Gate] No se pudo liquidar la sala #{RoomId} para '{champion}': {error}");
                return;
            }

            Debug.Log($"[Gate] {result.mensaje}");
        });
    }
}
