// Stand-in for the networking library: InstanceFinder, plain; only what the plug-ins call.
using FishNet.Managing;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The running NetworkManager, or null.</summary>
        public static NetworkManager NetworkManager => NetworkManager.Current != null ? NetworkManager.Current : null;

        /// <summary>Null on a pure client or when nothing runs.</summary>
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;

        /// <summary>Null when nothing runs.</summary>
        public static ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;

        public static bool IsServerStarted => ServerManager != null && ServerManager.Started;
    }
}
