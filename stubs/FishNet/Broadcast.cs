// Stand-in for the networking library: the broadcast marker interface and channels, plain; only what the plug-ins call.
namespace FishNet.Broadcast
{
    /// <summary>Marks a struct that can be sent as a broadcast.</summary>
    public interface IBroadcast
    {
    }
}

namespace FishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
    }
}
