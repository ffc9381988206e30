/*
 * Keeps a table of homing projectiles and, on each physics step, turns their velocity toward a
 * living creature without changing their speed. Track registers projectiles whose profile has the
 * Homing flag and picks up any target id that SetTarget already recorded, so an id can arrive
 * before or after tracking. Steer walks the table and lets local projectiles with no live target
 * pick the nearest creature inside a forward cone. It then sends those new picks through
 * ProjectileNetwork and drops projectiles that the manager no longer lists. Initialize must run
 * before the setting properties are read, because they dereference its config entries.
 */
#nullable disable
namespace ExoticUpgrades
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Configuration;
    using UnityEngine;

    /// <summary>Steers opted-in projectiles toward nearby living creatures.</summary>
    internal static class HomingBullets
    {
        /// <summary>
        /// If the stored TurnDegreesPerSecond is approximately this value, Initialize rewrites it
        /// to DefaultTurnDegreesPerSecond.
        /// </summary>
        private const float AggressivePrototypeTurnDegreesPerSecond = 720f;

        internal const float DefaultTurnDegreesPerSecond = 180f;
        private const float DefaultRange = 60f;
        /// <summary>
        /// A dot of -0.25 accepts targets up to roughly 104 degrees off the projectile's heading.
        /// </summary>
        private const float DefaultMinimumForwardDot = -0.25f;

        /// <summary>Binds live homing settings.</summary>
        internal static void Initialize(ConfigFile config)
        {
            _range = config.Bind(
                "Homing Bullets",
                "TargetRange",
                DefaultRange,
                "Maximum target acquisition distance in metres.");

            _minimumForwardDot = config.Bind(
                "Homing Bullets",
                "MinimumForwardDot",
                DefaultMinimumForwardDot,
                "Target cone: 1 is straight ahead, 0 includes side targets, and -1 includes targets behind.");

            _turnDegreesPerSecond = config.Bind(
                "Homing Bullets",
                "TurnDegreesPerSecond",
                DefaultTurnDegreesPerSecond,
                "Maximum projectile steering speed in degrees per second.");

            // Migrate the temporary prototype default to the calibrated value
            // without overwriting a deliberate BepInEx config edit.
            if (Mathf.Approximately(
                _turnDegreesPerSecond.Value,
                AggressivePrototypeTurnDegreesPerSecond))
                _turnDegreesPerSecond.Value = DefaultTurnDegreesPerSecond;
        }

        /// <summary>
        /// Reads are clamped, not rejected: a configured range of -5 reads as 0, and a dot of 2
        /// reads as 1.
        /// </summary>
        internal static float Range => Mathf.Max(0f, _range.Value);
        internal static float MinimumForwardDot =>
            Mathf.Clamp(_minimumForwardDot.Value, -1f, 1f);
        internal static float TurnDegreesPerSecond =>
            Mathf.Max(0f, _turnDegreesPerSecond.Value);

        internal static void Track(
            Projectile projectile,
            ProjectileKey key,
            ProjectileProfile profile)
        {
            // Projectiles without the flag are never stored, so SetTarget calls for them only fill
            // Targets.
            if (!profile.Effects.HasFlag(ProjectileEffects.Homing))
                return;

            // Overwrites any existing entry for the key. It uses -1 when no id is known, which
            // CreatureFor treats as no target.
            Tracked[key] = new HomingProjectile(
                projectile,
                profile,
                Targets.TryGetValue(key, out var target) ? target : -1);
        }

        internal static void SetTarget(ProjectileKey key, int targetObjectId)
        {
            // This is recorded even for keys that are not yet tracked, so a later Track call
            // starts with this target.
            Targets[key] = targetObjectId;
            // HomingProjectile is a value type, so the with-expression builds a changed copy that
            // must be written back.
            if (Tracked.TryGetValue(key, out var tracked))
                Tracked[key] = tracked with { TargetObjectId = targetObjectId };
        }

        internal static void Clear()
        {
            Tracked.Clear();
            Targets.Clear();
        }

        /// <summary>Updates tracked projectiles during Unity physics.</summary>
        internal static void Steer(ProjectileManager manager)
        {
            if (Tracked.Count == 0)
                return;

            // Both lists are created only when needed, and their changes are applied after the
            // loop instead of altering Tracked while it is being enumerated.
            List<ProjectileKey> expired = null;
            List<(Projectile Projectile, Creature Target)> acquired = null;
            foreach (var (key, tracked) in Tracked)
            {
                if (!UpdateProjectile(manager, tracked, out var newTarget))
                {
                    expired ??= new List<ProjectileKey>();
                    expired.Add(key);
                }
                else if (newTarget)
                {
                    acquired ??= new List<(Projectile, Creature)>();
                    acquired.Add((tracked.Projectile, newTarget));
                }
            }

            // Steer does not store the acquired creature itself, so TargetObjectId changes only
            // through SetTarget.
            ShareTargets(acquired);
            RemoveExpired(expired);
        }

        private static bool UpdateProjectile(
            ProjectileManager manager,
            HomingProjectile tracked,
            out Creature acquired)
        {
            var projectile = tracked.Projectile;
            acquired = null;

            // A projectile missing from its type's list counts as gone and is reported for
            // removal.
            if (!manager.GetType(projectile.TypeId).Projectiles.Contains(projectile))
                return false;

            var target = CreatureFor(
                tracked.TargetObjectId);
            // Only local projectiles search for targets. A remote projectile without a live
            // assigned target keeps flying straight.
            if (!target && projectile.IsLocal)
            {
                target = NearestTarget(projectile, tracked.Profile);
                acquired = target;
            }

            if (target)
            {
                var desired = target.Rig.worldCenterOfMass - projectile.Position;
                // Example: 180 deg/s with a fixedDeltaTime of 0.02 allows 3.6 degrees, about 0.063
                // radians, per step.
                var maxRadians = tracked.Profile.HomingTurnSpeed
                               * Mathf.Deg2Rad
                               * Time.fixedDeltaTime;
                projectile.Velocity = TurnTowards(projectile.Velocity, desired, maxRadians);
            }

            return true;
        }

        private static void ShareTargets(
            List<(Projectile Projectile, Creature Target)> acquired)
        {
            if (acquired == null)
                return;

            foreach (var (projectile, target) in acquired)
                ProjectileNetwork.ShareTarget(projectile, target);
        }

        private static void RemoveExpired(List<ProjectileKey> expired)
        {
            if (expired == null)
                return;

            foreach (var key in expired)
            {
                Tracked.Remove(key);
                Targets.Remove(key);
            }
        }

        /// <summary>Checks turn clamping.</summary>
        internal static void Validate()
        {
            // A speed-10 forward vector turned 0.25 rad toward right should give about (2.47, 0,
            // 9.69). Its length stays 10 and it only partly turns, rather than snapping onto the
            // right axis.
            var steered =
                TurnTowards(Vector3.forward * 10f, Vector3.right, 0.25f);
            if (!Mathf.Approximately(steered.magnitude, 10f)
             || steered.x <= 0f
             || steered.z <= 0f)
                throw new InvalidOperationException("Homing steering validation failed.");
        }

        private static Creature NearestTarget(
            Projectile projectile,
            ProjectileProfile profile)
        {
            Creature best = null;
            var range = profile.HomingRange;
            // The search compares squared distances, starting from range squared (60 gives 3600).
            // A candidate must be strictly closer than the best so far, and each accepted one
            // tightens the bound.
            var bestDistance = range * range;
            var minimumDot = profile.HomingMinimumDot;
            // A zero velocity normalizes to zero and makes every dot 0, so candidates then pass
            // only when minimumDot is at most 0.
            var direction = projectile.Velocity.normalized;
            // Several items can share one creature, and this set skips repeats.
            var seen = new HashSet<Creature>();

            // Team and allegiance are deliberately ignored here.
            foreach (var item in ItemManager.Items.Values)
            {
                // This skips both plain null entries and destroyed Unity objects.
                if (item is null || !item)
                    continue;

                var candidate = item.Creature;
                if (!candidate
                 || candidate.IsDead
                 || item.Holder
                 || !seen.Add(candidate))
                    continue;

                var offset =
                    candidate.Rig.worldCenterOfMass - projectile.Position;
                var distance = offset.sqrMagnitude;
                // The dot is 1 for a target dead ahead and -1 for one directly behind. With the
                // default -0.25, a target at a right angle (dot 0) passes.
                if (distance >= bestDistance
                  || Vector3.Dot(direction, offset.normalized) < minimumDot)
                    continue;

                best = candidate;
                bestDistance = distance;
            }

            return best;
        }

        private static Creature CreatureFor(
            int objectId)
        {
            // Negative ids mean no target, which matches the -1 that Track stores.
            if (objectId < 0)
                return null;

            // This is a linear scan, and the first item with this id and a living creature wins.
            foreach (var item in ItemManager.Items.Values)
            {
                if (item && item.ObjectId == objectId &&
                    item.Creature && !item.Creature.IsDead)
                    return item.Creature;
            }

            return null;
        }

        private static Vector3 TurnTowards(
            Vector3 velocity,
            Vector3 desired,
            float maxRadians)
        {
            var speed = velocity.magnitude;
            // Zero speed or a zero offset returns the velocity unchanged instead of normalizing a
            // zero vector. A maxMagnitudeDelta of 0 keeps the speed fixed while the direction
            // turns.
            return speed <= Mathf.Epsilon || desired.sqrMagnitude <= Mathf.Epsilon
                ? velocity
                : Vector3.RotateTowards(
                    velocity,
                    desired.normalized * speed,
                    maxRadians,
                    0f);
        }

        /// <summary>
        /// Targets keeps ids separately from Tracked so they survive until the key expires. Both
        /// are cleared together in Clear and per key in RemoveExpired.
        /// </summary>
        private static readonly Dictionary<ProjectileKey, HomingProjectile>
            Tracked = new();
        private static readonly Dictionary<ProjectileKey, int>
            Targets = new();
        private static ConfigEntry<float> _range;
        private static ConfigEntry<float> _minimumForwardDot;
        private static ConfigEntry<float> _turnDegreesPerSecond;

        /// <summary>Immutable lookup entry.</summary>
        private readonly record struct HomingProjectile(
            Projectile Projectile,
            ProjectileProfile Profile,
            int TargetObjectId);
    }
}
