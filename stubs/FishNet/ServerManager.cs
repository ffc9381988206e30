// Stand-in for the networking library: ServerManager (clients, broadcasts, spawning, TCP listening), plain; only what the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Transport;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class ServerManager : MonoBehaviour
    {
        internal readonly ConcurrentQueue<Packet> Inbox = new ConcurrentQueue<Packet>();
        private readonly Dictionary<string, HandlerSet> _handlers = new Dictionary<string, HandlerSet>();
        private TcpListener _listener;
        private int _nextClientId = 1;
        private int _nextObjectId = 1;

        internal NetworkManager NetworkManager { get; set; }

        public bool Started { get; internal set; }

        /// <summary>Connected clients by ClientId (the host's own client is 0).</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        /// <summary>Raised on the game thread when a remote (TCP) client has disconnected.</summary>
        public event Action<NetworkConnection> ClientDisconnected;

        /// <summary>
        /// requireAuthentication is ignored, so every valid connection reaches the handlers,
        /// whereas FishNet drops such broadcasts from clients that have not authenticated.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            Handlers<T>().Handlers.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            Handlers<T>().Handlers.Remove(handler);
        }

        /// <summary>Sends a message to one client.</summary>
        public void Broadcast<T>(NetworkConnection conn, T message, bool requireAuthentication = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            // requireAuthentication is ignored here too, whereas FishNet skips clients that have
            // not authenticated.
            byte[] payload = Codec.Write(message);
            Send(conn, Codec.Name<T>(), payload, channel);
        }

        /// <summary>Sends a message to every client.</summary>
        public void Broadcast<T>(T message, bool requireAuthentication = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            byte[] payload = Codec.Write(message);
            foreach (NetworkConnection conn in new List<NetworkConnection>(Clients.Values))
            {
                Send(conn, Codec.Name<T>(), payload, channel);
            }
        }

        /// <summary>Gives the object the next ObjectId (or keeps a preset one), sets its owner and starts it on the server.</summary>
        public void Spawn(NetworkBehaviour nb, NetworkConnection owner = null)
        {
            // Spawning only sets the id, owner and flags on this peer and sends nothing to
            // clients, unlike FishNet, which replicates the spawn to observers.
            if (nb.ObjectId < 0)
            {
                nb.ObjectId = _nextObjectId++;
            }
            else if (nb.ObjectId >= _nextObjectId)
            {
                _nextObjectId = nb.ObjectId + 1;
            }
            nb.Owner = owner ?? NetworkConnection.Empty;
            nb.IsDeinitializing = false;
            nb.IsServerInitialized = true;
        }

        /// <summary>Marks the object deinitializing, stops it on this peer's client (if started there) and on the server.</summary>
        public void Despawn(NetworkBehaviour nb)
        {
            // Nothing reaches remote clients here either, whereas FishNet sends the despawn to
            // observers.
            nb.DeinitializeClient();
            nb.IsServerInitialized = false;
        }

        internal int Listen(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            TcpListener listener = _listener;
            var thread = new Thread(() => Accept(listener));
            thread.IsBackground = true;
            thread.Name = "Network accept";
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal void Drain() => Codec.Drain(Inbox, Handle);

        internal void Shutdown()
        {
            Started = false;
            _listener?.Stop();
            foreach (NetworkConnection conn in Clients.Values)
            {
                conn.Link?.Close();
                conn.IsValid = false;
            }
            Clients.Clear();
        }

        private void Accept(TcpListener listener)
        {
            while (true)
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
                var link = new Link(client);
                var conn = new NetworkConnection(Interlocked.Increment(ref _nextClientId) - 1, false) { Link = link };
                var handshake = new Writer();
                handshake.WriteInt32(conn.ClientId);
                link.Send(Link.HandshakeType, Channel.Reliable, handshake.ToArray());
                Inbox.Enqueue(new Packet(PacketKind.Connected, conn, null, Channel.Reliable, null));
                link.StartReading(conn, Inbox);
            }
        }

        private void Handle(Packet packet)
        {
            NetworkConnection conn = packet.Connection;
            switch (packet.Kind)
            {
                case PacketKind.Connected:
                    Clients[conn.ClientId] = conn;
                    break;
                case PacketKind.Disconnected:
                    conn.Link?.Close();
                    conn.IsValid = false;
                    if (Clients.Remove(conn.ClientId))
                    {
                        ClientDisconnected?.Invoke(conn);
                    }
                    break;
                default:
                    if (conn.IsValid && _handlers.TryGetValue(packet.TypeName, out HandlerSet set))
                    {
                        set.Deliver(conn, packet.Payload, packet.Channel);
                    }
                    break;
            }
        }

        private void Send(NetworkConnection conn, string typeName, byte[] payload, Channel channel)
        {
            // A stopped server drops the message silently here, whereas FishNet logs a warning
            // when the server is not active.
            if (!Started || conn == null || !conn.IsValid)
            {
                return;
            }
            ClientManager localClient = NetworkManager.ClientManager;
            if (conn.IsLocalClient && localClient != null)
            {
                localClient.Inbox.Enqueue(new Packet(PacketKind.Message, conn, typeName, channel, payload));
            }
            else
            {
                conn.Link?.Send(typeName, channel, payload);
            }
        }

        private ServerHandlerSet<T> Handlers<T>()
        {
            if (!_handlers.TryGetValue(Codec.Name<T>(), out HandlerSet set))
            {
                set = new ServerHandlerSet<T>();
                _handlers[Codec.Name<T>()] = set;
            }
            return (ServerHandlerSet<T>)set;
        }
    }
}
