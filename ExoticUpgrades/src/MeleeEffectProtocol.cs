using FishNet.Broadcast;
using UnityEngine;

namespace ExoticUpgrades;

/// <summary>
/// Objects travel as integer ids rather than references; TargetIsPlayer tells the receiver how to
/// resolve TargetObjectId.
/// </summary>
internal readonly record struct MeleeHitRequest(
    int AttackerObjectId,
    int MeleeObjectId,
    int TargetObjectId,
    bool TargetIsPlayer,
    Vector3 Position,
    MeleeHitEffects Effects) : IBroadcast;

/// <summary>
/// The melee upgrades a hit asks the server to apply; sent as one byte.
/// </summary>
[System.Flags]
internal enum MeleeHitEffects : byte
{
    None = 0,
    Cleave = 1,
    Bleed = 2
}

internal readonly record struct CleaveFeedbackBroadcast(
    Vector3 Position,
    int Damage,
    bool Killed) : IBroadcast;

internal readonly record struct BleedParticleBroadcast(Vector3 Position) : IBroadcast;
