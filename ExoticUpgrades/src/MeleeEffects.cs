/*
 * Adds melee upgrade effects for weapons held by the local client: a knife pursuit that steers the
 * holder toward a visible target and strikes once in range, a follow-up knuckles punch after a
 * first hit, and scaled knockback and damage on hits. Update runs each frame, advancing pursuits
 * before pending follow-ups. All state sits in static collections keyed by Melee, and Reset clears
 * them together. Private native members are reached through reflection, and Validate throws if any
 * lookup failed. Initialize must bind the config before any clamped property or Update reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace ExoticUpgrades;

internal static class MeleeEffects
{
    /// <summary>
    /// Resolved once at type load; StartAttackingMethod is invoked with target, side, a flag and a
    /// local hit point.
    /// </summary>
    private static readonly MethodInfo CanAttackMethod = AccessTools.Method(typeof(Melee), "CanAttack");
    private static readonly MethodInfo StartAttackingMethod = AccessTools.Method(typeof(Melee), "StartAttacking");
    private static readonly AccessTools.FieldRef<Melee, float> RangeRef = AccessTools.FieldRefAccess<Melee, float>("_range");
    /// <summary>
    /// Knuckles primed for a follow-up; the next first hit consumes the entry.
    /// </summary>
    private static readonly HashSet<Melee> PrimedOneTwo = [];
    /// <summary>
    /// Melee whose current strike is the follow-up; ModifyHit scales damage while it is present and
    /// OnHit removes it.
    /// </summary>
    private static readonly HashSet<Melee> SecondStrikes = [];
    private static readonly Dictionary<Melee, Pursuit> Pursuits = [];
    /// <summary>
    /// Queued follow-up punches, each waiting for its ExecuteAt time and for the weapon to be able
    /// to attack.
    /// </summary>
    private static readonly List<SecondAttack> PendingSeconds = [];

    private static ConfigEntry<float> _cleaveDamage = null!;
    private static ConfigEntry<float> _cleaveRadius = null!;
    private static ConfigEntry<int> _cleaveTargets = null!;
    private static ConfigEntry<float> _heavyForce = null!;
    private static ConfigEntry<float> _oneTwoDamage = null!;
    private static ConfigEntry<float> _oneTwoDelay = null!;
    private static ConfigEntry<float> _pursuitRange = null!;
    private static ConfigEntry<float> _pursuitStopDistance = null!;
    private static ConfigEntry<float> _pursuitSpeed = null!;

    /// <summary>
    /// Clamping keeps out-of-range config usable, e.g. a Radius of 20 reads as 8 and a negative
    /// ExtraTargets reads as 0.
    /// </summary>
    internal static float CleaveDamageMultiplier => Mathf.Clamp(_cleaveDamage.Value, 0f, 2f);
    internal static float CleaveRadius => Mathf.Clamp(_cleaveRadius.Value, 0f, 8f);
    internal static int CleaveTargetCount => Mathf.Clamp(_cleaveTargets.Value, 0, 8);
    internal static float HeavyForceMultiplier => Mathf.Clamp(_heavyForce.Value, 1f, 10f);
    internal static float PursuitSpeedMultiplier => Mathf.Clamp(_pursuitSpeed.Value, 1f, 100f);

    internal static float NativeRange(Melee melee) => RangeRef(melee);

    internal static void Initialize(ConfigFile config)
    {
        _cleaveDamage = config.Bind("Melee.Cleave", "DamageMultiplier", 0.65f, "Damage dealt to each extra target relative to the normal strike.");
        _cleaveRadius = config.Bind("Melee.Cleave", "Radius", 2.5f, "Radius in metres around the original impact.");
        _cleaveTargets = config.Bind("Melee.Cleave", "ExtraTargets", 2, "Maximum extra targets hit by one strike.");
        _heavyForce = config.Bind("Melee.HeavyHitter", "KnockbackMultiplier", 3f, "Knuckles knockback multiplier. Damage is unchanged.");
        _oneTwoDamage = config.Bind("Melee.OneTwo", "SecondHitDamageMultiplier", 0.6f, "Damage multiplier for the second punch.");
        _oneTwoDelay = config.Bind("Melee.OneTwo", "SecondPunchDelay", 0.08f, "Minimum delay before the follow-up punch.");
        _pursuitRange = config.Bind("Melee.CoDLike", "TargetRange", 8f, "Maximum distance for acquiring a target inside the current camera FOV.");
        _pursuitStopDistance = config.Bind("Melee.CoDLike", "AttackDistanceMultiplier", 0.8f, "Fraction of the Knife's native range at which pursuit attacks.");
        _pursuitSpeed = config.Bind("Melee.CoDLike", "PursuitSpeedMultiplier", 20f, "Native movement speed multiplier while pursuing a target.");
    }

    internal static void Update()
    {
        UpdatePursuits();
        UpdateSecondAttacks();
    }

    /// <summary>
    /// Succeeds only for a locally held knife with the upgrade and a target in view; a new pursuit
    /// replaces any existing one for the same weapon.
    /// </summary>
    internal static bool TryBeginPursuit(Melee melee)
    {
        if (!LocalHeld(melee) || !UpgradeState.IsKnife(melee) || !UpgradeState.IsEnabled(melee, UpgradeState.CodLike))
            return false;
        var attacker = melee.Holder;
        var target = FindTarget(attacker, Mathf.Clamp(_pursuitRange.Value, 1f, 40f));
        if (target is null)
            return false;
        Pursuits[melee] = new Pursuit(attacker, target.Value.Transform, target.Value.WorldPoint);
        return true;
    }

    internal static void EndPursuit(Melee melee) => Pursuits.Remove(melee);

    /// <summary>
    /// Flattens the direction to the target onto the ground and rotates it into the player's frame,
    /// so a target straight ahead gives (0, 1). After the attack, input is zeroed and false is
    /// returned, so no speed override applies.
    /// </summary>
    private static bool ApplyPursuitInput(PlayerMovement movement, ref Vector2 input)
    {
        var pursuit = FindPursuit(movement);
        if (pursuit is null)
            return false;
        if (pursuit.Attacked)
        {
            input = Vector2.zero;
            return false;
        }
        var world = pursuit.WorldPoint - pursuit.Player.Transform.position;
        world.y = 0f;
        var local = Quaternion.Inverse(pursuit.Player.CurPlayerRot) * world.normalized;
        input = new Vector2(local.x, local.z);
        return true;
    }

    internal readonly record struct MovementState(Vector2 Input, float WalkSpeed, float SprintSpeed, float CurrentSpeed, float TargetSpeed, float TransitionStart, float TransitionPercent);

    /// <summary>
    /// The snapshot is taken before any change, so passing it to RestoreMovement undoes both input
    /// and speeds. With walk 4 and sprint 6 at multiplier 20, all speeds become 120 and
    /// transitionPercent 1 skips any ramp.
    /// </summary>
    internal static MovementState ApplyPursuitMovement(PlayerMovement movement, ref Vector2 input, ref float walkSpeed, ref float sprintSpeed, ref float currentSpeed, ref float targetSpeed, ref float transitionStart, ref float transitionPercent)
    {
        var state = new MovementState(input, walkSpeed, sprintSpeed, currentSpeed, targetSpeed, transitionStart, transitionPercent);
        if (!ApplyPursuitInput(movement, ref input))
            return state;
        var speed = Mathf.Max(walkSpeed, sprintSpeed) * PursuitSpeedMultiplier;
        walkSpeed = sprintSpeed = currentSpeed = targetSpeed = transitionStart = speed;
        transitionPercent = 1f;
        return state;
    }

    /// <summary>
    /// Writes back every value captured in the snapshot, including input zeroed after an attack.
    /// </summary>
    internal static void RestoreMovement(ref Vector2 input, ref float walkSpeed, ref float sprintSpeed, ref float currentSpeed, ref float targetSpeed, ref float transitionStart, ref float transitionPercent, MovementState state)
    {
        input = state.Input;
        walkSpeed = state.WalkSpeed;
        sprintSpeed = state.SprintSpeed;
        currentSpeed = state.CurrentSpeed;
        targetSpeed = state.TargetSpeed;
        transitionStart = state.TransitionStart;
        transitionPercent = state.TransitionPercent;
    }

    internal static void PrimeOneTwo(Melee melee)
    {
        if (LocalHeld(melee) && UpgradeState.IsKnuckles(melee) && UpgradeState.IsEnabled(melee, UpgradeState.OneTwo))
            PrimedOneTwo.Add(melee);
    }

    /// <summary>
    /// A follow-up hit is neither reported to the network nor allowed to queue another, so the
    /// chain stops at two punches. The side flips between 0 and 1, and the delay is clamped to 0..1
    /// seconds. A non-local or missing target drops any follow-up flag.
    /// </summary>
    internal static void OnHit(Melee melee, Transform target, Vector3 localHitPoint, int side)
    {
        if (!LocalHeld(melee) || target == null)
        {
            SecondStrikes.Remove(melee);
            return;
        }
        var wasSecond = SecondStrikes.Remove(melee);
        if (!wasSecond)
            MeleeNetwork.ReportHit(melee, target, target.TransformPoint(localHitPoint));
        if (!wasSecond && PrimedOneTwo.Remove(melee))
            PendingSeconds.Add(new SecondAttack(melee, target, localHitPoint, 1 - side, Time.time + Mathf.Clamp(_oneTwoDelay.Value, 0f, 1f)));
    }

    /// <summary>
    /// Follow-up damage example: 20 × 0.6 = 12; the result is never below 1, and the multiplier is
    /// clamped to 0..2.
    /// </summary>
    internal static void ModifyHit(Player attacker, ref int damage, ref Vector3 force)
    {
        if (attacker == null || attacker.Holding.HeldItem is not Melee melee || !LocalHeld(melee))
            return;
        if (UpgradeState.IsKnuckles(melee) && UpgradeState.IsEnabled(melee, UpgradeState.HeavyHitter))
            force *= HeavyForceMultiplier;
        if (SecondStrikes.Contains(melee))
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * Mathf.Clamp(_oneTwoDamage.Value, 0f, 2f)));
    }

    internal static void Reset()
    {
        PrimedOneTwo.Clear();
        SecondStrikes.Clear();
        Pursuits.Clear();
        PendingSeconds.Clear();
    }

    /// <summary>
    /// Throws when a reflected member could not be resolved.
    /// </summary>
    internal static void Validate()
    {
        if (RangeRef is null || CanAttackMethod is null || StartAttackingMethod is null)
            throw new InvalidOperationException("Required native melee methods were not found.");
    }

    /// <summary>
    /// Removals are collected and applied after the loop, since the dictionary cannot change while
    /// enumerated. Stop distance example: native range 2 × 0.8 = 1.6. Attacked is set only when
    /// StartAttack succeeds, so a blocked attack retries next frame.
    /// </summary>
    private static void UpdatePursuits()
    {
        List<Melee>? finished = null;
        foreach (var (melee, pursuit) in Pursuits)
        {
            if (!LocalHeld(melee) || !RefreshTarget(pursuit))
            {
                finished ??= [];
                finished.Add(melee);
                continue;
            }
            var point = TargetPoint(pursuit.Transform!);
            pursuit.WorldPoint = point;
            var stopDistance = NativeRange(melee) * Mathf.Clamp(_pursuitStopDistance.Value, 0.25f, 1f);
            if (!pursuit.Attacked && Vector3.Distance(pursuit.Player.Transform.position, point) <= stopDistance)
                pursuit.Attacked = StartAttack(melee, pursuit.Transform!, point);
        }
        if (finished is not null)
            foreach (var melee in finished)
                Pursuits.Remove(melee);
    }

    /// <summary>
    /// Keeps the current target while it is alive and visible; otherwise picks the nearest new one,
    /// and false ends the pursuit.
    /// </summary>
    private static bool RefreshTarget(Pursuit pursuit)
    {
        if (pursuit.Transform != null && TargetIsAlive(pursuit.Transform) && HasLineOfSight(pursuit.Player, TargetPoint(pursuit.Transform)))
            return true;
        var target = FindTarget(pursuit.Player, Mathf.Clamp(_pursuitRange.Value, 1f, 40f));
        if (target is null)
            return false;
        pursuit.Transform = target.Value.Transform;
        pursuit.WorldPoint = target.Value.WorldPoint;
        return true;
    }

    /// <summary>
    /// Iterates backward so RemoveAt does not skip entries. The weapon is marked as a second strike
    /// before the attack starts, so the resulting hit is handled as the follow-up.
    /// </summary>
    private static void UpdateSecondAttacks()
    {
        for (var index = PendingSeconds.Count - 1; index >= 0; index--)
        {
            var pending = PendingSeconds[index];
            if (pending.Melee == null || pending.Target == null || !LocalHeld(pending.Melee))
            {
                PendingSeconds.RemoveAt(index);
                continue;
            }
            // Entries not yet due, or whose weapon cannot attack yet, stay queued.
            if (Time.time < pending.ExecuteAt || !(bool)CanAttackMethod.Invoke(pending.Melee, [])!)
                continue;
            PendingSeconds.RemoveAt(index);
            SecondStrikes.Add(pending.Melee);
            _ = StartAttackingMethod.Invoke(pending.Melee, [pending.Target, pending.Side, true, pending.LocalHitPoint]);
        }
    }

    /// <summary>
    /// Returns false without attacking when the native check refuses; the strike always uses side
    /// 0.
    /// </summary>
    private static bool StartAttack(Melee melee, Transform target, Vector3 worldPoint)
    {
        if (!(bool)CanAttackMethod.Invoke(melee, [])!)
            return false;
        _ = StartAttackingMethod.Invoke(melee, [target, 0, true, target.InverseTransformPoint(worldPoint)]);
        return true;
    }

    /// <summary>
    /// Linear scan returning the first pursuit whose player owns this movement component.
    /// </summary>
    private static Pursuit? FindPursuit(PlayerMovement movement)
    {
        foreach (var pursuit in Pursuits.Values)
            if (pursuit.Player.Movement == movement)
                return pursuit;
        return null;
    }

    /// <summary>
    /// The cone test uses half the camera FOV, falling back to 70 degrees without a camera: half of
    /// 70 is 35 and cos 35° ≈ 0.819. The candidate closest to the camera that passes the cone and
    /// sight tests wins.
    /// </summary>
    private static TargetCandidate? FindTarget(Player player, float range)
    {
        TargetCandidate? best = null;
        var minimumDot = Mathf.Cos((player.CurCam ? player.CurCam.fieldOfView : 70f) * 0.5f * Mathf.Deg2Rad);
        foreach (var collider in Physics.OverlapSphere(player.CamObject.position, range, GameInfo.ItemPartLayer | GameInfo.PlayerLayers))
        {
            var candidate = CandidateFor(player, collider.transform);
            if (candidate is null || !InsideFov(player, candidate.Value.WorldPoint, minimumDot) || !HasLineOfSight(player, candidate.Value.WorldPoint))
                continue;
            if (best is null || candidate.Value.Distance < best.Value.Distance)
                best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Any living creature item qualifies; other players qualify only when friendly fire is on and
    /// they are alive and not the attacker.
    /// </summary>
    private static TargetCandidate? CandidateFor(Player attacker, Transform transform)
    {
        var item = ItemManager.Get(transform);
        if (item != null && item.Creature != null && !item.Creature.IsDead)
        {
            var point = TargetPoint(transform);
            return new TargetCandidate(transform, point, Vector3.Distance(attacker.CamObject.position, point));
        }
        var victim = PlayerManager.GetPlayerFromBodyPart(transform);
        if (victim == null || victim == attacker || victim.Dying.IsDead || !ServerSettings.UseFriendlyFire)
            return null;
        var playerPoint = TargetPoint(transform);
        return new TargetCandidate(transform, playerPoint, Vector3.Distance(attacker.CamObject.position, playerPoint));
    }

    /// <summary>
    /// Compares the cosine between camera forward and the direction to the point against the cone's
    /// minimum.
    /// </summary>
    private static bool InsideFov(Player player, Vector3 point, float minimumDot)
        => Vector3.Dot(player.CamObject.forward, (point - player.CamObject.position).normalized) >= minimumDot;

    /// <summary>
    /// Only the level layer blocks sight, so other players or items between camera and target do
    /// not.
    /// </summary>
    private static bool HasLineOfSight(Player player, Vector3 point)
    {
        var direction = point - player.CamObject.position;
        return !Physics.Raycast(player.CamObject.position, direction.normalized, direction.magnitude, GameInfo.LevelLayer);
    }

    /// <summary>
    /// Aims at the collider's bounds centre when one exists, otherwise at the transform origin.
    /// </summary>
    private static Vector3 TargetPoint(Transform target)
        => target.TryGetComponent<Collider>(out var collider) ? collider.bounds.center : target.position;

    /// <summary>
    /// Creature items are checked first; anything that is neither a creature nor a player body part
    /// counts as dead.
    /// </summary>
    private static bool TargetIsAlive(Transform target)
    {
        var item = ItemManager.Get(target);
        if (item != null && item.Creature != null)
            return !item.Creature.IsDead;
        var player = PlayerManager.GetPlayerFromBodyPart(target);
        return player != null && !player.Dying.IsDead;
    }

    /// <summary>
    /// Mutable so UpdatePursuits and RefreshTarget can retarget and mark the attack in place.
    /// </summary>
    private sealed class Pursuit(Player player, Transform? transform, Vector3 worldPoint)
    {
        internal Player Player { get; } = player;
        internal Transform? Transform { get; set; } = transform;
        internal Vector3 WorldPoint { get; set; } = worldPoint;
        internal bool Attacked { get; set; }
    }

    private readonly record struct TargetCandidate(Transform Transform, Vector3 WorldPoint, float Distance);
    private readonly record struct SecondAttack(Melee Melee, Transform Target, Vector3 LocalHitPoint, int Side, float ExecuteAt);

    /// <summary>
    /// Follow-ups and pursuits apply only on the client that owns the holder.
    /// </summary>
    private static bool LocalHeld(Melee melee) => melee != null && melee.Holder != null && melee.Holder.Owner.IsLocalClient;
}
