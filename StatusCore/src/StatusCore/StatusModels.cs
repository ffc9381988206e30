/*
 * Holds the data types for statuses: an immutable StatusDefinition that checks its arguments and
 * keeps its callbacks, plus small value records. StatusContext passes Player references,
 * StatusSnapshot identifies players by object id, and an internal broadcast record carries status
 * changes.
 */
using System;
using UnityEngine;

namespace StatusCore;

public sealed class StatusDefinition
{
    private readonly byte[] _iconPng;

    public StatusDefinition(
        string id,
        string displayName,
        byte[] iconPng,
        Color color,
        float tickInterval = 0f,
        Action<StatusContext> onApplied = null,
        Action<StatusContext> onTick = null,
        Action<StatusContext, StatusRemovalReason> onRemoved = null,
        bool removeOnDeath = true)
    {
        Id = Required(id, nameof(id));
        DisplayName = Required(displayName, nameof(displayName));
        // A null or zero-length array is rejected, so every definition has some icon bytes.
        if (iconPng == null || iconPng.Length == 0)
            throw new ArgumentException("A status icon PNG is required.", nameof(iconPng));

        // The array is cloned, so changing the caller's array later does not change the stored
        // icon.
        _iconPng = (byte[])iconPng.Clone();
        Color = color;
        // The negated test also rejects NaN, because any comparison with NaN is false. Zero is
        // allowed, while values like -1 throw.
        if (!(tickInterval >= 0f))
            throw new ArgumentOutOfRangeException(nameof(tickInterval));

        TickInterval = tickInterval;
        OnApplied = onApplied;
        OnTick = onTick;
        OnRemoved = onRemoved;
        RemoveOnDeath = removeOnDeath;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public Color Color { get; }
    public float TickInterval { get; }
    public bool RemoveOnDeath { get; }

    internal Action<StatusContext> OnApplied { get; }
    internal Action<StatusContext> OnTick { get; }
    internal Action<StatusContext, StatusRemovalReason> OnRemoved { get; }
    /// <summary>
    /// This returns the stored array itself rather than a copy, so internal callers can change the
    /// icon bytes.
    /// </summary>
    internal byte[] IconPng => _iconPng;

    private static string Required(string value, string parameter)
    {
        // Null, empty and whitespace-only values such as " " are all rejected. Other values are
        // returned unchanged.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A non-empty value is required.", parameter);

        return value;
    }
}

public readonly record struct StatusContext(
    string StatusId,
    Player Target,
    Player Source,
    float Duration,
    float Remaining);

public readonly record struct StatusSnapshot(
    string StatusId,
    int TargetObjectId,
    int SourceObjectId,
    float Duration,
    float Remaining);

/// <summary>
/// Implementing FishNet's IBroadcast makes this record usable as a network broadcast. Active tells
/// whether the status identified by StatusId is being turned on or off.
/// </summary>
internal readonly record struct StatusChangeBroadcast(
    string StatusId,
    float Duration,
    bool Active) : FishNet.Broadcast.IBroadcast;
