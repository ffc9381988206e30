/*
 * Keeps exotic projectile effects in step across a FishNet session. The shooting client sends a
 * profile describing a shot's effects. The server checks that the sender owns the shot, clamps the
 * profile and relays it to authenticated clients, and every peer attaches it to its matching local
 * projectiles. Profiles and projectiles can arrive in either order, so both are held under an
 * owner-id and projectile-id key, and TryApply runs whenever either side appears, applying each
 * key once. Homing targets and explosion requests travel the same client-to-server-to-clients
 * route, and the server only accepts them for shots it recorded from the same connection.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
namespace ExoticUpgrades;

internal static class ProjectileNetwork
{
    /// <summary>
    /// Upper bound on the ProjectileCount accepted from SendShot or from a client; it also keeps
    /// the count within the ushort sent on the wire.
    /// </summary>
    private const int MaxProjectilesPerShot = 192;
    /// <summary>
    /// Seconds a server-side shot record stays usable for homing and explosion requests before
    /// CleanupServerShots drops it.
    /// </summary>
    private const float ServerShotLifetime = 120f;

    /// <summary>
    /// These flags stop repeated Register calls from adding duplicate handlers, and ResetSession
    /// clears them.
    /// </summary>
    private static bool _clientRegistered;
    private static bool _serverRegistered;

    /// <summary>
    /// Reads ProjectileManager's private _nextId counter for NextId.
    /// </summary>
    private static readonly AccessTools.FieldRef<ProjectileManager, uint> NextIdRef =
        AccessTools.FieldRefAccess<ProjectileManager, uint>("_nextId");

    /// <summary>
    /// Handlers are kept in fields so that UnregisterBroadcast in ResetSession receives the same
    /// delegate instances that were registered.
    /// </summary>
    private static readonly Action<ShotBroadcast, Channel> ClientShotHandler = OnClientShot;
    private static readonly Action<HomingTargetBroadcast, Channel> ClientTargetHandler = OnClientTarget;
    private static readonly Action<ExplosionEventBroadcast, Channel> ClientExplosionHandler = OnClientExplosion;
    private static readonly Action<NetworkConnection, ShotBroadcast, Channel> ServerShotHandler = OnServerShot;
    private static readonly Action<NetworkConnection, HomingTargetBroadcast, Channel> ServerTargetHandler = OnServerTarget;
    private static readonly Action<NetworkConnection, ExplosionRequestBroadcast, Channel> ServerExplosionHandler = OnServerExplosion;
    /// <summary>
    /// Shot profiles waiting for their projectile to exist locally.
    /// </summary>
    private static readonly Dictionary<ProjectileKey, ProjectileProfile> PendingProfiles = new();
    /// <summary>
    /// Local projectiles waiting for their profile, or already given it; each is kept until
    /// CleanupProjectiles finds it gone.
    /// </summary>
    private static readonly Dictionary<ProjectileKey, Projectile> PendingProjectiles = new();
    /// <summary>
    /// Keys whose effects are already attached, so a repeated profile cannot track a projectile
    /// twice.
    /// </summary>
    private static readonly HashSet<ProjectileKey> Applied = new();
    /// <summary>
    /// Server record of each accepted projectile, with its sending connection and clamped profile,
    /// used to authorize target and explosion messages.
    /// </summary>
    private static readonly Dictionary<ProjectileKey, ServerShot> ServerShots = new();

    internal static void Initialize()
    {
        // Each writer's field order must match its reader's; ShotBroadcast uses WriteShot and
        // ReadShot below.
        GenericWriter<ShotBroadcast>.SetWrite(WriteShot);
        GenericReader<ShotBroadcast>.SetRead(ReadShot);
        GenericWriter<HomingTargetBroadcast>.SetWrite((writer, message) =>
        {
            writer.WriteInt32(message.OwnerObjectId);
            writer.WriteUInt32(message.ProjectileId);
            writer.WriteInt32(message.TargetObjectId);
        });
        GenericReader<HomingTargetBroadcast>.SetRead(reader => new HomingTargetBroadcast(reader.ReadInt32(), reader.ReadUInt32(), reader.ReadInt32()));
        GenericWriter<ExplosionRequestBroadcast>.SetWrite((writer, message) =>
        {
            writer.WriteInt32(message.OwnerObjectId);
            writer.WriteUInt32(message.ProjectileId);
            writer.WriteVector3(message.Position);
        });
        GenericReader<ExplosionRequestBroadcast>.SetRead(reader => new ExplosionRequestBroadcast(reader.ReadInt32(), reader.ReadUInt32(), reader.ReadVector3()));
        GenericWriter<ExplosionEventBroadcast>.SetWrite((writer, message) =>
        {
            writer.WriteVector3(message.Position);
            writer.WriteSingle(message.Radius);
            writer.WriteSingle(message.Force);
        });
        GenericReader<ExplosionEventBroadcast>.SetRead(reader => new ExplosionEventBroadcast(reader.ReadVector3(), reader.ReadSingle(), reader.ReadSingle()));
    }

    internal static void RegisterClient()
    {
        // With no ClientManager it returns without setting the flag, so a later call can still
        // register.
        if (_clientRegistered || !InstanceFinder.ClientManager) return;
        InstanceFinder.ClientManager.RegisterBroadcast<ShotBroadcast>(ClientShotHandler);
        InstanceFinder.ClientManager.RegisterBroadcast<HomingTargetBroadcast>(ClientTargetHandler);
        InstanceFinder.ClientManager.RegisterBroadcast<ExplosionEventBroadcast>(ClientExplosionHandler);
        _clientRegistered = true;
        Plugin.Log.LogInfo("Exotic projectile multiplayer client handlers registered.");
    }

    internal static void RegisterServer()
    {
        if (_serverRegistered || !InstanceFinder.ServerManager) return;
        // requireAuthentication makes FishNet ignore these messages from connections that are not
        // yet authenticated.
        InstanceFinder.ServerManager.RegisterBroadcast<ShotBroadcast>(ServerShotHandler, requireAuthentication: true);
        InstanceFinder.ServerManager.RegisterBroadcast<HomingTargetBroadcast>(ServerTargetHandler, requireAuthentication: true);
        InstanceFinder.ServerManager.RegisterBroadcast<ExplosionRequestBroadcast>(ServerExplosionHandler, requireAuthentication: true);
        _serverRegistered = true;
        Plugin.Log.LogInfo("Exotic projectile multiplayer server handlers registered.");
    }

    internal static void ResetSession()
    {
        // Only handlers that were registered are removed, and only while the manager still exists;
        // the flags and all pending state are reset either way.
        if (_clientRegistered && InstanceFinder.ClientManager)
        {
            InstanceFinder.ClientManager.UnregisterBroadcast<ShotBroadcast>(ClientShotHandler);
            InstanceFinder.ClientManager.UnregisterBroadcast<HomingTargetBroadcast>(ClientTargetHandler);
            InstanceFinder.ClientManager.UnregisterBroadcast<ExplosionEventBroadcast>(ClientExplosionHandler);
        }
        if (_serverRegistered && InstanceFinder.ServerManager)
        {
            InstanceFinder.ServerManager.UnregisterBroadcast<ShotBroadcast>(ServerShotHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast<HomingTargetBroadcast>(ServerTargetHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast<ExplosionRequestBroadcast>(ServerExplosionHandler);
        }
        _clientRegistered = false;
        _serverRegistered = false;
        PendingProfiles.Clear(); PendingProjectiles.Clear(); Applied.Clear(); ServerShots.Clear();
        // Per-projectile state in the bullet classes is cleared as well, so keys and projectile
        // references do not carry over into the next session.
        HomingBullets.Clear(); ExplosiveBullets.Clear(); RicochetBullets.Clear();
    }

    /// <summary>
    /// Returns the manager's next id without changing it.
    /// </summary>
    internal static uint NextId(ProjectileManager manager) => NextIdRef(manager);

    internal static void SendShot(Player owner, uint firstId, int count, ProjectileProfile profile)
    {
        // If the count is outside 1 to 192, or there is no owner or ClientManager, the shot is
        // dropped silently and nothing is applied locally either.
        if (!owner || count <= 0 || count > MaxProjectilesPerShot || !InstanceFinder.ClientManager) return;
        // The profile is clamped before it leaves this client; the server and every receiver clamp
        // it again.
        var message = new ShotBroadcast(owner.ObjectId, firstId, (ushort)count, profile.Clamped());
        // The shot is applied locally at once rather than after the server echo, which
        // OnClientShot ignores for the owner.
        ApplyShot(message);
        InstanceFinder.ClientManager.Broadcast(message);
    }

    internal static void RegisterNew(ProjectileManager manager, WeaponInfo weaponInfo, int firstNewIndex)
    {
        // Only entries from firstNewIndex onward belong to this fire; each is keyed by owner id
        // and projectile id and paired with any profile that already arrived.
        var projectiles = manager.GetType(weaponInfo.ProjectileType).Projectiles;
        for (int i = firstNewIndex; i < projectiles.Count; i++)
        {
            var projectile = projectiles[i]; var key = Key(projectile);
            // The projectile stays in PendingProjectiles after the profile is applied;
            // CleanupProjectiles removes it once the manager no longer holds it.
            PendingProjectiles[key] = projectile;
            TryApply(key);
        }
    }

    internal static void ShareTarget(Projectile projectile, Creature target)
    {
        // Only the owning client announces a target; it sets its own HomingBullets state directly
        // and broadcasts for the others.
        if (!projectile.IsLocal || !target || !InstanceFinder.ClientManager) return;
        var message = new HomingTargetBroadcast(projectile.Owner.ObjectId, projectile.Id, target.ObjectId);
        HomingBullets.SetTarget(Key(projectile), target.ObjectId);
        InstanceFinder.ClientManager.Broadcast(message);
    }

    internal static void RequestExplosion(Projectile projectile, Vector3 position)
    {
        // The explosion is not played here; damage and effects only happen when the server answers
        // with an ExplosionEventBroadcast.
        if (!projectile.IsLocal || !InstanceFinder.ClientManager) return;
        InstanceFinder.ClientManager.Broadcast(new ExplosionRequestBroadcast(projectile.Owner.ObjectId, projectile.Id, position));
    }

    internal static void Cleanup()
    {
        CleanupProjectiles();
        // Time.time is the same clock that ServerShot expiry times are built from.
        CleanupServerShots(Time.time);
    }

    private static void CleanupProjectiles()
    {
        List<ProjectileKey>? expired = null;
        foreach (var (key, projectile) in PendingProjectiles)
        {
            // An entry expires when its owner is destroyed, when there is no ProjectileManager, or
            // when the projectile has left its type's active list. Keys are collected first
            // because the dictionary cannot be changed while it is being enumerated.
            if (!projectile.Owner || !ProjectileManager.Instance ||
                !ProjectileManager.Instance.GetType(projectile.TypeId).Projectiles.Contains(projectile))
            {
                expired ??= new List<ProjectileKey>();
                expired.Add(key);
            }
        }
        if (expired == null) return;
        // The profile and the Applied mark are removed along with the projectile, so a later
        // projectile with the same id can be applied afresh.
        foreach (var key in expired) { PendingProjectiles.Remove(key); PendingProfiles.Remove(key); Applied.Remove(key); }
    }

    private static void CleanupServerShots(float now)
    {
        List<ProjectileKey>? expired = null;
        foreach (var (key, shot) in ServerShots)
        {
            // ExpiresAt is acceptance time plus ServerShotLifetime; for example, a shot accepted
            // at 10 s expires at 130 s.
            if (now >= shot.ExpiresAt)
            {
                expired ??= new List<ProjectileKey>();
                expired.Add(key);
            }
        }
        if (expired == null) return;
        foreach (var key in expired) ServerShots.Remove(key);
    }

    // No FishNet calls here.
    internal static void Validate()
    {
        // Every field here is out of range; for example SplitCount is 99 and SlowSpeed is 0, going
        // by ReadShot's argument order.
        var malicious = new ProjectileProfile((ProjectileEffects)255, -1, -2, 9999f, -1, 999,
            -4, -2, 9f, -1f, 0f, -1f, 99, 999f, -1f);
        var clamped = malicious.Clamped();
        // Clamped must leave some effect flag set, homing range and explosion damage non-negative,
        // split count at 12, and slow speed at least 0.01; otherwise this throws.
        if (clamped.Effects == ProjectileEffects.None || clamped.HomingRange < 0f ||
            clamped.ExplosionDamage < 0 || clamped.SplitCount != 12 || clamped.SlowSpeed < .01f)
            throw new InvalidOperationException("Projectile network profile validation failed.");
    }

    private static void OnServerShot(NetworkConnection conn, ShotBroadcast message, Channel channel)
    {
        // The owner must be a current player whose network owner is the sending connection, so one
        // client cannot announce shots for another player.
        var owner = PlayerFor(message.OwnerObjectId);
        if (!Owns(conn, owner) || message.ProjectileCount == 0 || message.ProjectileCount > MaxProjectilesPerShot)
        { Plugin.Log.LogWarning("Rejected invalid exotic projectile metadata from a client."); return; }
        // The server clamps again, so relayed profiles stay in range whatever the client sent.
        var clamped = message with { Profile = message.Profile.Clamped() };
        // One record is made per projectile id; for example, first id 40 with count 3 records ids
        // 40, 41 and 42. A later shot that reuses a key overwrites it.
        for (uint i = 0; i < clamped.ProjectileCount; i++)
            ServerShots[new ProjectileKey(clamped.OwnerObjectId, clamped.FirstProjectileId + i)] = new ServerShot(conn, clamped.Profile, Time.time + ServerShotLifetime);
        // The shot is relayed to every authenticated client, including the sender, whose
        // OnClientShot then skips it.
        BroadcastAuthenticated(clamped);
    }

    private static void OnServerTarget(NetworkConnection conn, HomingTargetBroadcast message, Channel channel)
    {
        var key = new ProjectileKey(message.OwnerObjectId, message.ProjectileId);
        // A target is relayed only from the connection that sent the shot, only for a shot with
        // the Homing flag, and only for a living creature.
        if (!ServerShots.TryGetValue(key, out var shot) || shot.Connection != conn ||
            !shot.Profile.Effects.HasFlag(ProjectileEffects.Homing) || !IsLivingCreature(message.TargetObjectId)) return;
        BroadcastAuthenticated(message);
    }

    private static void OnServerExplosion(NetworkConnection conn, ExplosionRequestBroadcast message, Channel channel)
    {
        var key = new ProjectileKey(message.OwnerObjectId, message.ProjectileId);
        if (!ServerShots.TryGetValue(key, out var shot) || shot.Connection != conn ||
            !shot.Profile.Effects.HasFlag(ProjectileEffects.Explosive)) return;
        // The record is removed before damage, so each projectile explodes at most once on the
        // server.
        ServerShots.Remove(key);
        var owner = PlayerFor(message.OwnerObjectId);
        if (!owner) return;
        // Damage is computed only on the server, from the recorded profile. Clients get radius and
        // force from that profile, not from the request.
        ExplosiveBullets.DamageOnServer(owner, message.Position, shot.Profile);
        BroadcastAuthenticated(new ExplosionEventBroadcast(message.Position, shot.Profile.ExplosionRadius, shot.Profile.ExplosionForce));
    }

    private static void OnClientShot(ShotBroadcast message, Channel channel)
    {
        // The owner applied its own shot in SendShot; its echo would wait for a projectile that may be gone.
        if (PlayerFor(message.OwnerObjectId) is { } owner && owner.Owner.IsLocalClient) return;
        ApplyShot(message);
    }
    /// <summary>
    /// Every receiving client sets the target, and the owner also gets here through the server
    /// relay.
    /// </summary>
    private static void OnClientTarget(HomingTargetBroadcast message, Channel channel) => HomingBullets.SetTarget(new ProjectileKey(message.OwnerObjectId, message.ProjectileId), message.TargetObjectId);
    private static void OnClientExplosion(ExplosionEventBroadcast message, Channel channel) => ExplosiveBullets.PlayExplosion(message.Position, message.Radius, message.Force);

    private static void ApplyShot(ShotBroadcast message)
    {
        // The profile is clamped on receipt for both the local SendShot path and server messages.
        var profile = message.Profile.Clamped();
        for (uint i = 0; i < message.ProjectileCount; i++)
        {
            var key = new ProjectileKey(message.OwnerObjectId, message.FirstProjectileId + i);
            PendingProfiles[key] = profile;
            TryApply(key);
        }
    }

    private static void TryApply(ProjectileKey key)
    {
        // Nothing happens until both the profile and the projectile exist for the key; whichever
        // arrives second triggers the application.
        if (!PendingProfiles.TryGetValue(key, out var profile) || !PendingProjectiles.TryGetValue(key, out var projectile)) return;
        // A profile for a key that is already applied is discarded so that effects are not
        // attached twice.
        if (!Applied.Add(key)) { PendingProfiles.Remove(key); return; }
        HomingBullets.Track(projectile, key, profile);
        ExplosiveBullets.Track(projectile, profile);
        RicochetBullets.Track(projectile, profile);
        SlowMoBullets.Apply(projectile, profile);
        SplitShotBullets.ApplyDamage(projectile, profile);
        // Only the profile is consumed; the projectile entry remains for cleanup.
        PendingProfiles.Remove(key);
    }

    private static ProjectileKey Key(Projectile projectile) => new(projectile.Owner.ObjectId, projectile.Id);
    /// <summary>
    /// Linear search of PlayerManager.Players; returns null when no live player has that object id.
    /// </summary>
    private static Player? PlayerFor(int objectId) { foreach (var player in PlayerManager.Players) if (player && player.ObjectId == objectId) return player; return null; }
    private static bool Owns(NetworkConnection conn, Player? player) => player && player.Owner == conn;
    private static bool IsLivingCreature(int objectId)
    {
        // Linear scan of all items for a live creature with the object id.
        foreach (var item in ItemManager.Items.Values)
            if (item && item.ObjectId == objectId && item.Creature && !item.Creature.IsDead) return true;
        return false;
    }
    /// <summary>
    /// Each authenticated connection is sent the message individually; true is FishNet's
    /// requireAuthenticated argument.
    /// </summary>
    private static void BroadcastAuthenticated<T>(T message) where T : struct, IBroadcast
    { foreach (var conn in InstanceFinder.ServerManager.Clients.Values) if (conn.IsAuthenticated) InstanceFinder.ServerManager.Broadcast(conn, message, true); }

    private static void WriteShot(Writer writer, ShotBroadcast message)
    {
        // The layout is int owner, uint first id, ushort count, one byte of effect flags, then the
        // profile fields; ReadShot must read the same types in the same order.
        writer.WriteInt32(message.OwnerObjectId); writer.WriteUInt32(message.FirstProjectileId); writer.WriteUInt16(message.ProjectileCount);
        writer.WriteUInt8Unpacked((byte)message.Profile.Effects); writer.WriteSingle(message.Profile.HomingRange); writer.WriteSingle(message.Profile.HomingMinimumDot);
        writer.WriteSingle(message.Profile.HomingTurnSpeed); writer.WriteInt32(message.Profile.ExplosionDamage); writer.WriteSingle(message.Profile.ExplosionRadius);
        writer.WriteSingle(message.Profile.ExplosionForce); writer.WriteInt32(message.Profile.RicochetBounces); writer.WriteSingle(message.Profile.RicochetRetention);
        writer.WriteSingle(message.Profile.RicochetOffset); writer.WriteSingle(message.Profile.SlowSpeed); writer.WriteSingle(message.Profile.SlowGravity);
        writer.WriteInt32(message.Profile.SplitCount); writer.WriteSingle(message.Profile.SplitSpread); writer.WriteSingle(message.Profile.SplitDamage);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so these reads follow WriteShot's order.
    /// </summary>
    private static ShotBroadcast ReadShot(Reader reader) => new(reader.ReadInt32(), reader.ReadUInt32(), reader.ReadUInt16(),
        new ProjectileProfile((ProjectileEffects)reader.ReadUInt8Unpacked(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(),
        reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
        reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle()));

    /// <summary>
    /// Server-side record of an accepted projectile: its sender, its clamped profile and its expiry
    /// time.
    /// </summary>
    private readonly record struct ServerShot(NetworkConnection Connection, ProjectileProfile Profile, float ExpiresAt);
}
