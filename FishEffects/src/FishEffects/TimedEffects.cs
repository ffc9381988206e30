/*
 * Applies active timed effects to gameplay values by asking StatusApi about the status id that
 * EffectNetwork derives for each effect. Activation is forwarded to EffectNetwork. Damage and bite
 * timing change only on a running server, while movement is computed only for the locally owned
 * player.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using StatusCore;
using UnityEngine;

namespace FishEffects;

internal static class TimedEffects
{
    // Multiplicative, order-independent, and expired effects have a factor of one.
    private const float AgilityMultiplier = 1.15f;
    private const float SlownessMultiplier = .8f;
    private const float FastBiteBonus = .25f;
    private const float ResistanceMultiplier = .8f;

    internal static void Activate(Player player,TimedEffect effect,float duration) => EffectNetwork.Send(player,effect,duration);

    /// <summary>
    /// Example: 10 becomes 8, and 1 stays 1 because of the floor; non-positive amounts pass through
    /// unchanged.
    /// </summary>
    internal static int ApplyResistance(Player player,int amount)
    {
        return amount > 0 && InstanceFinder.IsServerStarted && IsActive(player,TimedEffect.Resistance)
            ? Mathf.Max(1,Mathf.RoundToInt(amount * ResistanceMultiplier))
            : amount;
    }

    internal static void ApplyFastBite(Bait bait,float actualIncrement)
    {
        // Adds a quarter of the tick's increment on top, so an increment of 0.1 advances the bait
        // by 0.125; a rod with no holder counts as inactive.
        if (actualIncrement <= 0f || !InstanceFinder.IsServerStarted || !IsActive(bait.FishingRod?.Holder,TimedEffect.FastBite)) return;
        bait.TimeUnderWater += actualIncrement * FastBiteBonus;
    }

    internal static float GetLocalMovementMultiplier(Player player)
    {
        if (!player || !player.IsOwner) return 1f;
        float multiplier = 1f;
        // With both effects active the result is 1.15 × 0.8 = 0.92.
        if (IsActive(player,TimedEffect.Agility)) multiplier *= AgilityMultiplier;
        if (IsActive(player,TimedEffect.Slowness)) multiplier *= SlownessMultiplier;
        return multiplier;
    }

    internal static string DisplayName(TimedEffect effect) => effect switch
    {
        TimedEffect.Regeneration => "Regeneration", TimedEffect.Agility => "Agility", TimedEffect.FastBite => "Fast Bite",
        TimedEffect.Resistance => "Resistance", TimedEffect.Slowness => "Slowness", TimedEffect.Luck => "Luck",
        _ => "None",
    };

    private static bool IsActive(Player? player,TimedEffect effect) => player && StatusApi.IsActive(player,EffectNetwork.StatusId(effect));
}
