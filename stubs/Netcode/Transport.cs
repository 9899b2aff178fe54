// Stand-in for Unity's Netcode for GameObjects transports: NetworkTransport and UnityTransport,
// here plain TCP with length-prefixed frames, a reader thread per connection and one queue that
// the main thread drains.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    internal enum TransportEventKind { Connected, Data, Disconnected }

    /// <summary>Something a connection reported; connection 0 is the server, seen from a client.</summary>
    internal readonly record struct TransportEvent(TransportEventKind Kind, ulong ConnectionId, byte[] Data);

    /// <summary>Moves messages between peers; NetworkManager only calls these members.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Where the session listens or connects, for log lines.</summary>
        internal abstract string Endpoint { get; }
        internal abstract bool StartServer();
        internal abstract void StartClient();
        internal abstract void Send(ulong connectionId, byte[] message);
        internal abstract bool TryReceive(out TransportEvent received);
        internal abstract void Disconnect(ulong connectionId);
        internal abstract void Shutdown();
    }

    /// <summary>
    /// The sockets of one session: a listener (server) or one outgoing connection (client). Threads
    /// only read and push events; sending and closing happen on the main thread.
    /// </summary>
    internal sealed class TcpSession
    {
        private readonly ConcurrentQueue<TransportEvent> events = new ConcurrentQueue<TransportEvent>();
        private readonly ConcurrentDictionary<ulong, TcpClient> connections = new ConcurrentDictionary<ulong, TcpClient>();
        private TcpListener listener;
        private long lastConnectionId;
        private volatile bool closed;

        public bool Listen(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            if (!OperatingSystem.IsWindows())
            {
                // Lets a restarted server bind while old connections sit in TIME_WAIT.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            try
            {
                listener.Start();
            }
            catch (SocketException exception)
            {
                Debug.LogWarning($"[Netcode] No se pudo escuchar en {address}:{port}: {exception.Message}");
                return false;
            }
            StartThread(AcceptLoop);
            return true;
        }

        /// <summary>Connects in the background; failure shows up as a Disconnected event.</summary>
        public void Connect(string host, int port)
        {
            StartThread(() =>
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(host, port);
                }
                catch (Exception)
                {
                    client.Dispose();
                    events.Enqueue(new TransportEvent(TransportEventKind.Disconnected, 0, null));
                    return;
                }
                Attach(0, client);
            });
        }

        public void Send(ulong connectionId, byte[] message)
        {
            if (!connections.TryGetValue(connectionId, out TcpClient client))
            {
                return;
            }
            byte[] frame = new byte[4 + message.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, message.Length);
            Buffer.BlockCopy(message, 0, frame, 4, message.Length);
            try
            {
                client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                // The reader thread sees the broken socket and reports the disconnect.
                client.Close();
            }
        }

        public bool TryReceive(out TransportEvent received) => events.TryDequeue(out received);

        /// <summary>
        /// Ends our side after what was already sent: the peer reads it, then closes, and the
        /// reader thread reports the disconnect.
        /// </summary>
        public void Disconnect(ulong connectionId)
        {
            if (connections.TryGetValue(connectionId, out TcpClient client))
            {
                try
                {
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                    client.Close();
                }
            }
        }

        public void Close()
        {
            closed = true;
            listener?.Stop();
            foreach (TcpClient client in connections.Values)
            {
                client.Close();
            }
            connections.Clear();
        }

        private void AcceptLoop()
        {
            while (!closed)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ulong id = (ulong)Interlocked.Increment(ref lastConnectionId);
                StartThread(() => Attach(id, client));
            }
        }

        /// <summary>Registers the connection, then reads its frames until it closes.</summary>
        private void Attach(ulong id, TcpClient client)
        {
            client.NoDelay = true;
            connections[id] = client;
            if (closed)
            {
                client.Close();
                return;
            }
            events.Enqueue(new TransportEvent(TransportEventKind.Connected, id, null));
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] data = reader.ReadBytes(length);
                    if (data.Length < length)
                    {
                        break;
                    }
                    events.Enqueue(new TransportEvent(TransportEventKind.Data, id, data));
                }
            }
            catch (Exception)
            {
                // End of stream, reset or a close from our side: all mean this connection is over.
            }
            connections.TryRemove(id, out _);
            client.Close();
            events.Enqueue(new TransportEvent(TransportEventKind.Disconnected, id, null));
        }

        private static void StartThread(ThreadStart body)
        {
            new Thread(body) { IsBackground = true, Name = "Netcode TCP" }.Start();
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// The transport component src/ configures. Servers listen on listenAddress (or address) and
    /// port; clients connect to address and port.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        private string address = "127.0.0.1";
        private ushort port = 7777;
        private string listenAddress;
        private string endpoint;
        private TcpSession session;

        /// <summary>Accepted for the real transport's sake; this one always speaks plain TCP.</summary>
        public bool UseWebSockets { get; set; }

        public void SetConnectionData(string address, ushort port, string listenAddress = null)
        {
            this.address = address;
            this.port = port;
            this.listenAddress = listenAddress;
        }

        internal override string Endpoint => endpoint;

        internal override bool StartServer()
        {
            string bindText = string.IsNullOrEmpty(listenAddress) ? address : listenAddress;
            IPAddress bindAddress = IPAddress.TryParse(bindText, out IPAddress parsed) ? parsed : IPAddress.Any;
            endpoint = bindAddress + ":" + port;
            session = new TcpSession();
            if (!session.Listen(bindAddress, port))
            {
                session = null;
                return false;
            }
            return true;
        }

        internal override void StartClient()
        {
            endpoint = address + ":" + port;
            session = new TcpSession();
            session.Connect(address, port);
        }

        internal override void Send(ulong connectionId, byte[] message) => session?.Send(connectionId, message);

        internal override bool TryReceive(out TransportEvent received)
        {
            received = default;
            return session != null && session.TryReceive(out received);
        }

        internal override void Disconnect(ulong connectionId) => session?.Disconnect(connectionId);

        internal override void Shutdown()
        {
            session?.Close();
            session = null;
        }
    }
}
