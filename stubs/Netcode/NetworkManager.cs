// Stand-in for Unity's Netcode for GameObjects NetworkManager: starts a host, server or client over
// the transport, approves connections, keeps the spawned objects and the server clock, and applies
// every received message on the main thread (Update), sending changed variables in LateUpdate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Seconds of engine time since the server started.</summary>
    public readonly struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;

        public double Time { get; }
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        /// <summary>Sent by a client (the host's own included) as its approval payload.</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    /// <summary>The prefabs spawns may name, found by their NetworkObject's hash.</summary>
    public class NetworkPrefabs
    {
        private readonly List<GameObject> prefabs = new List<GameObject>();

        public bool Contains(GameObject prefab) => prefabs.Contains(prefab);

        internal void Add(GameObject prefab) => prefabs.Add(prefab);

        internal GameObject Find(uint hash) => prefabs.FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>().PrefabHash == hash);
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        /// <summary>Asked about every connection when NetworkConfig.ConnectionApproval is set.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action OnServerStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        private readonly List<NetworkClient> clientList = new List<NetworkClient>();
        private readonly List<(ulong ClientId, ConnectionApprovalResponse Response)> pendingApprovals = new List<(ulong, ConnectionApprovalResponse)>();
        private readonly SortedDictionary<ulong, NetworkObject> spawned = new SortedDictionary<ulong, NetworkObject>();
        private NetworkTransport transport;
        private ulong lastObjectId;
        private double serverStartTime;
        private double lastServerTime;
        private double lastServerTimeReceivedAt;
        private bool approvedByServer;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>Why the server refused this client, empty otherwise.</summary>
        public string DisconnectReason { get; private set; } = string.Empty;

        /// <summary>The server's clock; a client estimates it from the last value received.</summary>
        public NetworkTime ServerTime
        {
            get
            {
                if (IsServer)
                {
                    return new NetworkTime(Time.time - serverStartTime);
                }
                return new NetworkTime(IsListening ? lastServerTime + (Time.time - lastServerTimeReceivedAt) : 0d);
            }
        }

        /// <summary>Server side: the approved clients, the host's own included.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientList.Select(c => c.ClientId).ToList();
        /// <summary>
        /// On a client this list and ConnectedClients are only empty here, while Unity's
        /// NetworkManager throws NotServerException when a client reads them.
        /// </summary>
        public IReadOnlyList<NetworkClient> ConnectedClientsList => clientList.ToList();

        public bool StartServer() => StartServerSide(false);

        public bool StartHost() => StartServerSide(true);

        /// <summary>Connects in the background; approval or failure arrives in a later frame.</summary>
        public bool StartClient()
        {
            if (!CanStart())
            {
                return false;
            }
            IsClient = true;
            IsListening = true;
            LocalClientId = 0;
            approvedByServer = false;
            lastServerTime = 0d;
            lastServerTimeReceivedAt = Time.time;
            transport.StartClient();
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError("[Netcode] Un prefab de red necesita un NetworkObject.");
                return;
            }
            if (!NetworkConfig.Prefabs.Contains(prefab))
            {
                NetworkConfig.Prefabs.Add(prefab);
            }
        }

        /// <summary>Despawns every object here and closes the connections.</summary>
        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }
            foreach (NetworkObject networkObject in spawned.Values.Reverse().ToArray())
            {
                networkObject.DespawnHere(true);
            }
            transport?.Shutdown();
            transport = null;
            IsServer = false;
            IsClient = false;
            IsListening = false;
            approvedByServer = false;
            clients.Clear();
            clientList.Clear();
            pendingApprovals.Clear();
        }

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this))
            {
                Singleton = null;
            }
        }

        private void Update()
        {
            while (IsListening && transport != null && transport.TryReceive(out TransportEvent received))
            {
                Handle(received);
            }
            if (IsServer)
            {
                CheckPendingApprovals();
            }
        }

        /// <summary>Server: sends the variables changed this frame and the clock to every client.</summary>
        private void LateUpdate()
        {
            if (!IsServer)
            {
                return;
            }
            foreach (NetworkObject networkObject in spawned.Values.ToArray())
            {
                networkObject.SendDirtyVariables(this);
            }
            double now = ServerTime.Time;
            SendToClients(Wire.Build(MessageKind.Time, writer => writer.Write(now)));
        }

        private bool CanStart()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] La red ya esta iniciada.");
                return false;
            }
            transport = NetworkConfig.NetworkTransport != null ? NetworkConfig.NetworkTransport : GetComponent<NetworkTransport>();
            if (transport == null)
            {
                Debug.LogError("[Netcode] Falta el NetworkTransport en NetworkConfig.");
                return false;
            }
            DisconnectReason = string.Empty;
            lastObjectId = 0;
            return true;
        }

        private bool StartServerSide(bool host)
        {
            if (!CanStart() || !transport.StartServer())
            {
                transport = null;
                return false;
            }
            IsServer = true;
            IsClient = host;
            IsListening = true;
            LocalClientId = ServerClientId;
            serverStartTime = Time.time;
            Debug.Log($"[Netcode] {(host ? "Host" : "Servidor")} escuchando ({transport.Endpoint}).");
            if (host)
            {
                RequestApproval(ServerClientId, NetworkConfig.ConnectionData);
                if (!IsListening)
                {
                    return false;
                }
            }
            OnServerStarted?.Invoke();
            return true;
        }

        internal ulong NextObjectId() => ++lastObjectId;

        internal void Register(NetworkObject networkObject)
        {
            spawned[networkObject.NetworkObjectId] = networkObject;
            if (IsServer && networkObject.IsPlayerObject && clients.TryGetValue(networkObject.OwnerClientId, out NetworkClient client))
            {
                client.PlayerObject = networkObject;
            }
        }

        internal void Unregister(NetworkObject networkObject)
        {
            spawned.Remove(networkObject.NetworkObjectId);
            foreach (NetworkClient client in clientList)
            {
                if (ReferenceEquals(client.PlayerObject, networkObject))
                {
                    client.PlayerObject = null;
                }
            }
        }

        internal bool TryGetSpawned(ulong id, out NetworkObject networkObject) => spawned.TryGetValue(id, out networkObject);

        internal void SendToServer(byte[] message) => transport?.Send(ServerClientId, message);

        /// <summary>Server: sends to every approved remote client (not to the host's own).</summary>
        internal void SendToClients(byte[] message) => SendToClients(_ => message);

        /// <summary>Server: sends each remote client its own message; null skips that client.</summary>
        internal void SendToClients(Func<ulong, byte[]> messageFor)
        {
            foreach (NetworkClient client in clientList.ToArray())
            {
                byte[] message = client.ClientId == ServerClientId ? null : messageFor(client.ClientId);
                if (message != null)
                {
                    transport?.Send(client.ClientId, message);
                }
            }
        }
    }
}
