// Stand-in for the game: melee swings (target, attack, hit), hits on items, creatures and players, plain; only what the plug-ins and the start call.
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;
using UnityEngine.InputSystem;

// A melee weapon's edge: the damage of a hit and its knockback force.
public class Sharpness
{
    public int Damage;
    public float Knockback;
}

public partial class Melee
{
    [SerializeField] private float _range;
    [SerializeField] private float _cooldown = 0.4f;
    [SerializeField] private Sharpness _sharpness = new Sharpness { Damage = 10, Knockback = 2f };
    private Transform[] _curTarget = new Transform[2];
    private Vector3[] _targetHitPoint = new Vector3[2];
    private float _lastAttackTime = float.NegativeInfinity;
    private int _nextSide;
    private Vector3 _foundPoint;

    // What the last swing did (for the host's swing command).
    public string LastSwing { get; internal set; } = "";

    internal void SetCombatData(float range, float cooldown, Sharpness sharpness)
    {
        _range = range;
        _cooldown = cooldown;
        _sharpness = sharpness;
    }

    public Sharpness GetCurSharpness() => _sharpness;

    internal void PressPrimary() => PrimaryInput(new InputAction.CallbackContext(GameInfo.Input.actions["PlayerPrimary"], 1f));

    internal void ReleasePrimary() => PrimaryInputCancel(new InputAction.CallbackContext(GameInfo.Input.actions["PlayerPrimary"], 0f));

    // Primary input: a swing at the nearest target in front (knuckles alternate sides).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrimaryInput(InputAction.CallbackContext context)
    {
        if (!Holder || !CanAttack())
        {
            LastSwing = "not ready";
            return;
        }
        var target = FindAttackTarget(false);
        if (!target)
        {
            _lastAttackTime = Time.time;
            LastSwing = "no target";
            Debug.Log($"[Melee] {Holder.SteamName} swings {GetName()}: no target");
            return;
        }
        var side = _nextSide;
        if (UsePunchSoundOnHit)
            _nextSide = 1 - _nextSide;
        StartAttacking(target, side, false, target.InverseTransformPoint(_foundPoint));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrimaryInputCancel(InputAction.CallbackContext context)
    {
        _curTarget[0] = null;
        _curTarget[1] = null;
    }

    private bool CanAttack() => Holder && Time.time - _lastAttackTime >= _cooldown;

    // The nearest creature (or, with friendly fire, player) part within range in front of the camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Transform FindAttackTarget(bool extraCheckMidAttack)
    {
        var cam = Holder.CamObject;
        Transform best = null;
        var bestDistance = float.MaxValue;
        foreach (var collider in Physics.OverlapSphere(cam.position, _range, GameInfo.ItemPartLayer | GameInfo.PlayerLayers))
        {
            var part = collider.transform;
            var point = collider.bounds.center;
            var item = ItemManager.Get(part);
            if (item)
            {
                if (item.Holder || !item.Creature || item.Creature.IsDead)
                    continue;
            }
            else
            {
                var player = PlayerManager.GetPlayerFromBodyPart(part);
                if (!player || player == Holder || player.Dying.IsDead || !ServerSettings.UseFriendlyFire)
                    continue;
            }
            var offset = point - cam.position;
            if (Vector3.Dot(cam.forward, offset.normalized) < 0.5f || offset.magnitude >= bestDistance)
                continue;
            best = part;
            bestDistance = offset.magnitude;
            _foundPoint = point;
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartAttacking(Transform target, int side, bool forced, Vector3 localHitPoint)
    {
        _lastAttackTime = Time.time;
        _curTarget[side] = target;
        _targetHitPoint[side] = localHitPoint;
        HitTarget(side);
    }

    // The swing lands: the sharpness damage and a knockback away from the camera go to the item or player hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HitTarget(int side)
    {
        var target = _curTarget[side];
        if (!target || !Holder)
            return;
        var point = target.TransformPoint(_targetHitPoint[side]);
        var sharpness = GetCurSharpness();
        var damage = sharpness.Damage;
        var force = (point - Holder.CamObject.position).normalized * sharpness.Knockback;
        var item = ItemManager.Get(target);
        string victim;
        if (item)
        {
            item.LocalHit(Holder, ref damage, ref force);
            victim = item.name;
        }
        else
        {
            var player = PlayerManager.GetPlayerFromBodyPart(target);
            if (!player)
                return;
            player.Vitals.LocalHit(Holder, ref damage, ref force);
            victim = player.SteamName;
        }
        LastSwing = $"hit {victim} for {damage} (side {side}, force {force})";
        Debug.Log($"[Melee] {Holder.SteamName} {GetName()} {LastSwing}");
    }
}

public partial class Item
{
    // A hit from this peer's player: a creature loses HP (on the server), the body is pushed by the force.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Player player, ref int damage, ref Vector3 force)
    {
        var creature = Creature;
        if (creature && !creature.IsDead && InstanceFinder.IsServerStarted)
        {
            creature.ServerChangeHp(damage);
            creature.ObserverHit(player, transform.position, force.normalized, damage);
        }
        if (Rig && !Holder)
        {
            RigidbodySync?.StartSimulateLocal(Rig.velocity, Vector3.zero);
            Rig.AddForce(force, ForceMode.Impulse);
        }
    }
}

public partial class Creature
{
    // Server: the creature loses the damage in HP (dead at 0).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerChangeHp(int damage)
    {
        if (IsDead)
            return;
        HP = Mathf.Max(0, HP - damage);
        Debug.Log($"[Creature] {GetName()} #{ObjectId} takes {damage}: HP {HP}{(IsDead ? " (dead)" : "")}");
    }

    public void ObserverHit(Player attacker, Vector3 position, Vector3 direction, int damage) =>
        Debug.Log($"[Hit] {GetName()} #{ObjectId} hit by {(attacker ? attacker.SteamName : "nobody")} for {damage} at {position}");

    public void ObserverExplosionHit(Player attacker, Vector3 direction, int damage) =>
        Debug.Log($"[Hit] {GetName()} #{ObjectId} caught in {(attacker ? attacker.SteamName : "nobody")}'s explosion for {damage}");
}

public partial class PlayerVitals
{
    // A hit from this peer's player: the player is hurt (on the server) and pushed by the force.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Player playerWhoHit, ref int damage, ref Vector3 force)
    {
        var position = _player.Transform.position;
        if (InstanceFinder.IsServerStarted && !_player.Dying.IsDead)
        {
            TakeDamage(damage, position, force.normalized, true);
            ObserverHit(playerWhoHit, position, force.normalized, damage, DamageType.Melee);
        }
        _player.Transform.position += force * Time.fixedDeltaTime;
    }

    public void ObserverHit(Player attacker, Vector3 position, Vector3 direction, int damage, DamageType type) =>
        Debug.Log($"[Hit] {_player.SteamName} hit by {(attacker ? attacker.SteamName : "nobody")} for {damage} ({type}): HP {HP}");
}

public partial class PlayerHolding
{
    // The host's change-skin and reload inputs (value +1 / -1, pressed).
    internal void PressChangeSkin(float value) =>
        ChangeSkinInput(new InputAction.CallbackContext(GameInfo.Input.actions["PlayerChangeSkin"], value));

    internal void PressReload() =>
        ReloadInput(new InputAction.CallbackContext(GameInfo.Input.actions["WeaponReload"], 1f));
}
