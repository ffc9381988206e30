using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExoticUpgrades;
using FishNet.Connection;
using UnityEngine;
using UpgradeCore;
using Xunit;

namespace Tests;

/// <summary>Shared steps of the exotic-upgrade tests (T-exotic).</summary>
internal static class Exotic
{
    private static ulong _nextSteamId = 76561190000700000UL;
    private static int _nextClientId = 700;

    public static ConfigFile Config => Chainloader.PluginInfos["LanvoRo.ExoticUpgrades"].Instance.Config;

    /// <summary>
    /// A hosted game whose player has an account of its own, so no upgrade, selection or migration state of
    /// another test applies; the legacy (global) upgrade context is active and friendly fire is off.
    /// </summary>
    public static Player Start()
    {
        var player = Hosted.Start();
        player.SteamID = ++_nextSteamId;
        UpgradeApi.Contexts.Activate(UpgradeContexts.LegacyContextId);
        GameHost.FriendlyFire(false);
        return player;
    }

    public static UpgradeTarget Target(Player player, string item) =>
        UpgradeTarget.ForItemModel(player, GameInfo.FindModel(item));

    /// <summary>Grants the upgrades on the item model, gives the local player that item and holds it.</summary>
    public static Item Hold(Player player, string item, params ExoticUpgrade[] upgrades)
    {
        foreach (var upgrade in upgrades)
            Assert.True(UpgradeApi.State.Grant(Target(player, item), upgrade.Id));
        GameHost.Give(player, item);
        return GameHost.Hold(item);
    }

    /// <summary>A second player on a connection of its own, as the host makes one for a joining client.</summary>
    public static Player SpawnOther(Vector3 position)
    {
        var other = GameNet.SpawnPlayer(new NetworkConnection(++_nextClientId, false), "Other", ++_nextSteamId);
        other.Transform.position = position;
        return other;
    }

    /// <summary>Sets a setting of the plug-in; disposing puts the old value back.</summary>
    public static IDisposable Set<T>(string section, string key, T value)
    {
        var entry = Config.Bind(section, key, value);
        var old = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = old);
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
