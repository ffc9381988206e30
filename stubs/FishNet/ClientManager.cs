// Stand-in for the networking library: ClientManager (own connection, broadcasts to the server), plain; only what the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Transport;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class ClientManager : MonoBehaviour
    {
        internal readonly ConcurrentQueue<Packet> Inbox = new ConcurrentQueue<Packet>();
        private readonly Dictionary<string, HandlerSet> _handlers = new Dictionary<string, HandlerSet>();
        private readonly Dictionary<int, NetworkConnection> _placeholders = new Dictionary<int, NetworkConnection>();

        internal NetworkManager NetworkManager { get; set; }

        /// <summary>The TCP link to the host; null in host mode.</summary>
        internal Link Link { get; set; }

        public bool Started { get; internal set; }

        /// <summary>This process's own client connection (IsLocalClient true).</summary>
        public NetworkConnection Connection { get; internal set; }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            Handlers<T>().Handlers.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            Handlers<T>().Handlers.Remove(handler);
        }

        /// <summary>Sends a message to the server.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] payload = Codec.Write(message);
            // A client that has not started drops the message silently here, whereas FishNet logs
            // a warning before returning.
            if (!Started)
            {
                return;
            }
            ServerManager server = NetworkManager.ServerManager;
            if (server != null)
            {
                server.Inbox.Enqueue(new Packet(PacketKind.Message, Connection, Codec.Name<T>(), channel, payload));
            }
            else
            {
                Link?.Send(Codec.Name<T>(), channel, payload);
            }
        }

        /// <summary>The own connection for the own id, the server's connection on a host, else a cached placeholder.</summary>
        public NetworkConnection GetConnection(int clientId)
        {
            if (Connection != null && Connection.ClientId == clientId)
            {
                return Connection;
            }
            ServerManager server = NetworkManager.ServerManager;
            if (server != null && server.Clients.TryGetValue(clientId, out NetworkConnection known))
            {
                return known;
            }
            if (!_placeholders.TryGetValue(clientId, out NetworkConnection placeholder))
            {
                placeholder = new NetworkConnection(clientId, false);
                _placeholders[clientId] = placeholder;
            }
            return placeholder;
        }

        internal void Drain() => Codec.Drain(Inbox, Handle);

        internal void Shutdown()
        {
            Started = false;
            Link?.Close();
            if (Connection != null)
            {
                Connection.IsValid = false;
            }
        }

        private void Handle(Packet packet)
        {
            switch (packet.Kind)
            {
                case PacketKind.Disconnected:
                    Shutdown();
                    break;
                default:
                    if (Started && _handlers.TryGetValue(packet.TypeName, out HandlerSet set))
                    {
                        set.Deliver(packet.Connection, packet.Payload, packet.Channel);
                    }
                    break;
            }
        }

        private ClientHandlerSet<T> Handlers<T>()
        {
            if (!_handlers.TryGetValue(Codec.Name<T>(), out HandlerSet set))
            {
                set = new ClientHandlerSet<T>();
                _handlers[Codec.Name<T>()] = set;
            }
            return (ClientHandlerSet<T>)set;
        }
    }
}
