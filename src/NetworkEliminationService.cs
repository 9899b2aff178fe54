/*
 * Keeps championship bookkeeping on the server: elimination records, round wins, cumulative
 * progress and display names, each keyed by client id. Every server-side method returns early when
 * not running on the server, so these collections stay empty on clients. Clients instead keep a
 * short event log fed by RPCs. `ServerComputeRanking` merges ids from all three dictionaries and
 * sorts them by wins and then progress, and `ServerTryGetChampion` takes the top entry only if it
 * has won a round. The static `Instance` is set on spawn and cleared on despawn only when it still
 * points to this object.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class NetworkEliminationService : NetworkBehaviour
{
    public struct EliminationRecord
    {
        public ulong ClientId;
        public int Round;
        public double ServerTime;
        public string Reason;
    }

    public struct RankingEntry
    {
        public ulong ClientId;
        public string DisplayName;
        public int RoundWins;
        public float ProgressTotal;
    }

    public static NetworkEliminationService Instance { get; private set; }

    public IReadOnlyList<EliminationRecord> ServerEliminations => eliminations;

    /// <summary>
    /// Server-only history; a client's copy stays empty.
    /// </summary>
    private readonly List<EliminationRecord> eliminations = new List<EliminationRecord>();
    private readonly Dictionary<ulong, int> roundWins = new Dictionary<ulong, int>();
    private readonly Dictionary<ulong, float> progressTotals = new Dictionary<ulong, float>();
    private readonly Dictionary<ulong, string> displayNames = new Dictionary<ulong, string>();

    /// <summary>
    /// Client-side log, filled by `AnnounceEliminationClientRpc` and capped at the 8 newest lines.
    /// </summary>
    public readonly List<string> ClientEventLog = new List<string>();

    public override void OnNetworkSpawn()
    {
        Instance = this;
    }

    public override void OnNetworkDespawn()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void ServerRegisterPlayer(ulong clientId, string displayName)
    {
        if (!IsServer) return;
        // Overwrites on re-registration; names survive `ServerResetChampionship`, which does not
        // clear this dictionary.
        displayNames[clientId] = displayName;
    }

    public void ServerRegisterElimination(ulong clientId, int round, string reason)
    {
        if (!IsServer) return;

        var record = new EliminationRecord
        {
            ClientId = clientId,
            Round = round,
            ServerTime = NetworkManager.ServerTime.Time,
            Reason = reason
        };

        eliminations.Add(record);

        Debug.Log($"[Servidor] Eliminado {GetDisplayName(clientId)} en ronda {round} ({reason}) t={record.ServerTime:F2}");

        // Skipped when no gate instance exists; the RPC below is still sent.
        ServerRoomGate.Instance?.ReportEvent(
            GetDisplayName(clientId), "eliminated", round, reason);

        AnnounceEliminationClientRpc(clientId, round, reason);
    }

    public void ServerRegisterRoundWin(ulong clientId)
    {
        if (!IsServer) return;
        // A client id with no entry starts from 0, so its first win stores 1.
        roundWins[clientId] = GetRoundWins(clientId) + 1;
    }

    public void ServerAccumulateProgress(ulong clientId, float roundProgress)
    {
        if (!IsServer) return;
        progressTotals.TryGetValue(clientId, out float current);
        // Each round is clamped to 0–100 before adding: 120 adds 100 and −5 adds 0.
        progressTotals[clientId] = current + Mathf.Clamp(roundProgress, 0f, 100f);
    }

    public int GetRoundWins(ulong clientId)
    {
        return roundWins.TryGetValue(clientId, out int wins) ? wins : 0;
    }

    public string GetDisplayName(ulong clientId)
    {
        return displayNames.TryGetValue(clientId, out string name) ? name : $"Jugador {clientId}";
    }

    public List<RankingEntry> ServerComputeRanking()
    {
        var ranking = new List<RankingEntry>();
        if (!IsServer) return ranking;

        // A union of keys, so a player who only has a registered name still appears with 0 wins
        // and 0 progress.
        var allClients = new HashSet<ulong>();
        foreach (ulong id in roundWins.Keys) allClients.Add(id);
        foreach (ulong id in progressTotals.Keys) allClients.Add(id);
        foreach (ulong id in displayNames.Keys) allClients.Add(id);

        foreach (ulong id in allClients)
        {
            progressTotals.TryGetValue(id, out float progress);
            ranking.Add(new RankingEntry
            {
                ClientId = id,
                DisplayName = GetDisplayName(id),
                RoundWins = GetRoundWins(id),
                ProgressTotal = progress
            });
        }

        // Sorted descending by wins, then by progress. For example, A (2 wins, 150) and B (2 wins,
        // 180) put B first; full ties have no guaranteed order.
        ranking.Sort((a, b) =>
        {
            int byWins = b.RoundWins.CompareTo(a.RoundWins);
            if (byWins != 0) return byWins;
            return b.ProgressTotal.CompareTo(a.ProgressTotal);
        });

        return ranking;
    }

    public bool ServerTryGetChampion(out RankingEntry champion)
    {
        champion = default;
        if (!IsServer) return false;

        var ranking = ServerComputeRanking();
        // No champion when nobody has won a round, even if players are listed.
        if (ranking.Count == 0 || ranking[0].RoundWins == 0) return false;

        champion = ranking[0];
        return true;
    }

    public void ServerResetChampionship()
    {
        if (!IsServer) return;

        eliminations.Clear();
        roundWins.Clear();
        progressTotals.Clear();
        ResetEventLogClientRpc();
    }

    [ClientRpc]
    private void AnnounceEliminationClientRpc(ulong clientId, int round, string reason)
    {
        ClientEventLog.Add($"R{round}: Jugador {clientId} eliminado ({reason})");
        // Drops the oldest line once the log exceeds 8.
        if (ClientEventLog.Count > 8) ClientEventLog.RemoveAt(0);
    }

    [ClientRpc]
    private void ResetEventLogClientRpc()
    {
        ClientEventLog.Clear();
    }
}
