/*
 * Describes what eating a creature does and shows it in item text: a FoodEffect carries one timed
 * status with its duration or an instant poison or fire, ConsumedFood pairs it with a luck flag,
 * and InspectionText appends a colored summary to a description, replacing any summary it added
 * earlier.
 */
namespace FishEffects;

internal readonly record struct FoodEffect(
    TimedEffect Timed = TimedEffect.None,
    float Duration = 0,
    bool Poison = false,
    bool Fire = false)
{
    /// <summary>
    /// When this is false nothing is applied, as with the default value.
    /// </summary>
    internal bool HasEffect => Timed != TimedEffect.None || Poison || Fire;

    internal void Apply(Player player)
    {
        if (Poison)
            player.Vitals.ApplyNewPoison();

        if (Fire)
            player.Vitals.ApplyNewFire();

        if (Timed != TimedEffect.None)
            TimedEffects.Activate(player, Timed, Duration);
    }

    /// <summary>
    /// Poison takes precedence over Fire, and both over the timed effect, in the same order
    /// FormatEffect uses.
    /// </summary>
    public override string ToString() => Poison ? "Poison" :
        Fire ? "Fire" : $"{TimedEffects.DisplayName(Timed)} ({Duration:0}s)";
}

internal readonly record struct ConsumedFood(FoodEffect Effect, bool GrantsLuck);

internal static class InspectionText
{
    private const string Marker = "\n\nFish Effects: ";

    /// <summary>
    /// Text already ending in the same block comes back unchanged; otherwise everything from the
    /// first marker on is dropped before the new block is appended, so a Regeneration block
    /// followed by a Fire call leaves only the Fire block.
    /// </summary>
    internal static string WithEffect(string description, FoodEffect effect, bool grantsLuck = false)
    {
        var part = Marker + FormatEffect(effect);
        if (grantsLuck)
            part += $"\nSpecial Effect: {Colorize("Luck", EffectNetwork.ColorHex(TimedEffect.Luck))} ({LuckEffect.DurationSeconds:0}s)";
        if (description.EndsWith(part, System.StringComparison.Ordinal))
            return description;

        var markerIndex = description.IndexOf(Marker, System.StringComparison.Ordinal);
        var basePart = markerIndex < 0 ? description : description[..markerIndex];
        return basePart + part;
    }

    private static string FormatEffect(FoodEffect effect)
    {
        if (effect.Poison)
            return Colorize("Poison", "8F35BE");
        if (effect.Fire)
            return Colorize("Fire", "FF6A2A");

        var name = TimedEffects.DisplayName(effect.Timed);
        return $"{Colorize(name, EffectNetwork.ColorHex(effect.Timed))} ({effect.Duration:0}s)";
    }

    private static string Colorize(string text, string hex) => $"<color=#{hex}>{text}</color>";

    /// <summary>
    /// Self-check run at load that throws if adding, replacing or re-adding a block gives other
    /// text than expected.
    /// </summary>
    internal static void Validate()
    {
        const string original = "Weight: 1\nKillscore: 1x";
        var added = WithEffect(original, new FoodEffect(TimedEffect.Regeneration, 40), grantsLuck: true);
        var replaced = WithEffect(added, new FoodEffect(Fire: true));
        var replacedAgain = WithEffect(replaced, new FoodEffect(Poison: true));

        if (added != original + "\n\nFish Effects: <color=#47F26B>Regeneration</color> (40s)\n" +
                "Special Effect: <color=#59E666>Luck</color> (60s)" ||
            replaced != original + "\n\nFish Effects: <color=#FF6A2A>Fire</color>" ||
            replacedAgain != original + "\n\nFish Effects: <color=#8F35BE>Poison</color>" ||
            WithEffect(replaced, new FoodEffect(Fire: true)) != replaced)
        {
            throw new System.InvalidOperationException("FishEffects inspection text validation failed.");
        }
    }
}
