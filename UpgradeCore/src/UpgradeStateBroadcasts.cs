/*
 * Declares immutable FishNet broadcast payloads for sending upgrade state records, snapshot
 * requests and starts, legacy upgrade imports, and per-upgrade enable toggles.
 */
using FishNet.Broadcast;

namespace UpgradeCore;

internal readonly record struct UpgradeRecordBroadcast(UpgradeStateRecord Record) : IBroadcast;

internal readonly record struct UpgradeSnapshotRequestBroadcast() : IBroadcast;

internal readonly record struct UpgradeSnapshotStartBroadcast(string ActiveContextId) : IBroadcast;

internal readonly record struct LegacyImportBroadcast(int PlayerObjectId, LegacyUpgrade[] Upgrades) : IBroadcast;

/// <summary>
/// Scope is carried as a raw byte, and the upgrade is identified by context, subject and upgrade
/// ids.
/// </summary>
internal readonly record struct SetUpgradeEnabledBroadcast(
    int PlayerObjectId,
    string ContextId,
    byte Scope,
    string SubjectId,
    string UpgradeId,
    bool Enabled
) : IBroadcast;
