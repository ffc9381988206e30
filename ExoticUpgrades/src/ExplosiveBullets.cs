/*
 * Adds an explosion on impact to projectiles whose profile carries the Explosive flag. Tracked
 * projectiles are kept in a dictionary until they explode or are pruned by RemoveExpired. An
 * impact on the owning client becomes a network request. The server applies area damage to
 * creatures, and PlayExplosion plays the effects and pushes loose items. The three config values
 * are read through properties that clamp negatives to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FishNet.Object;
using HarmonyLib;
using UpgradeCore;
using UnityEngine;

namespace ExoticUpgrades;

// Explosive bullet hits reuse the native dynamite ExplosionInfo VFX/SFX.
// Damage runs on the server; ProjectileNetwork drives the cue.
internal static class ExplosiveBullets
{
    /// <summary>
    /// Explosive projectiles still in flight, each mapped to the profile used when it explodes.
    /// </summary>
    private static readonly Dictionary<Projectile, ProjectileProfile> Tracked = new();
    /// <summary>
    /// Private static method found through reflection; Validate fails if it is missing.
    /// </summary>
    private static readonly MethodInfo ExplodeEffects = AccessTools.Method(typeof(ExplosionManager), "ExplodeEffects");
    private const int DefaultDamage = 50;
    private const float DefaultRadius = 5f;
    private const float DefaultItemForce = 800f;
    private static ConfigEntry<int> _damage = null!;
    private static ConfigEntry<float> _radius = null!;
    private static ConfigEntry<float> _itemForce = null!;
    private static ExplosionInfo? _nativeExplosion;
    private static bool _warnedMissingEffects;
    internal static void Initialize(ConfigFile config)
    {
        _damage = config.Bind("Explosive Bullets", "Damage", DefaultDamage,
            "Explosion damage dealt to each creature in range, in addition to the direct bullet hit.");
        _radius = config.Bind("Explosive Bullets", "Radius", DefaultRadius,
            "Damage and item-force radius in metres.");
        _itemForce = config.Bind("Explosive Bullets", "ItemForce", DefaultItemForce,
            "Explosion force applied to nearby loose items.");
    }
    internal static int Damage => Mathf.Max(0, _damage.Value);
    internal static float Radius => Mathf.Max(0, _radius.Value);
    internal static float ItemForce => Mathf.Max(0, _itemForce.Value);
    internal static void Track(Projectile projectile, ProjectileProfile profile)
    {
        if (!profile.Effects.HasFlag(ProjectileEffects.Explosive)) return;
        // Re-tracking the same projectile replaces its earlier profile.
        Tracked[projectile] = profile;
    }
    internal static void Clear() => Tracked.Clear();
    internal static void Explode(Projectile projectile, Vector3 position)
    {
        // Removal comes first, so each projectile explodes at most once; non-local projectiles are
        // dropped without sending a request.
        if (!Tracked.Remove(projectile) || !projectile.IsLocal) return;
        ProjectileNetwork.RequestExplosion(projectile, position);
    }
    internal static void RemoveExpired(ProjectileManager manager)
    {
        List<Projectile>? expired = null;
        // Expired entries are gathered in a separate list because removing keys while enumerating
        // the dictionary would throw; the list is only allocated when needed.
        foreach (Projectile projectile in Tracked.Keys)
            if (!manager.GetType(projectile.TypeId).Projectiles.Contains(projectile))
                (expired ??= new()).Add(projectile);
        if (expired is not null)
            foreach (Projectile projectile in expired) Tracked.Remove(projectile);
    }
    internal static void DamageOnServer(Player owner, Vector3 position, ProjectileProfile profile)
    {
        float sqrRadius = profile.ExplosionRadius * profile.ExplosionRadius;
        // Several items can share one creature, so the set ensures each creature is damaged once.
        var creatures = new HashSet<Creature>();
        foreach (Item item in ItemManager.Items.Values)
        {
            var creature = item ? item.Creature : null;
            if (!creature || creature.IsDead || !creatures.Add(creature)) continue;

            Vector3 difference = creature.Rig.worldCenterOfMass - position;
            // Squared distances avoid a square root: with radius 5 the limit is 25, so a centre of
            // mass 4 m away (16) is hit and one 6 m away (36) is not.
            if (difference.sqrMagnitude > sqrRadius) continue;
            creature.ServerChangeHp(profile.ExplosionDamage);
            creature.ObserverExplosionHit(owner, difference.normalized, profile.ExplosionDamage);
        }
    }
    internal static void PlayExplosion(Vector3 position, float radius, float force)
    {
        PlayNativeEffects(position);
        PushItems(position, radius, force);
    }
    private static void PlayNativeEffects(Vector3 position)
    {
        // Ordering by the boolean puts explosives whose name contains "dynamite" first. The first
        // non-null ExplosionInfo is cached, and if none is found the search runs again on the next
        // call.
        _nativeExplosion ??= Resources.FindObjectsOfTypeAll<Explosive>()
            .OrderByDescending(explosive => explosive.name.IndexOf("dynamite", StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(explosive => explosive.GetExplosionInfo())
            .FirstOrDefault(info => info is not null);

        if (_nativeExplosion is not null)
            ExplodeEffects.Invoke(null, new object[] { position, _nativeExplosion });
        else if (!_warnedMissingEffects)
        {
            // The flag limits the warning to one log entry per session.
            _warnedMissingEffects = true;
            Plugin.Log.LogWarning("Could not find a native dynamite explosion for Explosive Bullets effects.");
        }
    }
    private static void PushItems(Vector3 position, float radius, float force)
    {
        radius = Mathf.Max(0f, radius);
        force = Mathf.Max(0f, force);
        var pushed = new HashSet<Item>();
        foreach (Collider collider in Physics.OverlapSphere(position, radius, GameInfo.AffectedByExplosionLayer))
        {
            Item item = ItemManager.Get(collider);
            // Held items are skipped, and the set stops an item with several colliders from being
            // pushed more than once.
            if (!item || item.Holder || !pushed.Add(item)) continue;
            // Switches the item to local rigidbody simulation before the force is applied;
            // AddExplosionForce then scales the push down with distance inside the radius.
            item.RigidbodySync.StartSimulateLocal(default, default);
            item.Rig.AddExplosionForce(force, position, radius);
        }
    }
    internal static void Validate()
    {
        if (ExplodeEffects is null)
            throw new InvalidOperationException("Explosive Bullets validation failed.");
    }
}
