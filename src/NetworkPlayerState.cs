/*
 * Holds one player's replicated round state as NetworkVariables that only the server writes. Every
 * Server* method returns early when it is not running on the server, so clients only read these
 * values. The round reset clears progress, faults and elimination, and the championship reset also
 * clears round wins.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Sincronizacion por red del estado visible de cada jugador: nombre, progreso,
/// fallos, estado de correr y rondas ganadas. Solo el server modifica las
/// NetworkVariable (escritura por defecto: Server).
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class NetworkPlayerState : NetworkBehaviour
{
    public NetworkVariable<FixedString64Bytes> DisplayName = new NetworkVariable<FixedString64Bytes>(
        default,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<float> Progress = new NetworkVariable<float>(0f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<int> Faults = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> IsEliminated = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<bool> IsRunning = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public NetworkVariable<int> RoundWins = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    public void ServerSetDisplayName(string displayName)
    {
        if (!IsServer) return;
        DisplayName.Value = displayName;
    }

    public void ServerSetProgress(float progress)
    {
        if (!IsServer) return;
        // The value is clamped to the 0–100 percent range. For example, 104 computed past the
        // finish line is stored as 100, and a negative value is stored as 0.
        Progress.Value = Mathf.Clamp(progress, 0f, 100f);
    }

    public void ServerSetRunning(bool running)
    {
        if (!IsServer) return;
        // Returns without writing when the value is unchanged, so callers can invoke this every
        // frame without rewriting the variable.
        if (IsRunning.Value == running) return;
        IsRunning.Value = running;
    }

    /// <summary>Anade un fallo. Devuelve true si quedo eliminado.</summary>
    public bool ServerAddFault(int maxFaults)
    {
        if (!IsServer) return false;
        // An already eliminated player gains no further faults and the call returns false, so
        // elimination is reported as true at most once.
        if (IsEliminated.Value) return false;
        Faults.Value += 1;
        // With maxFaults 3, the third call raises Faults to 3 and eliminates the player. A
        // maxFaults of 0 or less eliminates on the first fault.
        if (Faults.Value >= maxFaults)
        {
            IsEliminated.Value = true;
            // Elimination also clears the running flag in the same step.
            IsRunning.Value = false;
            return true;
        }
        return false;
    }

    /// <summary>Eliminacion directa (p. ej. desconexion) sin contar fallo.</summary>
    public void ServerForceEliminate()
    {
        if (!IsServer) return;
        IsEliminated.Value = true;
        IsRunning.Value = false;
    }

    public void ServerAddRoundWin()
    {
        if (!IsServer) return;
        RoundWins.Value += 1;
    }

    public void ServerResetForRound()
    {
        if (!IsServer) return;
        Progress.Value = 0f;
        Faults.Value = 0;
        IsEliminated.Value = false;
        IsRunning.Value = false;
    }

    public void ServerResetChampionship()
    {
        if (!IsServer) return;
        // Reuses the per-round reset and then also zeroes RoundWins.
        ServerResetForRound();
        RoundWins.Value = 0;
    }
}
