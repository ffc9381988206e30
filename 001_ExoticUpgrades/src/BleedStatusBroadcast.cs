using FishNet.Broadcast;

namespace ExoticUpgrades
{
    // ---------- Networked broadcast ((FishNet.Broadcast.IBroadcast)) ----------
    internal readonly record struct BleedStatusBroadcast(float Duration) : IBroadcast;
}
