using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Representacion online de un jugador. Diseno server-authoritative simple
/// y robusto para partida en red:
///  - Cada cliente lee su input local y lo envia al server por ServerRpc
///    (rate-limitado: al cambiar o, con input activo, cada 100 ms).
///  - El server aplica el input, comprueba el semaforo y el final de pista,
///    y publica posicion y rotacion en NetworkVariables.
///  - Los clientes no simulan: solo interpolan hacia la posicion del server.
///
/// Reutiliza GameConfig (speed/trackLength) y SimpleRunnerAvatar para el avatar.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(NetworkPlayerState))]
public class NetworkRunner : NetworkBehaviour
{
    /// <summary>Todos los runners vivos.</summary>
    public static readonly List<NetworkRunner> All = new List<NetworkRunner>();

    // Limites de la pista y suavizados.
    private const float TrackHalfWidth = 8.35f;
    /// <summary>
    /// Runners cannot end up more than 6 units behind z = 0.
    /// </summary>
    private const float BackLimit = -6f;
    /// <summary>
    /// The clamp allows z up to trackLength + 2, so the finish check z &gt;= trackLength can be
    /// reached.
    /// </summary>
    private const float FinishOvershoot = 2f;
    private const float RotationSharpness = 16f;
    private const float RemoteLerpSharpness = 12f;
    /// <summary>
    /// While input is held, it is resent at least every 0.1 s even when unchanged.
    /// </summary>
    private const float InputSendInterval = 0.1f;
    private const float InputDeadZone = 0.02f;

    /// <summary>Estado NetworkVariable del runner (progreso, fallos, rondas ganadas).</summary>
    public NetworkPlayerState State => state;

    // Posicion y rotacion del server, interpoladas por los clientes.
    public NetworkVariable<Vector3> NetPosition = new NetworkVariable<Vector3>(
        Vector3.zero,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<float> NetYaw = new NetworkVariable<float>(0f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private NetworkPlayerState state;
    private GameConfig config;
    private SimpleRunnerAvatar avatar;
    private Vector2 lastSentInput;
    private float inputSendTimer;
    private bool touchAdvanceHeld;

    // Input tactil, fijado desde fuera con SetMobileMoveInput.
    private float touchLateralInput;
    // Input autoritativo justo aplicado por el server (ultimo recibido).
    private Vector2 serverInput;
    // Un fallo por pulsacion en rojo: tras penalizar, el input debe
    // "rearmarse" con el semaforo en verde antes de volver a contarse.
    private bool redFaultConsumed;

    private void Awake()
    {
        state = GetComponent<NetworkPlayerState>();
    }

    public override void OnNetworkSpawn()
    {
        // Registered on spawn and removed on despawn, so All holds only spawned runners.
        All.Add(this);
        config = NetworkRuntimePrefabs.ResolveConfig();
        name = $"Network Runner (cliente {OwnerClientId})";

        if (!IsServer)
        {
            // Clients start at the server's pose so interpolation does not slide in from the
            // prefab origin.
            transform.position = NetPosition.Value;
            transform.rotation = Quaternion.Euler(0f, NetYaw.Value, 0f);
        }

        EnsureAvatar();
        state.IsEliminated.OnValueChanged += HandleEliminatedChanged;
        // OnValueChanged does not fire for a value already set at spawn, so a runner that spawns
        // eliminated is disassembled here.
        if (state.IsEliminated.Value)
        {
            avatar?.Disassemble();
        }
    }

    public override void OnNetworkDespawn()
    {
        All.Remove(this);
        state.IsEliminated.OnValueChanged -= HandleEliminatedChanged;
    }

    private void Update()
    {
        if (!IsSpawned) return;

        // On a host the owner is also the server, so its input goes through the same RPC path.
        if (IsOwner)
        {
            OwnerCollectAndSendInput();
        }

        if (IsServer)
        {
            ServerTick();
        }
        else
        {
            InterpolateFromServer();
        }

        // Runs on every peer so the animation follows the replicated running flag.
        avatar?.SetRunning(state.IsRunning.Value);
    }

    private void OwnerCollectAndSendInput()
    {
        Vector2 input = ReadLocalInput();
        inputSendTimer -= Time.deltaTime;

        // 0.0004 is 0.02 squared, so changes under 0.02 in length are not sent. Releasing input
        // counts as a change, so a zero input is still sent once.
        bool changed = (input - lastSentInput).sqrMagnitude > 0.0004f;
        // The heartbeat only fires for non-zero input, which means an idle player sends nothing.
        bool heartbeat = inputSendTimer <= 0f && input.sqrMagnitude > 0.0001f;
        if (!changed && !heartbeat) return;

        lastSentInput = input;
        inputSendTimer = InputSendInterval;
        SubmitMoveInputServerRpc(input);
    }

    /// <summary>
    /// W/Flecha arriba/Espacio avanza, A/D o flechas lateral; stick de gamepad
    /// y el input tactil.
    /// </summary>
    private Vector2 ReadLocalInput()
    {
        Vector2 input = Vector2.zero;

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed || keyboard.spaceKey.isPressed) input.y += 1f;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) input.x -= 1f;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) input.x += 1f;
        }

        Gamepad gamepad = Gamepad.current;
        if (gamepad != null)
        {
            Vector2 stick = gamepad.leftStick.ReadValue();
            // Backward stick movement is dropped; only forward and lateral movement count.
            stick.y = Mathf.Max(0f, stick.y);
            input += stick;
        }

        if (touchAdvanceHeld) input.y += 1f;
        input.x += touchLateralInput;

        // Sources add up and are then clamped. For example, W+D gives (1,1), which becomes about
        // (0.707,0.707).
        return Vector2.ClampMagnitude(input, 1f);
    }

    /// <summary>Empuje lateral y de avance continuo (joystick tactil u otro
    /// dispositivo), se recalcula cada frame por quien lo llama.</summary>
    public void SetMobileMoveInput(float lateralInput, bool forwardPressed)
    {
        touchLateralInput = Mathf.Clamp(lateralInput, -1f, 1f);
        touchAdvanceHeld = forwardPressed;
    }

    /// <summary>
    /// Cliente -> server: input direccional (x lateral, y avance, normalizado).
    /// Se valida y se clampa; no mueve nada directamente.
    /// </summary>
    [ServerRpc]
    private void SubmitMoveInputServerRpc(Vector2 input)
    {
        // Input corrupto (NaN) -> se ignora.
        if (float.IsNaN(input.x) || float.IsNaN(input.y)) return;
        // The server re-applies the clamps itself instead of relying on the client's values.
        input = Vector2.ClampMagnitude(input, 1f);
        // El avance nunca es negativo: no se permite retroceder.
        input.y = Mathf.Max(0f, input.y);
        // The last received input stays applied on every tick until the next RPC replaces it.
        serverInput = input;
    }

    private void ServerTick()
    {
        NetworkMatchManager match = NetworkMatchManager.Instance;
        bool matchPlaying = match != null && match.CurrentMatchState.Value == NetworkMatchManager.MatchState.Playing;
        // When the match is not playing or the runner is eliminated, it stands still but its pose
        // is still published.
        if (!matchPlaying || state.IsEliminated.Value)
        {
            state.ServerSetRunning(false);
            PublishTransform();
            return;
        }

        NetworkTrafficLight traffic = NetworkTrafficLight.Instance;
        // This uses the same 0.02 threshold as the client's change test.
        bool moving = serverInput.sqrMagnitude > 0.0004f;

        if (traffic != null && traffic.IsRedPhase)
        {
            // Moving during the first microDelay seconds of red is not penalised.
            bool microDelayPassed = traffic.TimeInCurrentPhase > config.microDelay;
            if (moving && microDelayPassed && !redFaultConsumed)
            {
                // Only one fault per red phase of movement. The flag is cleared only on green or
                // by a round reset.
                redFaultConsumed = true;
                match.ServerRegisterFault(this, "Movimiento en rojo");
            }
            state.ServerSetRunning(false);
            PublishTransform();
            return;
        }

        // En verde se rearma el contador de fallo en rojo.
        redFaultConsumed = false;

        if (moving)
        {
            Vector3 move = new Vector3(serverInput.x, 0f, Mathf.Max(0f, serverInput.y));
            move = Vector3.ClampMagnitude(move, 1f);
            transform.position += move * config.playerSpeed * Time.deltaTime;
            ClampToTrack();

            if (move.sqrMagnitude > 0.001f)
            {
                float targetYaw = Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg;
                // Frame-rate independent smoothing. At 60 fps, t = 1 - e^(-16/60), about 0.23 per
                // frame.
                float t = 1f - Mathf.Exp(-RotationSharpness * Time.deltaTime);
                float yaw = Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, t);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }

            // For example, z = 50 on a 100-unit track gives progress 50.
            state.ServerSetProgress(transform.position.z / config.trackLength * 100f);

            // This is called on every moving tick while the runner is at or past the line, not
            // just once.
            if (transform.position.z >= config.trackLength)
            {
                match.ServerNotifyRunnerFinished(this);
            }
        }

        state.ServerSetRunning(moving);
        PublishTransform();
    }

    private void ClampToTrack()
    {
        Vector3 p = transform.position;
        p.x = Mathf.Clamp(p.x, -TrackHalfWidth, TrackHalfWidth);
        p.z = Mathf.Clamp(p.z, BackLimit, config.trackLength + FinishOvershoot);
        // Height is always forced to 0.
        p.y = 0f;
        transform.position = p;
    }

    private void PublishTransform()
    {
        // Writes happen only on change, so an idle runner does not resend its position.
        if (NetPosition.Value != transform.position)
        {
            NetPosition.Value = transform.position;
        }

        float yaw = transform.eulerAngles.y;
        if (!Mathf.Approximately(NetYaw.Value, yaw))
        {
            NetYaw.Value = yaw;
        }
    }

    /// <summary>Reposiciona al inicio de cada ronda (server).</summary>
    public void ServerResetForRound(Vector3 spawnPosition)
    {
        if (!IsServer) return;
        transform.position = spawnPosition;
        transform.rotation = Quaternion.identity;
        // Clearing stale input stops the runner from moving on the first tick of the round.
        serverInput = Vector2.zero;
        redFaultConsumed = false;
        state.ServerResetForRound();
        PublishTransform();
    }

    private void InterpolateFromServer()
    {
        // The smoothing factor is framerate independent, about 0.18 per frame at 60 fps.
        float t = 1f - Mathf.Exp(-RemoteLerpSharpness * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, NetPosition.Value, t);
        transform.rotation = Quaternion.Slerp(transform.rotation,
            Quaternion.Euler(0f, NetYaw.Value, 0f), t);
    }

    private void HandleEliminatedChanged(bool previous, bool current)
    {
        if (current)
        {
            avatar?.Disassemble();
        }
        else
        {
            avatar?.ResetAvatar();
        }
    }

    private void EnsureAvatar()
    {
        avatar = GetComponent<SimpleRunnerAvatar>();
        if (avatar == null)
        {
            avatar = gameObject.AddComponent<SimpleRunnerAvatar>();
        }
        RunnerAvatarTheme[] themes =
        {
            RunnerAvatarTheme.Ninja, RunnerAvatarTheme.Robot, RunnerAvatarTheme.Pirate, RunnerAvatarTheme.Fox,
            RunnerAvatarTheme.Astronaut, RunnerAvatarTheme.Panda, RunnerAvatarTheme.Alien, RunnerAvatarTheme.Knight
        };
        // The theme is chosen by client id modulo 8, so every peer picks the same one. For
        // example, id 10 gives index 2, Pirate.
        avatar.SetTheme(themes[(int)(OwnerClientId % (ulong)themes.Length)]);
        avatar.SetColors(new Color(0.86f, 0.86f, 0.82f), new Color(0.18f, 0.23f, 0.28f));
    }
}
