// Stand-in for the networking library: NetworkConnection, plain; only what the plug-ins call.
namespace FishNet.Connection
{
    /// <summary>One client as seen by the server, or a client id as seen by a client. Equal by reference.</summary>
    public class NetworkConnection
    {
        /// <summary>The owner of objects that nobody owns: ClientId -1, not valid.</summary>
        public static readonly NetworkConnection Empty = new NetworkConnection(-1, false) { IsValid = false };

        public NetworkConnection(int clientId, bool isLocalClient)
        {
            ClientId = clientId;
            IsLocalClient = isLocalClient;
            IsValid = true;
        }

        public int ClientId { get; }
        public bool IsValid { get; internal set; }
        /// <summary>Every connection here is authenticated while it is valid.</summary>
        public bool IsAuthenticated => IsValid;
        /// <summary>True for the connection of this process's own client.</summary>
        public bool IsLocalClient { get; }

        /// <summary>The TCP link of a remote client (server side), null otherwise.</summary>
        internal Managing.Transport.Link Link { get; set; }
    }
}
