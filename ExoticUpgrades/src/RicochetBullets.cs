/*
 * Lets profiled projectiles reflect off surfaces tagged Level or Boat a limited number of times.
 * Track registers a projectile whose profile has the Ricochet flag, TryBounce reflects it on a hit
 * and counts down its remaining bounces, and RemoveExpired or Clear drop projectiles the manager
 * no longer holds. Bounce count, retention and offset are read from each projectile's profile; the
 * config values are only exposed through the clamped properties.
 */
namespace ExoticUpgrades;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

internal static class RicochetBullets
{
    private const int DefaultMaxBounces = 3;
    private const float DefaultSpeedRetention = 0.85f;
    private const float DefaultSurfaceOffset = 0.08f;
    private static readonly Dictionary<Projectile, RicochetState> Tracked = new();

    private static ConfigEntry<int> _maxBounces = null!;
    private static ConfigEntry<float> _speedRetention = null!;
    private static ConfigEntry<float> _surfaceOffset = null!;

    internal static void Initialize(ConfigFile config)
    {
        _maxBounces = config.Bind("Ricochet", "MaxBounces", DefaultMaxBounces,
            "Maximum number of level or boat surface bounces per projectile.");
        _speedRetention = config.Bind("Ricochet", "SpeedRetention", DefaultSpeedRetention,
            "Projectile speed multiplier after each bounce. Values above 1 accelerate it.");
        _surfaceOffset = config.Bind("Ricochet", "SurfaceOffset", DefaultSurfaceOffset,
            "Distance used to move a reflected projectile away from the hit surface.");
    }

    /// <summary>
    /// These properties never return a negative value; a negative config entry reads as 0.
    /// </summary>
    internal static int MaxBounces => Mathf.Max(0, _maxBounces.Value);
    internal static float SpeedRetention => Mathf.Max(0f, _speedRetention.Value);
    internal static float SurfaceOffset => Mathf.Max(0f, _surfaceOffset.Value);

    internal static void Track(Projectile projectile, ProjectileProfile profile)
    {
        if (!profile.Effects.HasFlag(ProjectileEffects.Ricochet)) return;
        // Tracking again resets the remaining bounces to the profile's count.
        Tracked[projectile] = new RicochetState(profile.RicochetBounces, profile);
    }

    internal static void Clear()
    {
        Tracked.Clear();
    }

    internal static bool TryBounce(Projectile projectile, RaycastHit hit)
    {
        // Untracked projectiles return false and get the caller's normal hit handling.
        if (!Tracked.TryGetValue(projectile, out var state)) return false;
        var isSolidSurface = hit.transform.CompareTag("Level") || hit.transform.CompareTag("Boat");
        // Any other surface, or no bounces left, ends tracking for good. With a count of 3, hits
        // one to three bounce and the fourth returns false.
        if (!isSolidSurface || state.Remaining <= 0)
        {
            Tracked.Remove(projectile);
            return false;
        }

        // The velocity is mirrored about the surface normal and scaled; a retention of 0.85 turns
        // speed 100 into 85.
        var bounceVelocity = Vector3.Reflect(projectile.Velocity, hit.normal) * state.Profile.RicochetRetention;
        // The new position is moved off the hit point along the normal by the profile's offset.
        var bouncePosition = hit.point + hit.normal * state.Profile.RicochetOffset;
        // Current and previous values are both set so that they agree after the bounce.
        projectile.PreviousPosition = bouncePosition;
        projectile.Position = bouncePosition;
        projectile.PreviousVelocity = bounceVelocity;
        projectile.Velocity = bounceVelocity;
        Tracked[projectile] = state with { Remaining = state.Remaining - 1 };
        return true;
    }

    internal static void RemoveExpired(ProjectileManager manager)
    {
        List<Projectile>? expired = null;
        foreach (var projectile in Tracked.Keys)
        {
            // Projectiles are collected first because Tracked cannot be changed while its keys are
            // enumerated.
            if (!manager.GetType(projectile.TypeId).Projectiles.Contains(projectile))
            {
                expired ??= new List<Projectile>();
                expired.Add(projectile);
            }
        }
        if (expired != null)
            foreach (var projectile in expired) Tracked.Remove(projectile);
    }

    internal static void Validate()
    {
        // Reflecting right off a left-facing normal must give left; a dot product below 0.999
        // means Reflect did not do that.
        var reflected = Vector3.Reflect(Vector3.right, Vector3.left);
        if (Vector3.Dot(reflected, Vector3.left) < 0.999f)
            throw new InvalidOperationException("Ricochet validation failed.");
    }

    private readonly record struct RicochetState(int Remaining, ProjectileProfile Profile);
}
