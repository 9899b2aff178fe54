// Stand-in for Unity's Netcode for GameObjects NetworkVariable: a value the server writes and every
// client (or only the owner) receives, with a change callback on each peer.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    /// <summary>
    /// Owner is accepted for the real API's sake; here a spawned variable is only written on the
    /// server, whatever this says.
    /// </summary>
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>What the runtime needs from a variable without knowing its type.</summary>
    public abstract class NetworkVariableBase
    {
        private NetworkBehaviour behaviour;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }

        internal int Index { get; private set; }
        internal bool IsDirty { get; set; }

        /// <summary>True while the owning behaviour is spawned: writes are then replicated.</summary>
        protected bool IsLive => behaviour != null && behaviour.IsSpawned;
        protected bool IsServerSide => behaviour != null && behaviour.IsServer;

        internal void Bind(NetworkBehaviour owner, int index)
        {
            behaviour = owner;
            Index = index;
            IsDirty = false;
        }

        internal bool CanBeReadBy(ulong clientId)
        {
            return ReadPerm == NetworkVariableReadPermission.Everyone || clientId == behaviour.OwnerClientId;
        }

        internal abstract void WriteValue(BinaryWriter writer);

        /// <summary>Applies a value from the server; notify fires OnValueChanged if it differs.</summary>
        internal abstract void ReadValue(BinaryReader reader, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Fires on the peer where the value changed: the server at once, clients on arrival.</summary>
        public OnValueChangedDelegate OnValueChanged;

        private T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            this.value = value;
        }

        /// <summary>
        /// Before spawn it just holds the value. Once spawned only the server may change it; an
        /// equal value does nothing, a new one fires OnValueChanged and is sent at the end of the
        /// frame.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                if (!IsLive)
                {
                    this.value = value;
                    return;
                }
                if (!IsServerSide)
                {
                    Debug.LogWarning("[Netcode] Solo el servidor puede escribir una NetworkVariable.");
                    return;
                }
                T previous = this.value;
                this.value = value;
                IsDirty = true;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void WriteValue(BinaryWriter writer)
        {
            Wire.WriteValue(writer, typeof(T), value);
        }

        internal override void ReadValue(BinaryReader reader, bool notify)
        {
            T incoming = (T)Wire.ReadValue(reader, typeof(T));
            if (EqualityComparer<T>.Default.Equals(value, incoming))
            {
                return;
            }
            T previous = value;
            value = incoming;
            if (notify)
            {
                OnValueChanged?.Invoke(previous, incoming);
            }
        }
    }
}
