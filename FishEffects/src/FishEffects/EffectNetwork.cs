/*
 * Registers one StatusCore status per entry in Styles, with an embedded PNG icon and a color, and
 * applies or queries those statuses through ids built from the plugin id and the style name. Only
 * Regeneration gets a tick, healing its target every two seconds. Styles must hold an entry for
 * any effect passed to StatusId or ColorHex, or the dictionary lookup throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StatusCore;
using UnityEngine;

namespace FishEffects;

internal static class EffectNetwork
{
    internal static void Initialize()
    {
        foreach (var (effect, style) in Styles)
        {
            var regenerates = effect == TimedEffect.Regeneration;
            StatusApi.Register(new StatusDefinition(
                StatusId(effect),
                TimedEffects.DisplayName(effect),
                LoadPng(style.Resource),
                style.Color,
                tickInterval: regenerates ? RegenerationInterval : 0f,
                onTick: regenerates ? TickRegeneration : null,
                removeOnDeath: true));
        }
    }

    internal static void Send(Player player, TimedEffect effect, float duration) =>
        StatusApi.Apply(player, StatusId(effect), duration);

    /// <summary>
    /// Regeneration's color (0.28, 0.95, 0.42) scales to 71, 242, 107 and yields 47F26B, the value
    /// InspectionText.Validate expects.
    /// </summary>
    internal static string ColorHex(TimedEffect effect) => ColorUtility.ToHtmlStringRGB(Styles[effect].Color);

    /// <summary>
    /// For example FastBite gives LanvoRo.FishEffects.FastBite.
    /// </summary>
    internal static string StatusId(TimedEffect effect) => Plugin.Id + "." + Styles[effect].Name;

    private static void TickRegeneration(StatusContext context)
    {
        // Skips targets that are gone or already dead, so a tick never heals a corpse.
        if (!context.Target || context.Target.Dying.IsDead)
            return;
        context.Target.Vitals.Heal(RegenerationAmount);
    }

    private static byte[] LoadPng(string resource)
    {
        // Resource names are prefixed with the assembly namespace; a missing icon throws and stops
        // Initialize.
        using var stream = typeof(EffectNetwork).Assembly.GetManifestResourceStream("FishEffects." + resource)
            ?? throw new InvalidOperationException(
                "Embedded status icon '" + resource + "' was not found.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private readonly record struct StatusStyle(string Name, string Resource, Color Color);

    private static readonly Dictionary<TimedEffect, StatusStyle> Styles = new()
    {
        [TimedEffect.Regeneration] = new("Regeneration", "regeneration.png", new Color(0.28f, 0.95f, 0.42f)),
        [TimedEffect.Agility] = new("Agility", "agility.png", new Color(1f, 0.82f, 0.2f)),
        [TimedEffect.FastBite] = new("FastBite", "fast-bite.png", new Color(0.2f, 0.9f, 1f)),
        [TimedEffect.Resistance] = new("Resistance", "resistance.png", new Color(0.3f, 0.58f, 1f)),
        [TimedEffect.Slowness] = new("Slowness", "slowness.png", new Color(0.68f, 0.45f, 0.85f)),
        [TimedEffect.Luck] = new("Luck", "clover.png", new Color(0.35f, 0.9f, 0.4f))
    };

    private const float RegenerationInterval = 2f;
    private const int RegenerationAmount = 2;
}
