// Stand-in for Unity's Netcode for GameObjects NetworkManager, second part: connection approval,
// connects and disconnects, and what each received message does.
using System;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        /// <summary>Left Pending, it is checked again every frame until the callback's code clears it.</summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>Accepted and ignored: scripts spawn their own player objects.</summary>
            public bool CreatePlayerObject;
            public string Reason;
            /// <summary>
            /// A pending response never times out here; Unity's NetworkManager disconnects a client
            /// whose approval is not finished within NetworkConfig.ClientConnectionBufferTimeout.
            /// </summary>
            public bool Pending;
        }

        private void Handle(TransportEvent received)
        {
            switch (received.Kind)
            {
                case TransportEventKind.Connected:
                    if (!IsServer)
                    {
                        byte[] payload = NetworkConfig.ConnectionData ?? Array.Empty<byte>();
                        SendToServer(Wire.Build(MessageKind.ConnectRequest, writer =>
                        {
                            writer.Write(payload.Length);
                            writer.Write(payload);
                        }));
                    }
                    break;
                case TransportEventKind.Disconnected:
                    if (IsServer)
                    {
                        HandleClientGone(received.ConnectionId);
                    }
                    else
                    {
                        HandleServerGone();
                    }
                    break;
                default:
                    HandleMessage(received.ConnectionId, received.Data);
                    break;
            }
        }

        private void HandleMessage(ulong senderId, byte[] data)
        {
            try
            {
                using BinaryReader reader = new BinaryReader(new MemoryStream(data));
                MessageKind kind = (MessageKind)reader.ReadByte();
                if (IsServer)
                {
                    HandleServerMessage(senderId, kind, reader);
                }
                else
                {
                    HandleClientMessage(kind, reader);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void HandleServerMessage(ulong senderId, MessageKind kind, BinaryReader reader)
        {
            if (kind == MessageKind.ConnectRequest)
            {
                if (!clients.ContainsKey(senderId) && !pendingApprovals.Exists(p => p.ClientId == senderId))
                {
                    RequestApproval(senderId, reader.ReadBytes(reader.ReadInt32()));
                }
            }
            else if (kind == MessageKind.ServerRpc && clients.ContainsKey(senderId))
            {
                ReceiveRpc(true, reader, senderId);
            }
        }

        private void HandleClientMessage(MessageKind kind, BinaryReader reader)
        {
            switch (kind)
            {
                case MessageKind.Approved:
                    LocalClientId = reader.ReadUInt64();
                    SetServerTime(reader.ReadDouble());
                    approvedByServer = true;
                    break;
                case MessageKind.Synced:
                    Debug.Log($"[Netcode] Conectado como cliente {LocalClientId}.");
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case MessageKind.Rejected:
                    DisconnectReason = reader.ReadString();
                    Debug.LogWarning("[Netcode] Conexion rechazada: " + DisconnectReason);
                    StopAndNotify(LocalClientId);
                    break;
                case MessageKind.Spawn:
                    NetworkObject.ClientSpawn(this, reader);
                    break;
                case MessageKind.Despawn:
                    if (spawned.TryGetValue(reader.ReadUInt64(), out NetworkObject gone))
                    {
                        gone.DespawnHere(true);
                    }
                    break;
                case MessageKind.Variable:
                    ReceiveVariable(reader);
                    break;
                case MessageKind.ClientRpc:
                    ReceiveRpc(false, reader, ServerClientId);
                    break;
                case MessageKind.Time:
                    SetServerTime(reader.ReadDouble());
                    break;
            }
        }

        private void ReceiveVariable(BinaryReader reader)
        {
            NetworkBehaviour behaviour = FindBehaviour(reader);
            int index = reader.ReadInt32();
            if (behaviour != null && index >= 0 && index < behaviour.Variables.Count)
            {
                behaviour.Variables[index].ReadValue(reader, true);
            }
        }

        private void ReceiveRpc(bool serverRpc, BinaryReader reader, ulong senderId)
        {
            NetworkBehaviour behaviour = FindBehaviour(reader);
            string method = reader.ReadString();
            if (behaviour != null)
            {
                behaviour.ReceiveRpc(serverRpc, method, reader, senderId);
            }
        }

        /// <summary>Reads an object id and a behaviour index; null when that object is not spawned here.</summary>
        private NetworkBehaviour FindBehaviour(BinaryReader reader)
        {
            ulong objectId = reader.ReadUInt64();
            int behaviourIndex = reader.ReadInt32();
            return spawned.TryGetValue(objectId, out NetworkObject networkObject) ? networkObject.Behaviour(behaviourIndex) : null;
        }

        private void SetServerTime(double serverTime)
        {
            lastServerTime = serverTime;
            lastServerTimeReceivedAt = Time.time;
        }

        /// <summary>Asks the approval callback about a connection, then settles it unless left pending.</summary>
        private void RequestApproval(ulong clientId, byte[] payload)
        {
            ConnectionApprovalResponse response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                try
                {
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    response.Approved = false;
                    response.Pending = false;
                }
            }
            else
            {
                response.Approved = true;
            }
            pendingApprovals.Add((clientId, response));
            CheckPendingApprovals();
        }

        private void CheckPendingApprovals()
        {
            foreach ((ulong clientId, ConnectionApprovalResponse response) in pendingApprovals.ToArray())
            {
                if (response.Pending || !IsListening)
                {
                    continue;
                }
                pendingApprovals.Remove((clientId, response));
                if (response.Approved)
                {
                    Accept(clientId);
                }
                else
                {
                    Refuse(clientId, response.Reason ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Adds the client, sends it its id, the clock and every spawned object, then raises
        /// OnClientConnectedCallback here (the client raises it once all of that arrived).
        /// </summary>
        private void Accept(ulong clientId)
        {
            NetworkClient client = new NetworkClient { ClientId = clientId };
            clients[clientId] = client;
            clientList.Add(client);
            if (clientId != ServerClientId)
            {
                double now = ServerTime.Time;
                transport.Send(clientId, Wire.Build(MessageKind.Approved, writer =>
                {
                    writer.Write(clientId);
                    writer.Write(now);
                }));
                foreach (NetworkObject networkObject in spawned.Values)
                {
                    transport.Send(clientId, networkObject.BuildSpawnMessage(clientId));
                }
                transport.Send(clientId, Wire.Build(MessageKind.Synced, null));
            }
            Debug.Log($"[Netcode] Cliente {clientId} conectado.");
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Sends the reason and closes the connection; a refused host stops altogether.</summary>
        private void Refuse(ulong clientId, string reason)
        {
            Debug.LogWarning($"[Netcode] Cliente {clientId} rechazado: {reason}");
            if (clientId == ServerClientId)
            {
                DisconnectReason = reason;
                StopAndNotify(ServerClientId);
                return;
            }
            transport.Send(clientId, Wire.Build(MessageKind.Rejected, writer => writer.Write(reason)));
            transport.Disconnect(clientId);
        }

        /// <summary>Server: a connection closed; an approved client is removed and its player object despawned.</summary>
        private void HandleClientGone(ulong clientId)
        {
            pendingApprovals.RemoveAll(p => p.ClientId == clientId);
            if (!clients.TryGetValue(clientId, out NetworkClient client))
            {
                return;
            }
            clients.Remove(clientId);
            clientList.Remove(client);
            Debug.Log($"[Netcode] Cliente {clientId} desconectado.");
            OnClientDisconnectCallback?.Invoke(clientId);
            if (client.PlayerObject != null && client.PlayerObject.IsSpawned)
            {
                client.PlayerObject.Despawn();
            }
        }

        /// <summary>Client: the connection to the server failed or closed.</summary>
        private void HandleServerGone()
        {
            if (approvedByServer)
            {
                Debug.LogWarning("[Netcode] Desconectado del servidor.");
            }
            else
            {
                Debug.LogWarning($"[Netcode] No se pudo conectar con el servidor {transport.Endpoint}.");
            }
            StopAndNotify(LocalClientId);
        }

        private void StopAndNotify(ulong clientId)
        {
            Shutdown();
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }
}
