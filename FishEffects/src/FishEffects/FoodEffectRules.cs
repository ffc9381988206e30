/*
 * Maps an eaten creature's species name and cookness to the effect it grants. The public Resolve
 * cleans the name and passes it with cookness to the private overload. That overload picks a cook
 * band and lets burnt override everything. It then checks the hazard sets and finally falls back
 * to the species table, using FastBite for unknown names. Validate runs fixed sample cases through
 * the same path and throws if any result differs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FishEffects;

internal static class FoodEffectRules
{
    // These thresholds identify the cooked and burnt bands.
    private const float CookedAt = 0.75f;
    private const float BurntAt = 1.25f;

    /// <summary>
    /// The clone suffix is removed and only the ends are trimmed, so keys with inner spaces still
    /// match.
    /// </summary>
    internal static FoodEffect Resolve(Creature creature)
    {
        return Resolve(creature.name.Replace("(Clone)", string.Empty).Trim(), creature.Cookness);
    }

    /// <summary>
    /// Worked cases: 0.749 is Raw, so toxic Pufferfish poisons, while at 0.75 it is Cooked and
    /// gives its table Resistance for 50; 1.25 is still Cooked because the burnt test is strict,
    /// 1.251 burns, and an unlisted name gets FastBite for 60.
    /// </summary>
    internal static void Validate()
    {
        FoodEffect[] actual =
        [
            Resolve("Pufferfish", 0.749f), Resolve("Pufferfish", .75f), Resolve("AngelFish", .75f),
            Resolve("Blobfish", .75f), Resolve("Anglerfish", 1.25f), Resolve("Anglerfish", 1.251f), Resolve("ModdedFish", .75f),
        ];
        FoodEffect[] expected =
        [
            new(TimedEffect.None, 0f, Poison: true), new(TimedEffect.Resistance, 50f), new(TimedEffect.Regeneration, 40f),
            new(TimedEffect.Slowness, 30f), new(TimedEffect.FastBite, 60f), new(TimedEffect.None, 0f, Fire: true),
            new(TimedEffect.FastBite, 60f),
        ];
        if (!actual.AsSpan().SequenceEqual(expected))
            throw new InvalidOperationException("FishEffects rule validation failed.");
    }

    private static FoodEffect Resolve(string species, float cookness)
    {
        // Burnt fish cause indigestion.  Raw
        // effects last half as long as cooked effects.
        CookState state = GetCookState(cookness);
        // Burnt is tested first, so it overrides both hazard and species results.
        if (state == CookState.Burnt) return new(TimedEffect.None, 0f, Fire: true);
        if (TryResolveHazard(species, state, out FoodEffect hazard)) return hazard;
        TimedEffect effect = SpeciesEffects.TryGetValue(species, out TimedEffect match) ? match : TimedEffect.FastBite;
        return new(effect, Duration(effect, state));
    }

    private static bool TryResolveHazard(string species, CookState state, out FoodEffect effect)
    {
        // Indigestible is checked before Toxic; its cooked Slowness lasts a fixed 30 and does not
        // go through Duration.
        if (Indigestible.Contains(species)) { effect = state == CookState.Raw ? new(TimedEffect.None, 0f, Poison: true) : new(TimedEffect.Slowness, 30f); return true; }
        // Toxic species poison only when raw; cooked ones fall through to the species table, so a
        // cooked Pufferfish gives Resistance.
        if (state == CookState.Raw && Toxic.Contains(species)) { effect = new(TimedEffect.None, 0f, Poison: true); return true; }
        effect = default;
        return false;
    }

    private static CookState GetCookState(float cookness)
    {
        // Example: 0.75 and 1.25 are Cooked, 1.26 is Burnt and 0.7 is Raw; a value that fails both
        // comparisons, including NaN, lands in Raw.
        return cookness > BurntAt ? CookState.Burnt : cookness >= CookedAt ? CookState.Cooked : CookState.Raw;
    }

    private static float Duration(TimedEffect effect, CookState state)
    {
        // Only the four effects that the table or fallback can produce have durations; any other
        // value throws, so a new kind of table entry needs a matching arm here.
        return effect switch
        {
            TimedEffect.Regeneration => state == CookState.Raw ? 20f : 40f,
            TimedEffect.Resistance => state == CookState.Raw ? 25f : 50f,
            TimedEffect.Agility or TimedEffect.FastBite => state == CookState.Raw ? 30f : 60f,
            _ => throw new ArgumentOutOfRangeException(nameof(effect)),
        };
    }

    /// <summary>
    /// Both sets and the table compare case-insensitively, so the casing of a name does not matter.
    /// </summary>
    private static readonly HashSet<string> Toxic = new(StringComparer.OrdinalIgnoreCase) { "Pufferfish", "SeaUrchin", "Stonefish", "YellowBoxFish" };
    private static readonly HashSet<string> Indigestible = new(StringComparer.OrdinalIgnoreCase) { "Blobfish", "Bowlfish", "Dripper", "RottenShrimp", "Voxelfish" };

    private static readonly Dictionary<string, TimedEffect> SpeciesEffects = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AngelFish"] = TimedEffect.Regeneration, ["Bluegill"] = TimedEffect.Regeneration, ["Clownfish"] = TimedEffect.Regeneration,
        ["Goldfish"] = TimedEffect.Regeneration, ["Parrotfish"] = TimedEffect.Regeneration, ["Seahorse"] = TimedEffect.Regeneration,
        ["SuperdwarfFish"] = TimedEffect.Regeneration, ["FlyingFish"] = TimedEffect.Agility, ["Needlefish"] = TimedEffect.Agility,
        ["Piranha"] = TimedEffect.Agility, ["Tigerfish"] = TimedEffect.Agility, ["Tuna"] = TimedEffect.Agility,
        ["YellowBoxFish"] = TimedEffect.Agility, ["Anglerfish"] = TimedEffect.FastBite, ["BingBong"] = TimedEffect.FastBite,
        ["Eel"] = TimedEffect.FastBite, ["Gammelgäddan"] = TimedEffect.FastBite, ["Goby"] = TimedEffect.FastBite,
        ["RedSnapper"] = TimedEffect.FastBite, ["Stonefish"] = TimedEffect.FastBite, ["Bass"] = TimedEffect.Resistance,
        ["Belodontichthys Truncatus"] = TimedEffect.Resistance, ["BlueShark"] = TimedEffect.Resistance,
        ["BowheadWhale"] = TimedEffect.Resistance, ["Catfish"] = TimedEffect.Resistance, ["GiantPiranha"] = TimedEffect.Resistance,
        ["GoblinShark"] = TimedEffect.Resistance, ["Halibut"] = TimedEffect.Resistance, ["Lobster"] = TimedEffect.Resistance,
        ["Oarfish"] = TimedEffect.Resistance, ["Pufferfish"] = TimedEffect.Resistance, ["RockCrab"] = TimedEffect.Resistance,
        ["SeaUrchin"] = TimedEffect.Resistance, ["Spidercrab"] = TimedEffect.Resistance, ["Sunfish"] = TimedEffect.Resistance,
    };
}
