// Stand-in for the networking library: NetworkBehaviour (object id, owner, start/stop callbacks), plain; only what the plug-ins call.
using FishNet.Connection;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>-1 until spawned; the game or host may preset it before spawning.</summary>
        public int ObjectId { get; set; } = -1;

        /// <summary>The owning client; NetworkConnection.Empty (not valid) when nobody owns it.</summary>
        public NetworkConnection Owner { get; internal set; } = NetworkConnection.Empty;

        /// <summary>True when the owner is this process's own client.</summary>
        public bool IsOwner => Owner != null && Owner.IsLocalClient;

        public bool IsServerInitialized { get; internal set; }

        public bool IsClientInitialized { get; internal set; }

        public bool IsDeinitializing { get; internal set; }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        /// <summary>Starts the object on this peer's client: sets ObjectId and Owner, then calls OnStartClient.</summary>
        public void InitializeClient(int objectId, NetworkConnection owner)
        {
            ObjectId = objectId;
            Owner = owner ?? NetworkConnection.Empty;
            IsDeinitializing = false;
            IsClientInitialized = true;
            OnStartClient();
        }

        /// <summary>Despawn on this peer's client: sets IsDeinitializing and calls OnStopClient if it was started.</summary>
        public void DeinitializeClient()
        {
            IsDeinitializing = true;
            if (IsClientInitialized)
            {
                OnStopClient();
                IsClientInitialized = false;
            }
        }
    }
}
