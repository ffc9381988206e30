// Stand-in for the game: ranged weapons' shooting, projectiles (flight, hits, damage) and shot replication, plain; only what the plug-ins and the start call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public enum ProjectileType
{
    Bullet,
    Pellet,
    Harpoon,
    SniperRound
}

// What a ranged weapon fires: projectile type, damage, muzzle speed, pellets per shot and their cone.
public class WeaponInfo
{
    public ProjectileType ProjectileType;
    public Weapon Weapon;
    public int Damage;
    public float Speed;
    public int Pellets = 1;
    public float SpreadDegrees;

    internal WeaponInfo For(Weapon weapon)
    {
        var copy = (WeaponInfo)MemberwiseClone();
        copy.Weapon = weapon;
        return copy;
    }
}

public class Projectile
{
    public uint Id;
    public ProjectileType TypeId;
    public Player Owner;
    public bool IsLocal;
    public Vector3 Position;
    public Vector3 PreviousPosition;
    public Vector3 Velocity;
    public Vector3 PreviousVelocity;
    public float GravityForce;
    public int Damage;
    public float DieTime;
}

// The live projectiles of one type and how that type flies.
public class ProjectileTypeData
{
    public ProjectileType Type;
    public bool IsHitScan;
    public float GravityForce;
    public float Lifetime;
    public readonly List<Projectile> Projectiles = new();
}

public partial class Weapon
{
    [SerializeField] private WeaponInfo _weaponInfo;

    // This weapon's own info (a copy made from a model shares the model's until first use).
    public WeaponInfo WeaponInfo
    {
        get
        {
            if (_weaponInfo != null && _weaponInfo.Weapon != this)
                _weaponInfo = _weaponInfo.For(this);
            return _weaponInfo;
        }
    }

    internal void SetWeaponInfo(WeaponInfo info)
    {
        info.Weapon = this;
        _weaponInfo = info;
    }

    // The holder fires from the camera along the direction; returns the projectiles made here.
    // The shot (same ids, the velocities made) goes to the other peers.
    public List<Projectile> Shoot(Vector3 direction)
    {
        var owner = Holder;
        var info = WeaponInfo;
        var manager = ProjectileManager.Instance;
        if (!owner || info == null || !manager)
            return new List<Projectile>();
        var aim = direction.sqrMagnitude > 0f ? direction.normalized : owner.CamObject.forward;
        var position = owner.CamObject.position;
        var firstId = manager.NextId;
        if (info.Pellets > 1)
            manager.AddProjectiles(owner, info, true, position, Pellets(aim * info.Speed, info.Pellets, info.SpreadDegrees), 0, firstId, false);
        else
            manager.AddProjectile(owner, info, true, position, aim * info.Speed, 0, firstId, false);

        var made = new List<Projectile>();
        foreach (var projectile in manager.GetType(info.ProjectileType).Projectiles)
        {
            if (projectile.Owner == owner && projectile.IsLocal && projectile.Id >= firstId && projectile.Id < manager.NextId)
                made.Add(projectile);
        }
        if (made.Count > 0)
            CombatNet.SendShot(owner, this, position, made);
        return made;
    }

    // Pellets evenly around the aim, each the spread angle off it.
    private static Vector3[] Pellets(Vector3 velocity, int count, float spreadDegrees)
    {
        var axis = Vector3.Cross(velocity, Vector3.up);
        if (axis.sqrMagnitude < 1e-6f)
            axis = Vector3.right;
        var tilted = Quaternion.AngleAxis(spreadDegrees, axis) * velocity;
        var velocities = new Vector3[count];
        for (var i = 0; i < count; i++)
            velocities[i] = Quaternion.AngleAxis(360f * i / count, velocity) * tilted;
        return velocities;
    }
}

public class ProjectileManager : MonoBehaviour
{
    public const float HitScanRange = 500f;
    public static readonly Vector3 Gravity = new(0f, -9.81f, 0f);
    public static ProjectileManager Instance;

    private uint _nextId;
    private readonly Dictionary<ProjectileType, ProjectileTypeData> _types = new()
    {
        [ProjectileType.Bullet] = new ProjectileTypeData { Type = ProjectileType.Bullet, GravityForce = 1f, Lifetime = 4f },
        [ProjectileType.Pellet] = new ProjectileTypeData { Type = ProjectileType.Pellet, GravityForce = 1f, Lifetime = 2f },
        [ProjectileType.Harpoon] = new ProjectileTypeData { Type = ProjectileType.Harpoon, GravityForce = 2f, Lifetime = 6f },
        [ProjectileType.SniperRound] = new ProjectileTypeData { Type = ProjectileType.SniperRound, IsHitScan = true, Lifetime = 1f }
    };

    public uint NextId => _nextId;

    // Level, items and players stop projectiles.
    public static int HitMask => GameInfo.LevelLayer | GameInfo.ItemPartLayer | GameInfo.PlayerLayers;

    public IEnumerable<ProjectileTypeData> Types => _types.Values;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public ProjectileTypeData GetType(ProjectileType type) => _types[type];

    // One projectile: a local shot takes the next id, a remote copy the id its shooter gave it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddProjectile(Player owner, WeaponInfo weaponInfo, bool isLocal, Vector3 pos, Vector3 velocity,
        uint catchingUpToDo, uint id, bool fromNpc)
    {
        Add(owner, weaponInfo, isLocal, pos, velocity, isLocal ? _nextId++ : id);
    }

    // One projectile per velocity, with consecutive ids.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddProjectiles(Player owner, WeaponInfo weaponInfo, bool isLocal, Vector3 pos, Vector3[] velocities,
        uint catchingUpToDo, uint id, bool fromNpc)
    {
        for (var i = 0; i < velocities.Length; i++)
            Add(owner, weaponInfo, isLocal, pos, velocities[i], isLocal ? _nextId++ : id + (uint)i);
    }

    private void Add(Player owner, WeaponInfo weaponInfo, bool isLocal, Vector3 pos, Vector3 velocity, uint id)
    {
        var type = GetType(weaponInfo.ProjectileType);
        type.Projectiles.Add(new Projectile
        {
            Id = id,
            TypeId = type.Type,
            Owner = owner,
            IsLocal = isLocal,
            Position = pos,
            PreviousPosition = pos,
            Velocity = velocity,
            PreviousVelocity = velocity,
            GravityForce = type.GravityForce,
            Damage = weaponInfo.Damage,
            DieTime = Time.time + type.Lifetime
        });
    }

    // Moves every projectile one step (gravity * GravityForce), hits what lies between its old and new position,
    // and drops it when its time is up. A hitscan projectile hits along its line at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        var dt = Time.fixedDeltaTime;
        foreach (var type in _types.Values)
        {
            foreach (var projectile in type.Projectiles.ToArray())
            {
                if (!type.Projectiles.Contains(projectile))
                    continue;
                if (Time.time >= projectile.DieTime)
                {
                    type.Projectiles.Remove(projectile);
                    continue;
                }
                if (type.IsHitScan)
                {
                    if (Physics.Raycast(projectile.Position, projectile.Velocity, out var line, HitScanRange, HitMask))
                        Hit(projectile, line);
                    else
                        type.Projectiles.Remove(projectile);
                    continue;
                }
                projectile.PreviousPosition = projectile.Position;
                projectile.PreviousVelocity = projectile.Velocity;
                projectile.Velocity += Gravity * (projectile.GravityForce * dt);
                projectile.Position += projectile.Velocity * dt;
                var step = projectile.Position - projectile.PreviousPosition;
                if (Physics.Raycast(projectile.PreviousPosition, step, out var hit, step.magnitude, HitMask))
                    Hit(projectile, hit);
            }
        }
    }

    // The projectile is gone; a level surface only stops it, a creature (server) or a player (server, friendly
    // fire on) takes its damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(Projectile projectile, RaycastHit hit)
    {
        if (!GetType(projectile.TypeId).Projectiles.Remove(projectile))
            return;
        var target = hit.transform;
        var name = target ? target.name : "nothing";
        if (!target || target.CompareTag("Level") || target.CompareTag("Boat"))
        {
            Debug.Log($"[Projectile] #{projectile.Id} hit {name} at {hit.point}");
            return;
        }
        var direction = projectile.Velocity.normalized;
        var item = ItemManager.Get(target);
        var player = item ? null : PlayerManager.GetPlayerFromBodyPart(target);
        Debug.Log($"[Projectile] #{projectile.Id} hit {(item ? item.name : player ? player.SteamName : name)} at {hit.point}");
        if (!InstanceFinder.IsServerStarted)
            return;
        if (item && item.Creature && !item.Creature.IsDead)
        {
            item.Creature.ServerChangeHp(projectile.Damage);
            item.Creature.ObserverHit(projectile.Owner, hit.point, direction, projectile.Damage);
        }
        else if (player && player != projectile.Owner && !player.Dying.IsDead && ServerSettings.UseFriendlyFire)
        {
            player.Vitals.TakeDamage(projectile.Damage, hit.point, direction, true);
            player.Vitals.ObserverHit(projectile.Owner, hit.point, direction, projectile.Damage, DamageType.Bullet);
        }
    }
}

// A shot as the other peers need it: shooter, weapon, first id, muzzle position and each projectile's velocity.
internal readonly record struct ShotFiredBroadcast(int OwnerId, int WeaponId, uint FirstId, Vector3 Position, Vector3[] Velocities) : IBroadcast;

// A slot-machine roll from the server: roller, the slots' items and skins, the winning slot.
internal readonly record struct SlotRollBroadcast(int RollerId, byte[] ItemIds, byte[] Skins, byte Rolled) : IBroadcast;

// Replicates shots (shooter -> server -> the other peers) and slot-machine rolls (server -> every peer).
internal static class CombatNet
{
    internal static void SetSerializers()
    {
        GenericWriter<ShotFiredBroadcast>.SetWrite((w, m) =>
        {
            w.WriteInt32(m.OwnerId);
            w.WriteInt32(m.WeaponId);
            w.WriteUInt32(m.FirstId);
            w.WriteVector3(m.Position);
            w.WriteInt32(m.Velocities.Length);
            foreach (var velocity in m.Velocities)
                w.WriteVector3(velocity);
        });
        GenericReader<ShotFiredBroadcast>.SetRead(r =>
        {
            var ownerId = r.ReadInt32();
            var weaponId = r.ReadInt32();
            var firstId = r.ReadUInt32();
            var position = r.ReadVector3();
            var velocities = new Vector3[r.ReadInt32()];
            for (var i = 0; i < velocities.Length; i++)
                velocities[i] = r.ReadVector3();
            return new ShotFiredBroadcast(ownerId, weaponId, firstId, position, velocities);
        });
        GenericWriter<SlotRollBroadcast>.SetWrite((w, m) =>
        {
            w.WriteInt32(m.RollerId);
            w.WriteBytes(m.ItemIds);
            w.WriteBytes(m.Skins);
            w.WriteUInt8Unpacked(m.Rolled);
        });
        GenericReader<SlotRollBroadcast>.SetRead(r =>
            new SlotRollBroadcast(r.ReadInt32(), r.ReadBytes(), r.ReadBytes(), r.ReadUInt8Unpacked()));
    }

    internal static void RegisterServer() => InstanceFinder.ServerManager.RegisterBroadcast<ShotFiredBroadcast>(OnServerShot);

    internal static void RegisterClient()
    {
        InstanceFinder.ClientManager.RegisterBroadcast<ShotFiredBroadcast>(OnClientShot);
        InstanceFinder.ClientManager.RegisterBroadcast<SlotRollBroadcast>(OnClientRoll);
    }

    internal static void SendShot(Player owner, Weapon weapon, Vector3 position, List<Projectile> made)
    {
        if (!InstanceFinder.ClientManager)
            return;
        var velocities = new Vector3[made.Count];
        for (var i = 0; i < made.Count; i++)
            velocities[i] = made[i].Velocity;
        InstanceFinder.ClientManager.Broadcast(new ShotFiredBroadcast(owner.ObjectId, weapon.ObjectId, made[0].Id, position, velocities));
    }

    internal static void SendRoll(Player roller, byte[] itemIds, byte[] skins, byte rolled) =>
        InstanceFinder.ServerManager.Broadcast(new SlotRollBroadcast(roller ? roller.ObjectId : -1, itemIds, skins, rolled));

    // The server passes a shot from its shooter's connection on to every other peer.
    private static void OnServerShot(NetworkConnection conn, ShotFiredBroadcast message, Channel channel)
    {
        var owner = GameNet.FindPlayer(message.OwnerId);
        if (!owner || owner.Owner != conn)
            return;
        foreach (var client in InstanceFinder.ServerManager.Clients.Values)
        {
            if (client != conn)
                InstanceFinder.ServerManager.Broadcast(client, message);
        }
    }

    // Another peer's shot: the same projectiles (same ids), not local.
    private static void OnClientShot(ShotFiredBroadcast message, Channel channel)
    {
        var owner = GameNet.FindPlayer(message.OwnerId);
        var manager = ProjectileManager.Instance;
        if (!owner || owner.IsOwner || !manager || message.Velocities.Length == 0)
            return;
        var weapon = GameNet.Find(message.WeaponId) as Weapon;
        if (!weapon || weapon.WeaponInfo == null)
            return;
        if (message.Velocities.Length == 1)
            manager.AddProjectile(owner, weapon.WeaponInfo, false, message.Position, message.Velocities[0], 0, message.FirstId, false);
        else
            manager.AddProjectiles(owner, weapon.WeaponInfo, false, message.Position, message.Velocities, 0, message.FirstId, false);
    }

    private static void OnClientRoll(SlotRollBroadcast message, Channel channel)
    {
        if (SlotMachine.Instance)
            SlotMachine.Instance.Roll(GameNet.FindPlayer(message.RollerId), message.ItemIds, message.Skins, message.Rolled);
    }
}
