/*
 * Handles the Luck status: eating grants it for sixty seconds, and while the rod holder has it, a
 * hooked ordinary creature gets a second weight roll and keeps the heavier of the two.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FishEffects;

internal static class LuckEffect
{
    internal const float DurationSeconds = 60f;
    private const int RerollSeedOffset = 104729;

    internal static void Activate(Player player)
    {
        EffectNetwork.Send(player, TimedEffect.Luck, DurationSeconds);
        Plugin.Log.LogInfo($"Luck activated for {player.SteamName} for {DurationSeconds:0} seconds.");
    }

    internal static void ApplyLuckyWeight(Bait bait)
    {
        var creature = bait.ServerItemOnBait?.Creature;
        var player = bait.FishingRod?.Holder;
        // Bosses, creatures with a fixed weight, and holders who are missing or lack Luck keep
        // their first roll.
        if (!creature || creature.BossType != BossType.None ||
            creature._skipRandomizedWeight || !IsActive(player)) {
            return;
        }

        var currentWeight = creature._syncedRandomWeight.Value;
        // Seeding from the object id plus a fixed offset makes the reroll the same each time for a
        // given creature.
        var rerollSeed = creature.ObjectId + RerollSeedOffset;
        var rerolledWeight = CreatureUtils.GetWeightWithStandardDeviation(rerollSeed);
        creature._syncedRandomWeight.Value = BetterWeight(currentWeight, rerolledWeight);
        Plugin.Log.LogDebug(
            $"Luck weight roll for {player!.SteamName}: {currentWeight:0.###} vs {rerolledWeight:0.###}.");
    }

    internal static void Validate()
    {
        if (BetterWeight(3f, 2f) != 3f || BetterWeight(3f, 4f) != 4f)
            throw new InvalidOperationException("FishEffects Luck weight validation failed.");
    }

    /// <summary>
    /// Luck never lowers weight: 3 against 2 keeps 3, while 3 against 4 gives 4.
    /// </summary>
    private static float BetterWeight(float currentWeight, float rerolledWeight) => Mathf.Max(currentWeight, rerolledWeight);

    private static bool IsActive(Player? player) => player &&
        StatusCore.StatusApi.IsActive(player!, EffectNetwork.StatusId(TimedEffect.Luck));
}
