using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ExoticUpgrades;

/// <summary>Overrides projectile muzzle speed after Unity has finished configuring the pooled object.</summary>
internal static class SlowMoBullets
{
    private const float DefaultProjectileSpeed = 12f;
    private const float DefaultGravityMultiplier = 0.0625f;
    private static ConfigEntry<float>? _projectileSpeed, _gravityMultiplier;

    /// <summary>Creates shared Slow-Mo configuration.</summary>
    internal static void Initialize(ConfigFile config)
    {
        // ProjectileSpeed reads values below 0.01, negatives included, as 0.01, so this setting
        // can neither stall a projectile nor reverse its heading.
        _projectileSpeed = config.Bind("Slow-Mo Bullets", nameof(ProjectileSpeed), DefaultProjectileSpeed,
            "Absolute speed in world units per second shared by every Slow-Mo projectile. Clamped to at least 0.01.");
        _gravityMultiplier = config.Bind("Slow-Mo Bullets", nameof(GravityMultiplier), DefaultGravityMultiplier,
            "Projectile gravity multiplier. Lower values keep slow projectiles from dropping too quickly.");
    }

    /// <summary>Shared Slow-Mo speed, clamped to a safe positive range.</summary>
    internal static float ProjectileSpeed => Mathf.Max(.01f, _projectileSpeed!.Value);
    /// <summary>Gravity ratio assigned to Slow-Mo projectiles.</summary>
    internal static float GravityMultiplier => Mathf.Max(0, _gravityMultiplier!.Value);

    /// <summary>Returns a copied velocity with Slow-Mo's speed preserving its original heading.</summary>
    internal static Vector3 ApplySpeed(Vector3 velocity, ProjectileProfile profile) =>
        profile.Effects.HasFlag(ProjectileEffects.SlowMo) ? WithSpeed(velocity, profile.SlowSpeed) : velocity;

    /// <summary>Applies the profile's speed and gravity override without replacing muzzle-chosen direction.</summary>
    internal static void Apply(Projectile projectile, ProjectileProfile profile)
    {
        if (!profile.Effects.HasFlag(ProjectileEffects.SlowMo)) return;
        projectile.Velocity = WithSpeed(projectile.Velocity, profile.SlowSpeed);
        // Kept equal to the new Velocity so both fields carry the overridden speed.
        projectile.PreviousVelocity = projectile.Velocity;
        // Scales the existing gravity instead of replacing it; a SlowGravity of 0.0625 turns a
        // force of 16 into 1.
        projectile.GravityForce *= profile.SlowGravity;
    }

    /// <summary>Checks speed and direction preservation without launching projectiles.</summary>
    internal static void Validate()
    {
        var fast = WithSpeed(new(100, 0, 0), DefaultProjectileSpeed);
        var diagonal = WithSpeed(new(0, 0, 500), DefaultProjectileSpeed);
        if (!Mathf.Approximately(fast.magnitude, DefaultProjectileSpeed) ||
            !Mathf.Approximately(diagonal.magnitude, DefaultProjectileSpeed) ||
            fast.normalized != Vector3.right || diagonal.normalized != Vector3.forward)
            throw new InvalidOperationException("Slow-Mo Bullets validation failed.");
    }

    /// <summary>
    /// Only the direction survives: (100, 0, 0) at speed 12 becomes (12, 0, 0). A zero velocity
    /// stays zero because Unity normalizes it to zero.
    /// </summary>
    private static Vector3 WithSpeed(Vector3 velocity, float speed) => velocity.normalized * speed;
}
