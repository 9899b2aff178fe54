// Stand-in for Unity's Netcode for GameObjects RPC attributes and parameters. The methods they mark
// are rewritten after compiling (stubs/Netcode/Weaver) to call NetworkBehaviour.RunRpcHere first.
using System;

namespace Unity.Netcode
{
    /// <summary>Runs on the server; by default only the owning client may call it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    /// <summary>Called on the server, runs on every client (a host runs it too).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
    }

    /// <summary>Filled in by the server when it runs a received ServerRpc; never sent.</summary>
    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }
}
