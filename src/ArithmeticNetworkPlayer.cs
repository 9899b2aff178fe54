using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

// Cada jugador de una partida lleva uno de estos objetos; el servidor manda sobre las
// NetworkVariable y cada cliente envía su respuesta por ServerRpc.
public class ArithmeticNetworkPlayer : NetworkBehaviour
{
    // Jugador propio del cliente local.
    public static ArithmeticNetworkPlayer Local { get; private set; }

    // Nombre mostrado del jugador.
    public NetworkVariable<FixedString64Bytes> DisplayName = new(writePerm: NetworkVariableWritePermission.Server);

    // Sigue o no en juego; sólo lo cambia el servidor.
    public NetworkVariable<bool> IsEliminated = new(writePerm: NetworkVariableWritePermission.Server);

    // true cuando este jugador ya respondió a la pregunta actual.
    public NetworkVariable<bool> HasAnswered = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Correct answers over the match; clients only read it, the server writes it.
    /// </summary>
    public NetworkVariable<int> CorrectTotal = new(writePerm: NetworkVariableWritePermission.Server);

    /// <summary>
    /// Rounds won; server-written like the other variables.
    /// </summary>
    public NetworkVariable<int> RoundWins = new(writePerm: NetworkVariableWritePermission.Server);

    // El servidor fija el alias mostrado (cada cliente no puede escribir sus variables).
    public void ServerSetDisplayName(string displayName)
    {
        if (!IsServer) return;
        // A null name becomes "Jugador", so the variable is always set.
        DisplayName.Value = new FixedString64Bytes(displayName ?? "Jugador");
    }

    public override void OnNetworkSpawn()
    {
        // Only the instance this client owns becomes Local.
        if (IsOwner)
        {
            Local = this;
        }
    }

    public override void OnNetworkDespawn()
    {
        // Cleared only if this object is still Local, so despawning another player leaves it
        // intact.
        if (Local == this)
        {
            Local = null;
        }
    }

    // El servidor lo llama al comenzar cada pregunta.
    public void ServerResetForQuestion()
    {
        if (!IsServer) return;
        HasAnswered.Value = false;
    }

    // El servidor lo llama al comenzar cada ronda: los eliminados vuelven a participar.
    public void ServerReviveForRound()
    {
        if (!IsServer) return;
        IsEliminated.Value = false;
        HasAnswered.Value = false;
    }

    // El servidor marca al jugador como eliminado.
    public void ServerEliminate()
    {
        if (!IsServer) return;
        IsEliminated.Value = true;
    }

    // Un jugador responde por su propio objeto; el servidor resuelve la jugada.
    [ServerRpc]
    public void SubmitAnswerServerRpc(long answer, ServerRpcParams rpcParams = default)
    {
        // A plain [ServerRpc] accepts calls only from the owning client, so each player answers
        // through its own object. Answers arriving with no match running are dropped.
        if (ArithmeticNetworkMatch.Instance == null) return;
        ArithmeticNetworkMatch.Instance.ServerReceiveAnswer(this, answer);
    }
}
