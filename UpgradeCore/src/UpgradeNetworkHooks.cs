/*
 * Harmony hooks that register UpgradeNetwork when the FishNet Server or a Player starts on a
 * client, request a snapshot for the locally owned player, and reset the network before the
 * Server's client stops.
 */
using FishNet.Object;
using HarmonyLib;

namespace UpgradeCore;

[HarmonyPatch(typeof(Server),nameof(Server.OnStartClient))]
internal static class UpgradeNetworkStartPatch
{
 private static void Postfix() => UpgradeNetwork.Register();
}

[HarmonyPatch(typeof(Player),nameof(Player.OnStartClient))]
internal static class UpgradePlayerStartPatch
{
 private static void Postfix(Player __instance)
 {
  UpgradeNetwork.Register();if (__instance.Owner.IsLocalClient) UpgradeNetwork.RequestSnapshot();
 }
}

[HarmonyPatch(typeof(Server), "OnStopClient")]
internal static class UpgradeNetworkStopPatch
{
 private static void Prefix() => UpgradeNetwork.Reset();
}
