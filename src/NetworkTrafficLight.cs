using System;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Semáforo sincronizado por red.
/// 
/// ARQUITECTURA (server-authoritative):
///   SERVIDOR  →  generar secuencia aleatoria + escribir NetworkVariable a los clientes
///   CLIENTES  →  leer el NetworkVariable sincronizado y aplicar al visual local
///
/// POR QUÉ: Antes cada cliente corría su propia máquina de estados con Random.Range(),
///   así que cada uno tenía su propia secuencia de semáforo. Un cliente se adelantaba
///   o atrasaba respecto a otro, y veían el semáforo distinto al mismo tiempo.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class NetworkTrafficLight : NetworkBehaviour
{
    /// <summary>
    /// Assigned on spawn and cleared on despawn only while it still points to this object, so a
    /// newer spawned light is never nulled by an older one.
    /// </summary>
    public static NetworkTrafficLight Instance { get; private set; }

    // ── Estado sincronizado (server escribe, todos leen) ──

    public enum LightPhase : byte { Green, Amber, Red }

    /// <summary>Fase actual del semáforo — el server lo escribe, los clientes leen.</summary>
    public NetworkVariable<LightPhase> CurrentPhase =
        new NetworkVariable<LightPhase>(LightPhase.Red, writePerm: NetworkVariableWritePermission.Server);

    /// <summary>Timestamp en segundos (NetworkManager.ServerTime.Time) cuando arrancó esta fase. Para sync tardío.</summary>
    public NetworkVariable<double> PhaseStartServerTime =
        new NetworkVariable<double>(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>True cuando el bucle de comportamiento aleatorio está activo.</summary>
    public NetworkVariable<bool> IsCycling =
        new NetworkVariable<bool>(
            writePerm: NetworkVariableWritePermission.Server);

    // ── Servidor: control de secuencia ──

    private bool serverRunning;
    private float phaseTimer;
    private GameConfig config;

    // ── Ciclo de vida ──

    public override void OnNetworkSpawn()
    {
        Instance = this;

        // Subscribe before reading, then apply the current value directly: OnValueChanged fires
        // only on later changes, so a late joiner would otherwise show nothing until the next
        // phase.
        CurrentPhase.OnValueChanged += HandlePhaseChanged;
        ApplyVisual(CurrentPhase.Value);
    }

    public override void OnNetworkDespawn()
    {
        CurrentPhase.OnValueChanged -= HandlePhaseChanged;

        // Guard so despawning a stale instance does not clear one that replaced it.
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Timing runs only on the server; clients just receive phase changes through CurrentPhase,
        // so their phaseTimer is never used.
        if (!IsSpawned || !IsServer || !serverRunning) return;

        phaseTimer -= Time.deltaTime;
        if (phaseTimer <= 0f)
            AdvancePhase();
    }

    // ── Server: control externo ──

    /// <summary>Arranca el ciclo aleatorio. Solo servidor.</summary>
    public void ServerStartCycle()
    {
        if (!IsServer) return;

        // Config is resolved only here, and AdvancePhase reads it, so the cycle must start through
        // this method before Update can advance phases.
        config = NetworkRuntimePrefabs.ResolveConfig();
        serverRunning = true;
        IsCycling.Value = true;

        SetPhase(LightPhase.Green, UnityEngine.Random.Range(config.minGreenTime, config.maxGreenTime));
    }

    /// <summary>Detiene el ciclo (fuerza ROJO). Solo servidor.</summary>
    public void ServerStopCycle()
    {
        if (!IsServer) return;

        serverRunning = false;
        IsCycling.Value = false;
        // The light is held on red: serverRunning is false, so Update stops counting, and the
        // MaxValue duration never elapses anyway.
        SetPhase(LightPhase.Red, float.MaxValue);
    }

    private void AdvancePhase()
    {
        switch (CurrentPhase.Value)
        {
            case LightPhase.Green:
                SetPhase(LightPhase.Amber, config.amberTime);
                break;
            case LightPhase.Amber:
                SetPhase(LightPhase.Red, UnityEngine.Random.Range(config.minRedTime, config.maxRedTime));
                break;
            // Red and any unexpected value both go back to green, so the cycle is always Green,
            // Amber, Red, Green.
            default:
                SetPhase(LightPhase.Green, UnityEngine.Random.Range(config.minGreenTime, config.maxGreenTime));
                break;
        }
    }

    private void SetPhase(LightPhase phase, float duration)
    {
        // The timer, phase and start time are written together, so clients get the new phase and
        // its start time in the same tick.
        phaseTimer = duration;
        CurrentPhase.Value = phase;
        // TimeInCurrentPhase reads this; a phase started at server time 10.0, read at 12.5, gives
        // 2.5 seconds.
        PhaseStartServerTime.Value = NetworkManager.ServerTime.Time;
    }

    // ── Cliente: reacción a cambios sincronizados ──

    private void HandlePhaseChanged(LightPhase previous, LightPhase current)
    {
        ApplyVisual(current);
    }

    private EvilTrafficLightSkin cachedSkin;

    private void ApplyVisual(LightPhase phase)
    {
        // The skin is searched for again on every call while none is found, so a skin that loads
        // later is still picked up.
        if (cachedSkin == null)
            cachedSkin = FindFirstObjectByType<EvilTrafficLightSkin>();

        if (cachedSkin != null)
            cachedSkin.ApplyLight(ToLegacyLightState(phase));
    }

    // ── API para la skin y PlayerRunnerController ──

    public TrafficLightController.LightState ToLegacyLightState() =>
        ToLegacyLightState(CurrentPhase.Value);

    /// <summary>
    /// Any phase other than Green or Amber maps to Red, the more restrictive state.
    /// </summary>
    public static TrafficLightController.LightState ToLegacyLightState(LightPhase phase)
    {
        return phase switch
        {
            LightPhase.Green => TrafficLightController.LightState.Green,
            LightPhase.Amber => TrafficLightController.LightState.Amber,
            _ => TrafficLightController.LightState.Red
        };
    }

    /// <summary>True si la luz está en VERDE en este momento.</summary>
    public bool IsGreenPhase => CurrentPhase.Value == LightPhase.Green;

    /// <summary>True si la luz está en DORADO (ámbar) en este momento.</summary>
    public bool IsAmberPhase => CurrentPhase.Value == LightPhase.Amber;

    /// <summary>True si la luz está en ROJO en este momento.</summary>
    public bool IsRedPhase => CurrentPhase.Value == LightPhase.Red;

    /// <summary>Segundos transcurridos en la fase actual (server + cliente).</summary>
    public double TimeInCurrentPhase =>
        NetworkManager != null
            ? NetworkManager.ServerTime.Time - PhaseStartServerTime.Value
            : 0;
}
