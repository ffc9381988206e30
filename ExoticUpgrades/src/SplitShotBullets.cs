using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ExoticUpgrades;

/// <summary>Expands weapon velocities around a deterministic horizontal arc.</summary>
internal static class SplitShotBullets
{
    private const int MaxProjectilesPerShot = 192;
    private const int DefaultProjectileCount = 3;
    private const float DefaultSpreadDegrees = 12f;
    private const float DefaultDamageMultiplier = .75f;
    private static ConfigEntry<int>? _projectileCount;
    private static ConfigEntry<float>? _spreadDegrees, _damageMultiplier;

    /// <summary>Creates shared Split Shot configuration.</summary>
    internal static void Initialize(ConfigFile config)
    {
        _projectileCount = config.Bind("Split Shot", nameof(ProjectileCount), DefaultProjectileCount,
            "Total projectiles produced by each original projectile. Clamped from 1 to 12.");
        _spreadDegrees = config.Bind("Split Shot", nameof(SpreadDegrees), DefaultSpreadDegrees,
            "Total horizontal angle between the outermost projectiles.");
        _damageMultiplier = config.Bind("Split Shot", nameof(DamageMultiplier), DefaultDamageMultiplier,
            "Damage multiplier applied to every split projectile.");
    }

    /// <summary>Number of projectiles produced by Split Shot.</summary>
    internal static int ProjectileCount => Mathf.Clamp(_projectileCount!.Value, 1, 12);
    /// <summary>Total horizontal spread angle.</summary>
    internal static float SpreadDegrees => Mathf.Max(0, _spreadDegrees!.Value);
    /// <summary>Damage multiplier applied to each split projectile.</summary>
    internal static float DamageMultiplier => Mathf.Max(0, _damageMultiplier!.Value);

    /// <summary>Expands one real shot per muzzle into copied velocities across all muzzles in the burst.</summary>
    internal static Vector3[] Expand(Vector3[] velocities, ProjectileProfile profile)
    {
        // Unsplit paths return the caller's own array, not a copy.
        if (!profile.Effects.HasFlag(ProjectileEffects.SplitShot) || profile.SplitCount <= 1) return velocities;
        // Split bursts launch count × muzzles. Cap the emitted group to the same 192 bullets one original burst could request.
        int count = Mathf.Min(profile.SplitCount, MaxProjectilesPerShot / Mathf.Max(1, velocities.Length));
        // From 97 muzzles up the cap drops to 1 or 0, so such bursts stay unsplit.
        if (count <= 1) return velocities;
        // Output is grouped per muzzle, with each original's splits stored next to each other in
        // increasing angle.
        var expanded = new Vector3[velocities.Length * count];
        int next = 0;
        foreach (var original in velocities)
        {
            for (int split = 0; split < count; split++)
                expanded[next++] = Rotate(original, Offset(split, count, profile.SplitSpread));
        }
        return expanded;
    }

    /// <summary>Scales Damage so every weapon damage type receives the split multiplier.</summary>
    internal static void ApplyDamage(Projectile projectile, ProjectileProfile profile)
    {
        if (profile.Effects.HasFlag(ProjectileEffects.SplitShot))
            projectile.Damage = Mathf.RoundToInt(projectile.Damage * profile.SplitDamage);
    }

    /// <summary>Checks centered deterministic offsets without launching projectiles.</summary>
    internal static void Validate()
    {
        if (!Mathf.Approximately(Offset(0, 3, DefaultSpreadDegrees), -6f) ||
            !Mathf.Approximately(Offset(1, 3, DefaultSpreadDegrees), 0f) ||
            !Mathf.Approximately(Offset(2, 3, DefaultSpreadDegrees), 6f))
            throw new InvalidOperationException("Split Shot validation failed.");
    }

    /// <summary>
    /// Evenly spaced from -spread/2 to +spread/2 inclusive; 4 projectiles over 12° get -6, -2, 2
    /// and 6. A single projectile gets 0, which also avoids dividing by zero.
    /// </summary>
    private static float Offset(int index, int count, float spread) =>
        count > 1 ? -spread * .5f + spread * index / (count - 1) : 0;
    /// <summary>
    /// Rotation about world up keeps speed and the vertical component, changing only the horizontal
    /// heading.
    /// </summary>
    private static Vector3 Rotate(Vector3 velocity, float degrees) => Quaternion.AngleAxis(degrees, Vector3.up) * velocity;
}
