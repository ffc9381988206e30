/*
 * Defines the network data for a fired shot and its upgrade effects. ProjectileProfile packs a
 * flag set and fifteen tuning numbers into one immutable value. Capture builds a profile from a
 * weapon's enabled upgrades and the static tuning members of the upgrade classes. Clamped returns
 * a copy with the flags masked to the five defined bits and every number limited to a fixed range.
 * ShotBroadcast carries a profile along with an owner id, a starting projectile id and a count.
 * The three other broadcast structs carry homing targets, explosion requests and explosion events,
 * and all four implement FishNet's IBroadcast with value equality over every field.
 */
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Broadcast;
using FishNet.Connection;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UpgradeCore;
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using Object = System.Object;

namespace ExoticUpgrades
{
    /// <summary>
    /// The upgrade flags a shot carries; sent as one byte.
    /// </summary>
    [Flags]
    internal enum ProjectileEffects : byte
    {
        /// <summary>
        /// Flags combine by bitwise OR: Homing with Ricochet is 1 | 4 = 5, and all five flags
        /// together are 31. That leaves the byte's bits 32, 64 and 128 unused, and Clamped strips
        /// them.
        /// </summary>
        None = 0,
        Homing = 1,
        Explosive = 2,
        Ricochet = 4,
        SlowMo = 8,
        SplitShot = 16
    }

    /// <summary>
    /// Immutable snapshot of a shot's effect flags and tuning numbers. Its init accessors let
    /// `with` expressions, as in Clamped, build changed copies, and equality compares every field.
    /// </summary>
    internal readonly struct ProjectileProfile : IEquatable<ProjectileProfile>
    {
        /// <summary>
        /// Says which effects are active. The tuning fields below are filled whether or not their
        /// flag is set, because Capture always passes every value.
        /// </summary>
        private readonly ProjectileEffects _effects;
        /// <summary>
        /// Homing tuning comes from HomingBullets. Clamped limits the range to 0–250 and the turn
        /// speed to 0–1440.
        /// </summary>
        private readonly float _homingRange;
        /// <summary>
        /// Clamped limits this to -1..1, the full range of a dot product between unit vectors, so
        /// any value is kept in that span.
        /// </summary>
        private readonly float _homingMinimumDot;
        private readonly float _homingTurnSpeed;
        /// <summary>
        /// Explosion tuning comes from ExplosiveBullets. This is the only int among the explosion
        /// values, so it is clamped with the int overload to 0–1000.
        /// </summary>
        private readonly int _explosionDamage;
        private readonly float _explosionRadius;
        private readonly float _explosionForce;
        /// <summary>
        /// Ricochet tuning comes from RicochetBullets. Clamped limits the bounces to 0–12, the
        /// retention to 0–3 and the offset to 0–1.
        /// </summary>
        private readonly int _ricochetBounces;
        private readonly float _ricochetRetention;
        private readonly float _ricochetOffset;
        /// <summary>
        /// Slow-motion tuning comes from SlowMoBullets. The speed's lower clamp is 0.01 rather than
        /// 0, so a clamped profile never carries a zero or negative speed.
        /// </summary>
        private readonly float _slowSpeed;
        private readonly float _slowGravity;
        /// <summary>
        /// Split-shot tuning comes from SplitShotBullets. Clamped keeps the count at 1 or more, so
        /// a clamped profile always describes at least one projectile.
        /// </summary>
        private readonly int _splitCount;
        private readonly float _splitSpread;
        private readonly float _splitDamage;

        /// <summary>
        /// The parameter order is the order that Capture passes arguments in and that Deconstruct
        /// returns them in. Swapping two neighbouring parameters of the same type would still
        /// compile but would mix up values.
        /// </summary>
        public ProjectileProfile(ProjectileEffects Effects, float HomingRange, float HomingMinimumDot, float HomingTurnSpeed, int ExplosionDamage, float ExplosionRadius, float ExplosionForce, int RicochetBounces, float RicochetRetention, float RicochetOffset, float SlowSpeed, float SlowGravity, int SplitCount, float SplitSpread, float SplitDamage)
        {
            _effects = Effects;
            _homingRange = HomingRange;
            _homingMinimumDot = HomingMinimumDot;
            _homingTurnSpeed = HomingTurnSpeed;
            _explosionDamage = ExplosionDamage;
            _explosionRadius = ExplosionRadius;
            _explosionForce = ExplosionForce;
            _ricochetBounces = RicochetBounces;
            _ricochetRetention = RicochetRetention;
            _ricochetOffset = RicochetOffset;
            _slowSpeed = SlowSpeed;
            _slowGravity = SlowGravity;
            _splitCount = SplitCount;
            _splitSpread = SplitSpread;
            _splitDamage = SplitDamage;
        }

        /// <summary>
        /// The init accessor can write to the readonly field because init setters run only during
        /// construction or inside a `with` expression.
        /// </summary>
        public ProjectileEffects Effects
        {
            get { return _effects; }
            init { _effects = value; }
        }

        public float HomingRange
        {
            get { return _homingRange; }
            init { _homingRange = value; }
        }

        public float HomingMinimumDot
        {
            get { return _homingMinimumDot; }
            init { _homingMinimumDot = value; }
        }

        public float HomingTurnSpeed
        {
            get { return _homingTurnSpeed; }
            init { _homingTurnSpeed = value; }
        }

        public int ExplosionDamage
        {
            get { return _explosionDamage; }
            init { _explosionDamage = value; }
        }

        public float ExplosionRadius
        {
            get { return _explosionRadius; }
            init { _explosionRadius = value; }
        }

        public float ExplosionForce
        {
            get { return _explosionForce; }
            init { _explosionForce = value; }
        }

        public int RicochetBounces
        {
            get { return _ricochetBounces; }
            init { _ricochetBounces = value; }
        }

        public float RicochetRetention
        {
            get { return _ricochetRetention; }
            init { _ricochetRetention = value; }
        }

        public float RicochetOffset
        {
            get { return _ricochetOffset; }
            init { _ricochetOffset = value; }
        }

        public float SlowSpeed
        {
            get { return _slowSpeed; }
            init { _slowSpeed = value; }
        }

        public float SlowGravity
        {
            get { return _slowGravity; }
            init { _slowGravity = value; }
        }

        public int SplitCount
        {
            get { return _splitCount; }
            init { _splitCount = value; }
        }

        public float SplitSpread
        {
            get { return _splitSpread; }
            init { _splitSpread = value; }
        }

        public float SplitDamage
        {
            get { return _splitDamage; }
            init { _splitDamage = value; }
        }

        /// <summary>
        /// Builds the flag set by OR-ing one bit per enabled upgrade. For example, Explosive and
        /// SplitShot enabled gives 2 | 16 = 18. The tuning values are read from static members, not
        /// from the weapon, so two weapons differ only in their flags.
        /// </summary>
        internal static ProjectileProfile Capture(Weapon weapon)
        {
            var effects = ProjectileEffects.None;
            if (UpgradeState.IsEnabled(weapon, UpgradeState.Homing))
                effects |= ProjectileEffects.Homing;
            if (UpgradeState.IsEnabled(weapon, UpgradeState.Explosive))
                effects |= ProjectileEffects.Explosive;
            if (UpgradeState.IsEnabled(weapon, UpgradeState.Ricochet))
                effects |= ProjectileEffects.Ricochet;
            if (UpgradeState.IsEnabled(weapon, UpgradeState.SlowMo))
                effects |= ProjectileEffects.SlowMo;
            if (UpgradeState.IsEnabled(weapon, UpgradeState.SplitShot))
                effects |= ProjectileEffects.SplitShot;

            // The arguments must stay in the constructor's parameter order. Several neighbours
            // share a type, such as the three homing floats, so a swap would not fail to compile.
            return new ProjectileProfile(
                effects,
                HomingBullets.Range,
                HomingBullets.MinimumForwardDot,
                HomingBullets.TurnDegreesPerSecond,
                ExplosiveBullets.Damage,
                ExplosiveBullets.Radius,
                ExplosiveBullets.ItemForce,
                RicochetBullets.MaxBounces,
                RicochetBullets.SpeedRetention,
                RicochetBullets.SurfaceOffset,
                SlowMoBullets.ProjectileSpeed,
                SlowMoBullets.GravityMultiplier,
                SplitShotBullets.ProjectileCount,
                SplitShotBullets.SpreadDegrees,
                SplitShotBullets.DamageMultiplier);
        }

        /// <summary>
        /// Returns a bounded copy through `with`, and the profile it is called on is left
        /// unchanged. For example, SplitCount 0 becomes 1, SplitCount 40 becomes 12, and SlowSpeed
        /// 0 becomes 0.01.
        /// </summary>
        internal ProjectileProfile Clamped()
        {
            return this with
            {
                Effects = Effects & (ProjectileEffects.Homing | ProjectileEffects.Explosive |
                                     ProjectileEffects.Ricochet | ProjectileEffects.SlowMo |
                                     ProjectileEffects.SplitShot),
                HomingRange = Mathf.Clamp(HomingRange, 0f, 250f),
                HomingMinimumDot = Mathf.Clamp(HomingMinimumDot, -1f, 1f),
                HomingTurnSpeed = Mathf.Clamp(HomingTurnSpeed, 0f, 1440f),
                ExplosionDamage = Mathf.Clamp(ExplosionDamage, 0, 1000),
                ExplosionRadius = Mathf.Clamp(ExplosionRadius, 0f, 25f),
                ExplosionForce = Mathf.Clamp(ExplosionForce, 0f, 10000f),
                RicochetBounces = Mathf.Clamp(RicochetBounces, 0, 12),
                RicochetRetention = Mathf.Clamp(RicochetRetention, 0f, 3f),
                RicochetOffset = Mathf.Clamp(RicochetOffset, 0f, 1f),
                SlowSpeed = Mathf.Clamp(SlowSpeed, 0.01f, 500f),
                SlowGravity = Mathf.Clamp(SlowGravity, 0f, 5f),
                SplitCount = Mathf.Clamp(SplitCount, 1, 12),
                SplitSpread = Mathf.Clamp(SplitSpread, 0f, 180f),
                SplitDamage = Mathf.Clamp(SplitDamage, 0f, 5f)
            };
        }

        /// <summary>
        /// Produces text such as "ProjectileProfile { Effects = Homing, Explosive, HomingRange =
        /// 30, ... }". A Flags enum prints its set flags joined by ", ", and the float values use
        /// the current culture's number format.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("ProjectileProfile");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so the space before the closing brace is always
            // added.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends every property as "Name = value" in declaration order, separated by ", ".
        /// ToString supplies the surrounding type name and braces.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Effects = ");
            builder.Append(this.Effects.ToString());
            builder.Append(", HomingRange = ");
            builder.Append(this.HomingRange.ToString());
            builder.Append(", HomingMinimumDot = ");
            builder.Append(this.HomingMinimumDot.ToString());
            builder.Append(", HomingTurnSpeed = ");
            builder.Append(this.HomingTurnSpeed.ToString());
            builder.Append(", ExplosionDamage = ");
            builder.Append(this.ExplosionDamage.ToString());
            builder.Append(", ExplosionRadius = ");
            builder.Append(this.ExplosionRadius.ToString());
            builder.Append(", ExplosionForce = ");
            builder.Append(this.ExplosionForce.ToString());
            builder.Append(", RicochetBounces = ");
            builder.Append(this.RicochetBounces.ToString());
            builder.Append(", RicochetRetention = ");
            builder.Append(this.RicochetRetention.ToString());
            builder.Append(", RicochetOffset = ");
            builder.Append(this.RicochetOffset.ToString());
            builder.Append(", SlowSpeed = ");
            builder.Append(this.SlowSpeed.ToString());
            builder.Append(", SlowGravity = ");
            builder.Append(this.SlowGravity.ToString());
            builder.Append(", SplitCount = ");
            builder.Append(this.SplitCount.ToString());
            builder.Append(", SplitSpread = ");
            builder.Append(this.SplitSpread.ToString());
            builder.Append(", SplitDamage = ");
            builder.Append(this.SplitDamage.ToString());
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(ProjectileProfile), so the rules for `==` and `!=` are
        /// the same as Equals.
        /// </summary>
        public static bool operator !=(ProjectileProfile left, ProjectileProfile right)
        {
            return !(left == right);
        }

        public static bool operator ==(ProjectileProfile left, ProjectileProfile right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds each field's hash into a running value in declaration order by multiplying by a
        /// fixed constant and adding the next field's hash. Unchecked int overflow simply wraps.
        /// Profiles that are equal under Equals have equal field hashes, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((((((((((EqualityComparer<ProjectileEffects>.Default.GetHashCode(this._effects) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._homingRange)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._homingMinimumDot)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._homingTurnSpeed)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this._explosionDamage)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._explosionRadius)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._explosionForce)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this._ricochetBounces)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._ricochetRetention)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._ricochetOffset)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._slowSpeed)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._slowGravity)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this._splitCount)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._splitSpread)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._splitDamage);
        }

        public override bool Equals(Object obj)
        {
            // A boxed ShotBroadcast, a null or any other type returns false. Only a boxed
            // ProjectileProfile is unboxed and compared field by field.
            return obj is ProjectileProfile && Equals((ProjectileProfile)obj);
        }

        public bool Equals(ProjectileProfile other)
        {
            // Float fields are compared with float.Equals through EqualityComparer. Unlike `==` on
            // floats, this treats two NaN values as equal, so a profile that holds NaN still
            // equals itself.
            return EqualityComparer<ProjectileEffects>.Default.Equals(this._effects, other._effects) && EqualityComparer<float>.Default.Equals(this._homingRange, other._homingRange) && EqualityComparer<float>.Default.Equals(this._homingMinimumDot, other._homingMinimumDot) && EqualityComparer<float>.Default.Equals(this._homingTurnSpeed, other._homingTurnSpeed) && EqualityComparer<int>.Default.Equals(this._explosionDamage, other._explosionDamage) && EqualityComparer<float>.Default.Equals(this._explosionRadius, other._explosionRadius) && EqualityComparer<float>.Default.Equals(this._explosionForce, other._explosionForce) && EqualityComparer<int>.Default.Equals(this._ricochetBounces, other._ricochetBounces) && EqualityComparer<float>.Default.Equals(this._ricochetRetention, other._ricochetRetention) && EqualityComparer<float>.Default.Equals(this._ricochetOffset, other._ricochetOffset) && EqualityComparer<float>.Default.Equals(this._slowSpeed, other._slowSpeed) && EqualityComparer<float>.Default.Equals(this._slowGravity, other._slowGravity) && EqualityComparer<int>.Default.Equals(this._splitCount, other._splitCount) && EqualityComparer<float>.Default.Equals(this._splitSpread, other._splitSpread) && EqualityComparer<float>.Default.Equals(this._splitDamage, other._splitDamage);
        }

        /// <summary>
        /// Supports positional deconstruction, as in `var (effects, range, ...) = profile;`, with
        /// outputs in the constructor's parameter order.
        /// </summary>
        public void Deconstruct(out ProjectileEffects Effects, out float HomingRange, out float HomingMinimumDot, out float HomingTurnSpeed, out int ExplosionDamage, out float ExplosionRadius, out float ExplosionForce, out int RicochetBounces, out float RicochetRetention, out float RicochetOffset, out float SlowSpeed, out float SlowGravity, out int SplitCount, out float SplitSpread, out float SplitDamage)
        {
            Effects = this.Effects;
            HomingRange = this.HomingRange;
            HomingMinimumDot = this.HomingMinimumDot;
            HomingTurnSpeed = this.HomingTurnSpeed;
            ExplosionDamage = this.ExplosionDamage;
            ExplosionRadius = this.ExplosionRadius;
            ExplosionForce = this.ExplosionForce;
            RicochetBounces = this.RicochetBounces;
            RicochetRetention = this.RicochetRetention;
            RicochetOffset = this.RicochetOffset;
            SlowSpeed = this.SlowSpeed;
            SlowGravity = this.SlowGravity;
            SplitCount = this.SplitCount;
            SplitSpread = this.SplitSpread;
            SplitDamage = this.SplitDamage;
        }
    }

    /// <summary>
    /// FishNet broadcast describing one shot. It holds the firing object's id, a starting
    /// projectile id, a projectile count and the captured profile. The struct places no rule
    /// linking ProjectileCount to Profile.SplitCount.
    /// </summary>
    internal readonly struct ShotBroadcast : IBroadcast, IEquatable<ShotBroadcast>
    {
        private readonly int _ownerObjectId;
        private readonly uint _firstProjectileId;
        /// <summary>
        /// A ushort holds 0–65535. Casting a larger int count into it wraps instead of failing.
        /// </summary>
        private readonly ushort _projectileCount;
        /// <summary>
        /// The whole profile is nested, so this broadcast's equality and hash defer to
        /// ProjectileProfile's field-by-field versions.
        /// </summary>
        private readonly ProjectileProfile _profile;

        /// <summary>
        /// The parameter order matches Deconstruct. The profile is stored as given, so the
        /// constructor does no clamping.
        /// </summary>
        public ShotBroadcast(int OwnerObjectId, uint FirstProjectileId, ushort ProjectileCount, ProjectileProfile Profile)
        {
            this._ownerObjectId = OwnerObjectId;
            this._firstProjectileId = FirstProjectileId;
            this._projectileCount = ProjectileCount;
            this._profile = Profile;
        }

        public int OwnerObjectId
        {
            get { return _ownerObjectId; }
            init { _ownerObjectId = value; }
        }

        public uint FirstProjectileId
        {
            get { return _firstProjectileId; }
            init { _firstProjectileId = value; }
        }

        public ushort ProjectileCount
        {
            get { return _projectileCount; }
            init { _projectileCount = value; }
        }

        public ProjectileProfile Profile
        {
            get { return _profile; }
            init { _profile = value; }
        }

        /// <summary>
        /// The text nests the profile's own ToString, giving "ShotBroadcast { ..., Profile =
        /// ProjectileProfile { ... } }".
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("ShotBroadcast");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always adds the space before the closing brace.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("OwnerObjectId = ");
            builder.Append(this.OwnerObjectId.ToString());
            builder.Append(", FirstProjectileId = ");
            builder.Append(this.FirstProjectileId.ToString());
            builder.Append(", ProjectileCount = ");
            builder.Append(this.ProjectileCount.ToString());
            builder.Append(", Profile = ");
            builder.Append(this.Profile.ToString());
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(ShotBroadcast).
        /// </summary>
        public static bool operator !=(ShotBroadcast left, ShotBroadcast right)
        {
            return !(left == right);
        }

        public static bool operator ==(ShotBroadcast left, ShotBroadcast right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Combines the four fields in declaration order with the same multiply-and-add folding
        /// that ProjectileProfile uses. The profile part comes from ProjectileProfile.GetHashCode.
        /// </summary>
        public override int GetHashCode()
        {
            return ((EqualityComparer<int>.Default.GetHashCode(this._ownerObjectId) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this._firstProjectileId)) * -1521134295 + EqualityComparer<ushort>.Default.GetHashCode(this._projectileCount)) * -1521134295 + EqualityComparer<ProjectileProfile>.Default.GetHashCode(this._profile);
        }

        public override bool Equals(Object obj)
        {
            return obj is ShotBroadcast && Equals((ShotBroadcast)obj);
        }

        /// <summary>
        /// Two shots are equal only when the owner, the starting id, the count and every profile
        /// field match. Two broadcasts with the same ids but different tuning are not equal.
        /// </summary>
        public bool Equals(ShotBroadcast other)
        {
            return EqualityComparer<int>.Default.Equals(this._ownerObjectId, other._ownerObjectId) && EqualityComparer<uint>.Default.Equals(this._firstProjectileId, other._firstProjectileId) && EqualityComparer<ushort>.Default.Equals(this._projectileCount, other._projectileCount) && EqualityComparer<ProjectileProfile>.Default.Equals(this._profile, other._profile);
        }

        public void Deconstruct(out int OwnerObjectId, out uint FirstProjectileId, out ushort ProjectileCount, out ProjectileProfile Profile)
        {
            OwnerObjectId = this.OwnerObjectId;
            FirstProjectileId = this.FirstProjectileId;
            ProjectileCount = this.ProjectileCount;
            Profile = this.Profile;
        }
    }

    /// <summary>
    /// FishNet broadcast pairing a projectile, named by an owner object id and a projectile id,
    /// with a target object id. It uses the same owner and projectile id pair as
    /// ExplosionRequestBroadcast.
    /// </summary>
    internal readonly struct HomingTargetBroadcast : IBroadcast, IEquatable<HomingTargetBroadcast>
    {
        /// <summary>
        /// An int, like TargetObjectId, while the projectile id is a uint, matching ShotBroadcast's
        /// FirstProjectileId.
        /// </summary>
        private readonly int _ownerObjectId;
        private readonly uint _projectileId;
        private readonly int _targetObjectId;

        public HomingTargetBroadcast(int OwnerObjectId, uint ProjectileId, int TargetObjectId)
        {
            this._ownerObjectId = OwnerObjectId;
            this._projectileId = ProjectileId;
            this._targetObjectId = TargetObjectId;
        }

        public int OwnerObjectId
        {
            get { return _ownerObjectId; }
            init { _ownerObjectId = value; }
        }

        public uint ProjectileId
        {
            get { return _projectileId; }
            init { _projectileId = value; }
        }

        public int TargetObjectId
        {
            get { return _targetObjectId; }
            init { _targetObjectId = value; }
        }

        /// <summary>
        /// Prints "HomingTargetBroadcast { OwnerObjectId = ..., ProjectileId = ..., TargetObjectId
        /// = ... }".
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HomingTargetBroadcast");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("OwnerObjectId = ");
            builder.Append(this.OwnerObjectId.ToString());
            builder.Append(", ProjectileId = ");
            builder.Append(this.ProjectileId.ToString());
            builder.Append(", TargetObjectId = ");
            builder.Append(this.TargetObjectId.ToString());
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(HomingTargetBroadcast).
        /// </summary>
        public static bool operator !=(HomingTargetBroadcast left, HomingTargetBroadcast right)
        {
            return !(left == right);
        }

        public static bool operator ==(HomingTargetBroadcast left, HomingTargetBroadcast right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds the owner id, projectile id and target id in that order. The same three values in
        /// another order hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<int>.Default.GetHashCode(this._ownerObjectId) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this._projectileId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this._targetObjectId);
        }

        public override bool Equals(Object obj)
        {
            return obj is HomingTargetBroadcast && Equals((HomingTargetBroadcast)obj);
        }

        /// <summary>
        /// All three ids must match. The same projectile paired with a different target is a
        /// different message.
        /// </summary>
        public bool Equals(HomingTargetBroadcast other)
        {
            return EqualityComparer<int>.Default.Equals(this._ownerObjectId, other._ownerObjectId) && EqualityComparer<uint>.Default.Equals(this._projectileId, other._projectileId) && EqualityComparer<int>.Default.Equals(this._targetObjectId, other._targetObjectId);
        }

        /// <summary>
        /// Outputs are in the constructor's order: owner, projectile, target.
        /// </summary>
        public void Deconstruct(out int OwnerObjectId, out uint ProjectileId, out int TargetObjectId)
        {
            OwnerObjectId = this.OwnerObjectId;
            ProjectileId = this.ProjectileId;
            TargetObjectId = this.TargetObjectId;
        }
    }

    /// <summary>
    /// FishNet broadcast naming a projectile by owner and projectile id together with a world
    /// position. It carries no radius, force or damage; those numbers appear only in the
    /// ProjectileProfile sent in ShotBroadcast.
    /// </summary>
    internal readonly struct ExplosionRequestBroadcast : IBroadcast, IEquatable<ExplosionRequestBroadcast>
    {
        private readonly int _ownerObjectId;
        private readonly uint _projectileId;
        /// <summary>
        /// Vector3 is a struct, so the position is stored by value in this broadcast.
        /// </summary>
        private readonly Vector3 _position;

        public ExplosionRequestBroadcast(int OwnerObjectId, uint ProjectileId, Vector3 Position)
        {
            this._ownerObjectId = OwnerObjectId;
            this._projectileId = ProjectileId;
            this._position = Position;
        }

        public int OwnerObjectId
        {
            get { return _ownerObjectId; }
            init { _ownerObjectId = value; }
        }

        public uint ProjectileId
        {
            get { return _projectileId; }
            init { _projectileId = value; }
        }

        public Vector3 Position
        {
            get { return _position; }
            init { _position = value; }
        }

        /// <summary>
        /// Prints "ExplosionRequestBroadcast { ... }". The position uses Vector3.ToString, which
        /// rounds the components for display.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("ExplosionRequestBroadcast");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("OwnerObjectId = ");
            builder.Append(this.OwnerObjectId.ToString());
            builder.Append(", ProjectileId = ");
            builder.Append(this.ProjectileId.ToString());
            builder.Append(", Position = ");
            builder.Append(this.Position.ToString());
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(ExplosionRequestBroadcast).
        /// </summary>
        public static bool operator !=(ExplosionRequestBroadcast left, ExplosionRequestBroadcast right)
        {
            return !(left == right);
        }

        public static bool operator ==(ExplosionRequestBroadcast left, ExplosionRequestBroadcast right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds the owner id, projectile id and position hash in declaration order.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<int>.Default.GetHashCode(this._ownerObjectId) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this._projectileId)) * -1521134295 + EqualityComparer<Vector3>.Default.GetHashCode(this._position);
        }

        public override bool Equals(Object obj)
        {
            return obj is ExplosionRequestBroadcast && Equals((ExplosionRequestBroadcast)obj);
        }

        /// <summary>
        /// EqualityComparer&lt;Vector3&gt;.Default calls Vector3.Equals, which compares components
        /// exactly. It does not use the tolerance of Unity's Vector3 `==`, so positions that differ
        /// by a tiny amount are not equal.
        /// </summary>
        public bool Equals(ExplosionRequestBroadcast other)
        {
            return EqualityComparer<int>.Default.Equals(this._ownerObjectId, other._ownerObjectId) && EqualityComparer<uint>.Default.Equals(this._projectileId, other._projectileId) && EqualityComparer<Vector3>.Default.Equals(this._position, other._position);
        }

        /// <summary>
        /// Outputs are in the constructor's order: owner, projectile, position.
        /// </summary>
        public void Deconstruct(out int OwnerObjectId, out uint ProjectileId, out Vector3 Position)
        {
            OwnerObjectId = this.OwnerObjectId;
            ProjectileId = this.ProjectileId;
            Position = this.Position;
        }
    }

    /// <summary>
    /// FishNet broadcast holding only a position, a radius and a force. It names no owner,
    /// projectile or damage, so the message alone cannot be linked back to a particular shot.
    /// </summary>
    internal readonly struct ExplosionEventBroadcast : IBroadcast, IEquatable<ExplosionEventBroadcast>
    {
        private readonly Vector3 _position;
        /// <summary>
        /// The radius and force are plain floats with no clamping in this struct. Any bounds come
        /// from whatever value the sender passes.
        /// </summary>
        private readonly float _radius;
        private readonly float _force;

        public ExplosionEventBroadcast(Vector3 Position, float Radius, float Force)
        {
            this._position = Position;
            this._radius = Radius;
            this._force = Force;
        }

        public Vector3 Position
        {
            get { return _position; }
            init { _position = value; }
        }

        public float Radius
        {
            get { return _radius; }
            init { _radius = value; }
        }

        public float Force
        {
            get { return _force; }
            init { _force = value; }
        }

        /// <summary>
        /// Prints "ExplosionEventBroadcast { Position = ..., Radius = ..., Force = ... }". The
        /// floats use the current culture's format.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("ExplosionEventBroadcast");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Position = ");
            builder.Append(this.Position.ToString());
            builder.Append(", Radius = ");
            builder.Append(this.Radius.ToString());
            builder.Append(", Force = ");
            builder.Append(this.Force.ToString());
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(ExplosionEventBroadcast).
        /// </summary>
        public static bool operator !=(ExplosionEventBroadcast left, ExplosionEventBroadcast right)
        {
            return !(left == right);
        }

        public static bool operator ==(ExplosionEventBroadcast left, ExplosionEventBroadcast right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds the position, radius and force hashes in declaration order.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<Vector3>.Default.GetHashCode(this._position) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._radius)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this._force);
        }

        public override bool Equals(Object obj)
        {
            return obj is ExplosionEventBroadcast && Equals((ExplosionEventBroadcast)obj);
        }

        /// <summary>
        /// The position is compared exactly through Vector3.Equals, and the floats through
        /// float.Equals, where NaN equals NaN.
        /// </summary>
        public bool Equals(ExplosionEventBroadcast other)
        {
            return EqualityComparer<Vector3>.Default.Equals(this._position, other._position) && EqualityComparer<float>.Default.Equals(this._radius, other._radius) && EqualityComparer<float>.Default.Equals(this._force, other._force);
        }

        /// <summary>
        /// Outputs are in the constructor's order: position, radius, force.
        /// </summary>
        public void Deconstruct(out Vector3 Position, out float Radius, out float Force)
        {
            Position = this.Position;
            Radius = this.Radius;
            Force = this.Force;
        }
    }
}
