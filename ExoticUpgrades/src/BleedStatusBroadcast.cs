/*
 * Network broadcast message that carries a single float, Duration.
 */
using FishNet.Broadcast;

namespace ExoticUpgrades
{
    internal readonly record struct BleedStatusBroadcast(float Duration) : IBroadcast;
}
