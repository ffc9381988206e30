// Stand-in for the networking library: NetworkManager (starting host or client; draining queues each frame), plain; only what the plug-ins call.
using System;
using System.Net;
using System.Net.Sockets;
using FishNet.Connection;
using FishNet.Managing.Transport;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Current { get; private set; }

        /// <summary>Null on a pure client.</summary>
        public ServerManager ServerManager { get; private set; }

        public ClientManager ClientManager { get; private set; }

        /// <summary>Server plus a local client (ClientId 0) in this process.</summary>
        public static NetworkManager StartHost()
        {
            NetworkManager manager = Create("NetworkManager (host)", true);
            var local = new NetworkConnection(0, true);
            manager.ServerManager.Clients[0] = local;
            manager.StartLocalClient(local, null);
            return manager;
        }

        /// <summary>Joins a host over TCP on the loopback address; returns once the host assigned this client's id.</summary>
        public static NetworkManager StartClient(string address, int port)
        {
            IPAddress ip = address == "localhost" ? IPAddress.Loopback : IPAddress.Parse(address);
            // Only loopback addresses pass, and the call blocks until the host's handshake
            // arrives, whereas FishNet's client connects through its configured transport and
            // finishes asynchronously.
            if (!IPAddress.IsLoopback(ip))
            {
                throw new ArgumentException("Only the loopback address is supported.", nameof(address));
            }
            var tcp = new TcpClient(ip.AddressFamily);
            tcp.Connect(ip, port);
            var link = new Link(tcp);
            Packet? handshake = link.Receive(NetworkConnection.Empty);
            if (handshake is not Packet packet || packet.TypeName != Link.HandshakeType)
            {
                link.Close();
                throw new InvalidOperationException("The host did not send a handshake.");
            }
            int clientId = new Reader(packet.Payload).ReadInt32();
            NetworkManager manager = Create("NetworkManager (client)", false);
            manager.StartLocalClient(new NetworkConnection(clientId, true), link);
            return manager;
        }

        /// <summary>Stops the running peer: closes its sockets and destroys its GameObject.</summary>
        public static void Stop()
        {
            NetworkManager manager = Current;
            Current = null;
            if (manager == null)
            {
                return;
            }
            manager.Shutdown();
            UnityEngine.Object.Destroy(manager.gameObject);
        }

        /// <summary>Accepts TCP clients on the loopback address (port 0 picks a free one); returns the port.</summary>
        public int Listen(int port)
        {
            if (ServerManager == null)
            {
                throw new InvalidOperationException("Only a server can listen.");
            }
            return ServerManager.Listen(port);
        }

        private static NetworkManager Create(string name, bool server)
        {
            Stop();
            var gameObject = new GameObject(name);
            NetworkManager manager = gameObject.AddComponent<NetworkManager>();
            // A client-only peer gets no ServerManager component, so ServerManager stays null,
            // whereas a FishNet NetworkManager always has one.
            if (server)
            {
                manager.ServerManager = gameObject.AddComponent<ServerManager>();
                manager.ServerManager.NetworkManager = manager;
                manager.ServerManager.Started = true;
            }
            manager.ClientManager = gameObject.AddComponent<ClientManager>();
            manager.ClientManager.NetworkManager = manager;
            Current = manager;
            return manager;
        }

        private void StartLocalClient(NetworkConnection connection, Link link)
        {
            ClientManager.Connection = connection;
            ClientManager.Link = link;
            ClientManager.Started = true;
            link?.StartReading(connection, ClientManager.Inbox);
        }

        private void Shutdown()
        {
            ServerManager?.Shutdown();
            ClientManager?.Shutdown();
        }

        private void Update()
        {
            ServerManager?.Drain();
            ClientManager?.Drain();
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
