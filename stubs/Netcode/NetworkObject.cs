// Stand-in for Unity's Netcode for GameObjects NetworkObject: spawns an instance of a registered
// prefab on every peer, keeps its id and owner, and despawns it everywhere.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Tracks a spawned object's id, owner and player flag, and carries it between the server and
    /// its clients. On the server, Spawn or SpawnAsPlayerObject registers it with the manager under
    /// a new id, sends each client a spawn message built for it by BuildSpawnMessage, then runs
    /// every behaviour's OnNetworkSpawn. ClientSpawn reads that message in the same field order,
    /// instantiates the prefab found by its hash, and reads one flag per variable, followed by the
    /// value when the flag is set. Register numbers behaviours in GetComponents order, so the
    /// server and client copies must hold the same behaviours in the same order. A callback that
    /// throws is logged and does not stop the others.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Identifies the prefab on every peer; NetworkRuntimePrefabs sets it by reflection.</summary>
        [SerializeField]
        private uint GlobalObjectIdHash = 0;

        private List<NetworkBehaviour> behaviours = new List<NetworkBehaviour>();

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }

        internal uint PrefabHash => GlobalObjectIdHash;

        /// <summary>Server: spawns this object, owned by the server, on every peer.</summary>
        public void Spawn()
        {
            ServerSpawn(NetworkManager.ServerClientId, false);
        }

        /// <summary>Server: spawns this object as the given client's player object.</summary>
        public void SpawnAsPlayerObject(ulong clientId)
        {
            ServerSpawn(clientId, true);
        }

        /// <summary>Server: runs OnNetworkDespawn and removes the object on every peer.</summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!IsSpawned || manager == null || !manager.IsServer)
            {
                // Off the server this only logs a warning and returns, where Unity's Netcode
                // throws NotServerException.
                Debug.LogWarning($"[Netcode] Solo el servidor puede quitar de la red {name}.");
                return;
            }
            ulong id = NetworkObjectId;
            manager.SendToClients(Wire.Build(MessageKind.Despawn, writer => writer.Write(id)));
            DespawnHere(destroy);
        }

        private void ServerSpawn(ulong ownerClientId, bool playerObject)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                // Spawning off the server logs an error and returns here, unlike Unity's Netcode,
                // which throws NotServerException.
                Debug.LogError($"[Netcode] Solo el servidor puede poner en red {name}.");
                return;
            }
            if (IsSpawned)
            {
                Debug.LogWarning($"[Netcode] {name} ya esta en red.");
                return;
            }
            Register(manager, manager.NextObjectId(), ownerClientId, playerObject);
            manager.SendToClients(BuildSpawnMessage);
            RunOnNetworkSpawn();
        }

        /// <summary>
        /// Client: instantiates the registered prefab with the sent hash at the sent pose, activates
        /// it, applies the variable values and ids, then runs OnNetworkSpawn.
        /// </summary>
        internal static void ClientSpawn(NetworkManager manager, BinaryReader reader)
        {
            uint hash = reader.ReadUInt32();
            ulong id = reader.ReadUInt64();
            ulong owner = reader.ReadUInt64();
            bool playerObject = reader.ReadBoolean();
            Vector3 position = (Vector3)Wire.ReadValue(reader, typeof(Vector3));
            Quaternion rotation = (Quaternion)Wire.ReadValue(reader, typeof(Quaternion));
            GameObject prefab = manager.NetworkConfig.Prefabs.Find(hash);
            if (prefab == null)
            {
                Debug.LogError($"[Netcode] No hay prefab registrado con hash {hash} (objeto {id}).");
                return;
            }
            if (manager.TryGetSpawned(id, out _))
            {
                return;
            }

            GameObject instance = Instantiate(prefab, position, rotation);
            instance.SetActive(true);
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            networkObject.Register(manager, id, owner, playerObject);
            foreach (NetworkBehaviour behaviour in networkObject.behaviours)
            {
                foreach (NetworkVariableBase variable in behaviour.Variables)
                {
                    if (reader.ReadBoolean())
                    {
                        variable.ReadValue(reader, false);
                    }
                }
            }
            networkObject.RunOnNetworkSpawn();
        }

        internal NetworkBehaviour Behaviour(int index)
        {
            return index >= 0 && index < behaviours.Count ? behaviours[index] : null;
        }

        /// <summary>Runs OnNetworkDespawn and forgets the object here, sending nothing.</summary>
        internal void DespawnHere(bool destroy)
        {
            if (!IsSpawned)
            {
                return;
            }
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                Run(behaviour.OnNetworkDespawn);
            }
            IsSpawned = false;
            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.Unregister(this);
            }
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>Server: sends the variables changed since the last call to the clients that may read them.</summary>
        internal void SendDirtyVariables(NetworkManager manager)
        {
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                foreach (NetworkVariableBase variable in behaviour.Variables)
                {
                    if (!variable.IsDirty)
                    {
                        continue;
                    }
                    variable.IsDirty = false;
                    byte[] message = Wire.Build(MessageKind.Variable, writer =>
                    {
                        writer.Write(NetworkObjectId);
                        writer.Write(behaviour.BehaviourIndex);
                        writer.Write(variable.Index);
                        variable.WriteValue(writer);
                    });
                    manager.SendToClients(clientId => variable.CanBeReadBy(clientId) ? message : null);
                }
            }
        }

        /// <summary>The spawn as one client sees it: variables it may not read are left out.</summary>
        internal byte[] BuildSpawnMessage(ulong clientId)
        {
            return Wire.Build(MessageKind.Spawn, writer =>
            {
                writer.Write(GlobalObjectIdHash);
                writer.Write(NetworkObjectId);
                writer.Write(OwnerClientId);
                writer.Write(IsPlayerObject);
                Wire.WriteValue(writer, typeof(Vector3), transform.position);
                Wire.WriteValue(writer, typeof(Quaternion), transform.rotation);
                foreach (NetworkBehaviour behaviour in behaviours)
                {
                    foreach (NetworkVariableBase variable in behaviour.Variables)
                    {
                        bool readable = variable.CanBeReadBy(clientId);
                        writer.Write(readable);
                        if (readable)
                        {
                            variable.WriteValue(writer);
                        }
                    }
                }
            });
        }

        private void Register(NetworkManager manager, ulong id, ulong owner, bool playerObject)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsPlayerObject = playerObject;
            IsSpawned = true;
            behaviours = new List<NetworkBehaviour>(GetComponents<NetworkBehaviour>());
            for (int i = 0; i < behaviours.Count; i++)
            {
                behaviours[i].Bind(i);
            }
            manager.Register(this);
        }

        private void RunOnNetworkSpawn()
        {
            foreach (NetworkBehaviour behaviour in behaviours.ToArray())
            {
                Run(behaviour.OnNetworkSpawn);
            }
        }

        private static void Run(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>Destroying a spawned object despawns it (everywhere, when this is the server).</summary>
        private void OnDestroy()
        {
            if (!IsSpawned)
            {
                return;
            }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.IsServer)
            {
                Despawn(false);
            }
            else
            {
                DespawnHere(false);
            }
        }
    }
}
