/*
 * Carries upgrade state between a FishNet server and its clients through five custom broadcasts,
 * each with a hand-written serializer that Initialize installs. Clients ask for a snapshot, send a
 * one-time legacy import and request enable toggles. The server checks each request against the
 * authenticated connection and the Player that connection owns before it changes UpgradeApi.State.
 * Records go back only to the connection of the player they belong to. Initialize must run before
 * any message is sent or read, and Register before any handler can fire. Reset removes the
 * handlers and clears the flags, so a later Register attaches them again.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UpgradeCore;

/// <summary>Small owner/server-authoritative message protocol.</summary>
internal static class UpgradeNetwork
{
    /// <summary>
    /// Limit on legacy entries, used in three places: the sender throws above it, ReadLegacy stops
    /// decoding at one more than it, and OnServerLegacy drops any message above it.
    /// </summary>
    private const int MaximumLegacyEntries = 128;
    /// <summary>
    /// The handlers are kept in static fields so that RegisterBroadcast and UnregisterBroadcast
    /// always receive the same delegate instances.
    /// </summary>
    private static readonly Action<UpgradeRecordBroadcast, Channel> ClientRecordHandler = OnClientRecord;
    private static readonly Action<UpgradeSnapshotStartBroadcast, Channel> ClientSnapshotHandler = OnClientSnapshot;
    private static readonly Action<NetworkConnection, UpgradeSnapshotRequestBroadcast, Channel>
        ServerSnapshotHandler = OnServerSnapshot;
    private static readonly Action<NetworkConnection, LegacyImportBroadcast, Channel>
        ServerLegacyHandler = OnServerLegacy;
    private static readonly Action<NetworkConnection, SetUpgradeEnabledBroadcast, Channel>
        ServerEnabledHandler = OnServerEnabled;
    /// <summary>
    /// These flags guard Register, so calling it again adds no duplicate handlers.
    /// </summary>
    private static bool _clientRegistered;
    private static bool _serverRegistered;

    /// <summary>
    /// Client handlers check this to ignore their own messages on a process that also runs the
    /// server.
    /// </summary>
    internal static bool IsServer => Server.Instance && Server.Instance.IsServerInitialized;

    /// <summary>
    /// Installs FishNet's custom serializers for every message type; this must run before any of
    /// them is broadcast or received.
    /// </summary>
    internal static void Initialize()
    {
        // Each writer and its reader must keep the same field order, or every later field is
        // misread.
        GenericWriter<UpgradeRecordBroadcast>.SetWrite((writer, message) => WriteRecord(writer, message.Record));
        GenericReader<UpgradeRecordBroadcast>.SetRead(reader => new UpgradeRecordBroadcast(ReadRecord(reader)));

        // The snapshot request has no payload, so nothing is written and the reader returns the
        // default value.
        GenericWriter<UpgradeSnapshotRequestBroadcast>.SetWrite((_, _) => { });
        GenericReader<UpgradeSnapshotRequestBroadcast>.SetRead(_ => default);

        GenericWriter<UpgradeSnapshotStartBroadcast>.SetWrite((writer, message) =>
            writer.WriteString(message.ActiveContextId));
        GenericReader<UpgradeSnapshotStartBroadcast>.SetRead(reader =>
            new UpgradeSnapshotStartBroadcast(reader.ReadStringAllocated()));

        GenericWriter<LegacyImportBroadcast>.SetWrite(WriteLegacy);
        GenericReader<LegacyImportBroadcast>.SetRead(ReadLegacy);
        GenericWriter<SetUpgradeEnabledBroadcast>.SetWrite(WriteEnabled);
        GenericReader<SetUpgradeEnabledBroadcast>.SetRead(ReadEnabled);
    }

    /// <summary>
    /// Client and server sides register independently, each only once and only when its manager
    /// exists, so an early call can simply be repeated later, as RequestSnapshot does.
    /// </summary>
    internal static void Register()
    {
        if (!_clientRegistered && InstanceFinder.ClientManager)
        {
            InstanceFinder.ClientManager.RegisterBroadcast<UpgradeRecordBroadcast>(ClientRecordHandler);
            InstanceFinder.ClientManager.RegisterBroadcast<UpgradeSnapshotStartBroadcast>(ClientSnapshotHandler);
            _clientRegistered = true;
        }

        if (!_serverRegistered && InstanceFinder.ServerManager)
        {
            // These are registered with requireAuthentication, and the handlers also check
            // IsAuthenticated themselves.
            InstanceFinder.ServerManager
                .RegisterBroadcast<UpgradeSnapshotRequestBroadcast>(ServerSnapshotHandler, requireAuthentication: true);
            InstanceFinder.ServerManager
                .RegisterBroadcast<LegacyImportBroadcast>(ServerLegacyHandler, requireAuthentication: true);
            InstanceFinder.ServerManager
                .RegisterBroadcast<SetUpgradeEnabledBroadcast>(ServerEnabledHandler, requireAuthentication: true);
            _serverRegistered = true;
        }
    }

    /// <summary>
    /// Unregisters only what was registered, and only while that manager still exists. Both flags
    /// are cleared either way, so the next Register starts fresh.
    /// </summary>
    internal static void Reset()
    {
        if (_clientRegistered && InstanceFinder.ClientManager)
        {
            InstanceFinder.ClientManager.UnregisterBroadcast<UpgradeRecordBroadcast>(ClientRecordHandler);
            InstanceFinder.ClientManager.UnregisterBroadcast<UpgradeSnapshotStartBroadcast>(ClientSnapshotHandler);
        }

        if (_serverRegistered && InstanceFinder.ServerManager)
        {
            InstanceFinder.ServerManager
                .UnregisterBroadcast<UpgradeSnapshotRequestBroadcast>(ServerSnapshotHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast<LegacyImportBroadcast>(ServerLegacyHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast<SetUpgradeEnabledBroadcast>(ServerEnabledHandler);
        }

        _clientRegistered = false;
        _serverRegistered = false;
    }

    internal static void RequestSnapshot()
    {
        // Registering first makes sure the client handlers are in place before the snapshot
        // replies arrive.
        Register();
        if (InstanceFinder.ClientManager)
            InstanceFinder.ClientManager.Broadcast(new UpgradeSnapshotRequestBroadcast());
    }

    internal static void RequestLegacyImport(Player player, IReadOnlyCollection<LegacyUpgrade> upgrades)
    {
        // Only the local owner of a live player sends an import.
        if (!player || !player.Owner.IsLocalClient || !InstanceFinder.ClientManager) return;
        // More than 128 entries throws here, because the server would silently drop the whole
        // import.
        if (upgrades.Count > MaximumLegacyEntries)
            throw new ArgumentOutOfRangeException(nameof(upgrades));
        InstanceFinder.ClientManager.Broadcast(
            new LegacyImportBroadcast(player.ObjectId, new List<LegacyUpgrade>(upgrades).ToArray()));
    }

    internal static void RequestSetEnabled(
        string contextId, Player player, UpgradeTarget target, string upgradeId, bool enabled)
    {
        // The target must belong to the caller's own player. On the server the state changes
        // directly; elsewhere the request is sent with the scope as a byte.
        if (!player || !player.Owner.IsLocalClient || target.PlayerId != player.SteamID) return;
        if (IsServer) UpgradeApi.State.SetEnabled(contextId, target, upgradeId, enabled);
        else if (InstanceFinder.ClientManager)
            InstanceFinder.ClientManager.Broadcast(new SetUpgradeEnabledBroadcast(
                player.ObjectId, contextId, (byte)target.Scope, target.SubjectId, upgradeId, enabled));
    }

    /// <summary>
    /// A record goes only to the authenticated owner connection of the player whose SteamID,
    /// formatted with invariant culture, equals record.PlayerId; no other client receives it.
    /// </summary>
    internal static void Broadcast(UpgradeStateRecord record)
    {
        if (!IsServer || !InstanceFinder.ServerManager) return;
        foreach (Player player in PlayerManager.Players)
        {
            if (!player || record.PlayerId !=
                player.SteamID.ToString(CultureInfo.InvariantCulture)) continue;
            NetworkConnection owner = player.Owner;
            if (owner.IsAuthenticated)
                InstanceFinder.ServerManager.Broadcast(owner, new UpgradeRecordBroadcast(record));
        }
    }

    /// <summary>
    /// The start message is always sent first, even when no player is found yet. The client then
    /// clears its save-game state and switches context before any record arrives. After that, the
    /// player's records follow one per broadcast.
    /// </summary>
    private static void OnServerSnapshot(
        NetworkConnection connection, UpgradeSnapshotRequestBroadcast _, Channel __)
    {
        if (!connection.IsAuthenticated) return;
        InstanceFinder.ServerManager.Broadcast(connection,
            new UpgradeSnapshotStartBroadcast(UpgradeApi.Contexts.ActiveId));
        // The request carries no object id, so the player is looked up by the connection alone.
        Player player = PlayerFor(connection);
        if (!player) return;
        foreach (UpgradeStateRecord record in UpgradeApi.State.SaveGameSnapshot())
            if (record.PlayerId == player.SteamID.ToString(CultureInfo.InvariantCulture))
                InstanceFinder.ServerManager.Broadcast(connection, new UpgradeRecordBroadcast(record));
    }

    /// <summary>
    /// A toggle is rejected if it names a context other than the active one or an undefined scope
    /// byte.
    /// </summary>
    private static void OnServerEnabled(
        NetworkConnection connection, SetUpgradeEnabledBroadcast message, Channel _)
    {
        if (!connection.IsAuthenticated || message.ContextId != UpgradeApi.Contexts.ActiveId ||
            !Enum.IsDefined(typeof(UpgradeScope), message.Scope)) return;
        // Matching both the object id and the owning connection means a client can only toggle its
        // own player.
        Player player = PlayerFor(connection, message.PlayerObjectId);
        if (!player) return;
        Item item = null;
        UpgradeTarget target;
        // Any defined scope other than Player is treated as an item model, with SubjectId parsed
        // as a byte item id. For example, "12" becomes 12, while "300", a non-number or an unknown
        // item drops the request.
        if (message.Scope == (byte)UpgradeScope.Player) target = UpgradeTarget.ForPlayer(player);
        else if (byte.TryParse(message.SubjectId, out byte itemId) &&
                 (item = GameInfo.IDToItem(itemId)))
            target = UpgradeTarget.ForItemModel(player, item);
        else return;
        // Only KeyNotFoundException and InvalidOperationException are logged and swallowed; any
        // other exception still propagates out of the handler.
        try
        {
            UpgradeApi.State.SetEnabled(message.ContextId, target, message.UpgradeId, message.Enabled);
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException)
        {
            Plugin.Log.LogWarning($"Rejected invalid upgrade toggle from {connection.ClientId}: " +
                                  error.Message);
        }
    }

    private static void OnServerLegacy(
        NetworkConnection connection, LegacyImportBroadcast message, Channel _)
    {
        // Oversized decodes from ReadLegacy arrive with 129 entries, so they are dropped here as a
        // whole.
        if (!connection.IsAuthenticated || message.Upgrades.Length > MaximumLegacyEntries) return;
        Player player = PlayerFor(connection, message.PlayerObjectId);
        // A SteamID that was already migrated is ignored, so a legacy import is processed at most
        // once per player.
        if (!player || UpgradePersistence.LegacyWasMigrated(player.SteamID)) return;

        // Never apply canonical upgrades for a player who was absent from the
        // save manifest.  Their stable sidecar entry still records a
        // successful migration, preventing the same unavailable file from
        // being reconsidered forever.
        if (UpgradePersistence.LegacyIsEligible(player.SteamID))
            ImportLegacy(player, message.Upgrades);
        UpgradePersistence.MarkLegacyMigrated(player.SteamID);
    }

    /// <summary>
    /// Each legacy entry adds one stack to its item model target. Entries with an unknown item, an
    /// unknown upgrade or an incompatible target are skipped.
    /// </summary>
    private static void ImportLegacy(Player player, IEnumerable<LegacyUpgrade> upgrades)
    {
        int applied = 0;
        foreach (LegacyUpgrade upgrade in upgrades)
        {
            Item item = GameInfo.IDToItem(upgrade.ItemId);
            if (!item || !UpgradeApi.Catalog.TryGet(upgrade.UpgradeId, out UpgradeDefinition definition))
                continue;
            UpgradeTarget target = UpgradeTarget.ForItemModel(player, item);
            if (!definition.CompatibleWith(target)) continue;
            // When AddStacks returns false the entry is neither counted nor disabled; a disabled
            // entry is turned off only after its stack was actually added.
            if (UpgradeApi.State.AddStacks(UpgradeApi.Contexts.ActiveId, target, definition.Id, 1))
            {
                applied++;
                if (!upgrade.Enabled)
                    UpgradeApi.State.SetEnabled(UpgradeApi.Contexts.ActiveId, target, definition.Id, false);
            }
        }
        Plugin.Log.LogInfo($"Imported {applied} legacy upgrade records for player {player.SteamID}.");
    }

    /// <summary>
    /// A client that names another player's ObjectId gets null, because the owner must also be the
    /// sending connection.
    /// </summary>
    private static Player PlayerFor(NetworkConnection connection, int objectId)
    {
        foreach (Player player in PlayerManager.Players)
            if (player && player.ObjectId == objectId && player.Owner == connection) return player;
        return null;
    }

    // Handshake prologue and vanilla MonoBehaviours can reach Harmony prefixes
    // before FishNet grants Player.ObjectId.  Context subsets are empty at that
    // point, so validate the authenticated connection against its one player.
    private static Player PlayerFor(NetworkConnection connection)
    {
        foreach (Player player in PlayerManager.Players)
            if (player && player.Owner == connection) return player;
        return null;
    }

    private static void OnClientSnapshot(UpgradeSnapshotStartBroadcast message, Channel channel)
    {
        // The server keeps its own state. A pure client drops its save-game state and activates
        // the server's context only if it knows that id; otherwise it keeps the current context.
        if (IsServer) return;
        UpgradeApi.State.ClearSaveGame();
        if (UpgradeApi.Contexts.TryGet(message.ActiveContextId, out _))
            UpgradeApi.Contexts.Activate(message.ActiveContextId);
    }

    private static void OnClientRecord(UpgradeRecordBroadcast message, Channel _)
    {
        // Remote records are applied only on a pure client; the host already holds them.
        if (!IsServer) UpgradeApi.State.ApplyRemote(message.Record);
    }

    /// <summary>
    /// The field order must match ReadRecord exactly: context, player, scope byte, subject,
    /// upgrade, stacks, enabled.
    /// </summary>
    private static void WriteRecord(Writer writer, UpgradeStateRecord record)
    {
        writer.WriteString(record.ContextId);
        writer.WriteString(record.PlayerId);
        writer.WriteUInt8Unpacked(record.Scope);
        writer.WriteString(record.SubjectId);
        writer.WriteString(record.UpgradeId);
        writer.WriteInt32(record.Stacks);
        writer.WriteBoolean(record.Enabled);
    }

    private static UpgradeStateRecord ReadRecord(Reader reader) => new()
    {
        ContextId = reader.ReadStringAllocated(), PlayerId = reader.ReadStringAllocated(),
        Scope = reader.ReadUInt8Unpacked(), SubjectId = reader.ReadStringAllocated(),
        UpgradeId = reader.ReadStringAllocated(), Stacks = reader.ReadInt32(), Enabled = reader.ReadBoolean()
    };

    /// <summary>
    /// The count is sent as a ushort, which the sender's 128 cap always fits. Three entries, for
    /// example, write 3 followed by three item-byte, id, enabled triples.
    /// </summary>
    private static void WriteLegacy(Writer writer, LegacyImportBroadcast message)
    {
        writer.WriteInt32(message.PlayerObjectId);
        writer.WriteUInt16((ushort)message.Upgrades.Length);
        foreach (LegacyUpgrade upgrade in message.Upgrades)
        {
            writer.WriteUInt8Unpacked(upgrade.ItemId);
            writer.WriteString(upgrade.UpgradeId);
            writer.WriteBoolean(upgrade.Enabled);
        }
    }

    private static LegacyImportBroadcast ReadLegacy(Reader reader)
    {
        int playerObjectId = reader.ReadInt32();
        // Whatever count arrives, at most 129 entries are allocated; 65535 reads as 129.
        // OnServerLegacy then sees an over-limit array and drops it.
        int count = Math.Min((int)reader.ReadUInt16(), MaximumLegacyEntries + 1);
        LegacyUpgrade[] upgrades = new LegacyUpgrade[count];
        for (int i = 0; i < count; i++)
            upgrades[i] = new LegacyUpgrade(reader.ReadUInt8Unpacked(), reader.ReadStringAllocated(),
                reader.ReadBoolean());
        return new LegacyImportBroadcast(playerObjectId, upgrades);
    }

    /// <summary>
    /// Must stay in the same order as ReadEnabled's constructor arguments.
    /// </summary>
    private static void WriteEnabled(Writer writer, SetUpgradeEnabledBroadcast message)
    {
        writer.WriteInt32(message.PlayerObjectId);
        writer.WriteString(message.ContextId);
        writer.WriteUInt8Unpacked(message.Scope);
        writer.WriteString(message.SubjectId);
        writer.WriteString(message.UpgradeId);
        writer.WriteBoolean(message.Enabled);
    }

    private static SetUpgradeEnabledBroadcast ReadEnabled(Reader reader) => new(
        reader.ReadInt32(), reader.ReadStringAllocated(), reader.ReadUInt8Unpacked(),
        reader.ReadStringAllocated(), reader.ReadStringAllocated(), reader.ReadBoolean());
}
