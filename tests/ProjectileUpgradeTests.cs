/*
 * Checks the projectile exotic upgrades. Split Shot fans each muzzle into several shots, and
 * Slow-Mo sets speed and gravity but keeps direction. Homing bends shots toward a creature,
 * Ricochet bounces them off level and boat surfaces, and Explosive adds area damage.
 * ProjectileProfile carries the enabled flags and every setting; it is clamped and captured from
 * the held weapon. The server must reject shot broadcasts it cannot tie to the sender, and
 * explosions that no earlier valid explosive shot backs.
 */
using System;
using System.Linq;
using ExoticUpgrades;
using FishNet;
using UnityEngine;
using Xunit;
using Exotics = ExoticUpgrades.UpgradeState;

namespace Tests;

public class ProjectileUpgradeTests
{
    /// <summary>
    /// This is every defined effect flag; clamping is expected to cut any flag value down to this
    /// set.
    /// </summary>
    private const ProjectileEffects All = ProjectileEffects.Homing | ProjectileEffects.Explosive |
        ProjectileEffects.Ricochet | ProjectileEffects.SlowMo | ProjectileEffects.SplitShot;

    /// <summary>
    /// The heading is measured around the vertical axis: 0 degrees along +z and 90 along +x, as
    /// used for the split angles.
    /// </summary>
    private static float Heading(Vector3 velocity) => MathF.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;

    [Fact]
    public void UpgradedPistolShotsSplitSlowDownHomeRicochetAndExplode()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Pistol", Exotics.Homing, Exotics.Explosive, Exotics.Ricochet, Exotics.SlowMo, Exotics.SplitShot);
        var target = GameHost.Spawn("Pufferfish", new Vector3(6f, 1.6f, 10f));
        var near = GameHost.Spawn("Blobfish", new Vector3(6f, 1.6f, 13f));
        target.HP = near.HP = 100;

        GameHost.Shoot();
        var shots = GameHost.LiveProjectiles();
        // The pistol splits into three shots, each at speed 12 with damage 15 and gravity 0.0625.
        Assert.Equal(3, shots.Count);
        Assert.All(shots, shot =>
        {
            Assert.Equal(12f, shot.Velocity.magnitude, 3);
            Assert.Equal(15, shot.Damage);
            Assert.Equal(0.0625f, shot.GravityForce, 5);
        });
        GameHost.Wait(0.3f);
        // After 0.3 s, Homing has bent every shot toward the target at x = 6.
        Assert.All(shots, shot => Assert.True(shot.Velocity.x > 0f));

        GameHost.Impact("wall");
        // A wall impact bounces all three shots without removing any, and the first shot's z
        // velocity is reversed.
        Assert.Equal(3, GameHost.LiveProjectiles().Count);
        Assert.True(shots[0].Velocity.z < 0f);
        GameHost.Impact(target.ObjectId.ToString());
        GameHost.Wait(0.1f);
        Assert.Equal(2, GameHost.LiveProjectiles().Count);
        // Hitting the target uses up one shot. The target takes 15 direct plus 50 from the
        // explosion, and the Blobfish 3 behind it takes 50.
        Assert.Equal(100 - 15 - 50, target.HP);
        Assert.Equal(100 - 50, near.HP);
    }

    [Fact]
    public void ProfileClampsEverySettingAndDropsUnknownFlags()
    {
        var high = new ProjectileProfile((ProjectileEffects)255, 999f, 2f, 9999f, 5000, 99f, 1e6f, 50, 9f, 5f, 1e4f, 9f, 99, 999f, 9f);
        // Each field is clamped to its own range: 999 becomes 250, 5000 becomes 1000, 50 becomes
        // 12, and flag value 255 keeps only the five known flags.
        Assert.Equal(new ProjectileProfile(All, 250f, 1f, 1440f, 1000, 25f, 10000f, 12, 3f, 1f, 500f, 5f, 12, 180f, 5f), high.Clamped());
    }

    [Fact]
    public void CaptureTakesTheEnabledFlagsAndPutsEachSettingInItsField()
    {
        var player = Exotic.Start();
        var pistol = (Weapon)Exotic.Hold(player, "Pistol", Exotics.Homing, Exotics.Ricochet, Exotics.SplitShot, Exotics.SlowMo);
        UpgradeCore.UpgradeApi.State.SetEnabled(Exotic.Target(player, "Pistol"), Exotics.SlowMo.Id, false);
        // These using declarations keep both overrides in force until the method ends, so Capture
        // reads them.
        using var count = Exotic.Set("Split Shot", "ProjectileCount", 4);
        using var spread = Exotic.Set("Split Shot", "SpreadDegrees", 10f);
        // Slow-Mo is owned but disabled, so its flag is missing, while every value still comes
        // from the settings, including the count of 4 and the spread of 10.
        Assert.Equal(new ProjectileProfile(ProjectileEffects.Homing | ProjectileEffects.Ricochet | ProjectileEffects.SplitShot,
                60f, -0.25f, 180f, 50, 5f, 800f, 3, 0.85f, 0.08f, 12f, 0.0625f, 4, 10f, 0.75f),
            ProjectileProfile.Capture(pistol));
    }

    [Fact]
    public void SplitShotSpreadsEachMuzzleEvenlyGroupedAndCappedAt192()
    {
        var split = default(ProjectileProfile) with { Effects = ProjectileEffects.SplitShot, SplitCount = 4, SplitSpread = 12f };
        // Four shots across 12 degrees sit 4 degrees apart around the aim: -6, -2, 2 and 6.
        Assert.Equal(new[] { -6f, -2f, 2f, 6f }, SplitShotBullets.Expand(new[] { Vector3.forward }, split)
            .Select(velocity => Mathf.Round(Heading(velocity) * 100f) / 100f));
        var grouped = SplitShotBullets.Expand(new[] { Vector3.forward, Vector3.right * 2f }, split with { SplitCount = 3 });
        // Each muzzle gets its own group, in order. The second muzzle points along +x and gives
        // 84, 90 and 96, and each split keeps that muzzle's speed of 2.
        Assert.Equal(new[] { -6f, 0f, 6f, 84f, 90f, 96f }, grouped.Select(velocity => Mathf.Round(Heading(velocity))));
        Assert.Equal(2f, grouped[4].magnitude, 4);

        // When muzzles times count would pass 192, the count is lowered to the largest that fits.
        // 65 times 3 would be 195, so 2 each gives 130. With 97 muzzles even 2 gives 194, so the
        // same array comes back.
        Assert.Equal(130, SplitShotBullets.Expand(new Vector3[65], split with { SplitCount = 3 }).Length);
        var many = new Vector3[97];
        Assert.Same(many, SplitShotBullets.Expand(many, split));
        var one = new[] { Vector3.forward };
        // Without the Split Shot flag, the same array is returned unchanged.
        Assert.Same(one, SplitShotBullets.Expand(one, split with { Effects = ProjectileEffects.SlowMo }));
    }

    [Fact]
    public void SlowMoKeepsEveryShotsDirectionAndScalesItsGravity()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Harpoon Gun", Exotics.SlowMo);
        var aim = new Vector3(1f, 0.5f, 2f);
        GameHost.Shoot(aim);
        var harpoon = GameHost.LiveProjectiles().Single();
        // The harpoon keeps its aim direction exactly and only its speed becomes 12.
        Assert.True((harpoon.Velocity - aim.normalized * 12f).magnitude < 1e-4f);
        Assert.Equal(2f * 0.0625f, harpoon.GravityForce, 5);

        Exotic.Hold(player, "Shotgun", Exotics.SlowMo);
        GameHost.Shoot(Vector3.forward);
        var pellets = GameHost.LiveProjectiles().Where(shot => shot.TypeId == ProjectileType.Pellet).ToList();
        Assert.Equal(6, pellets.Count);
        Assert.All(pellets, pellet =>
        {
            Assert.Equal(12f, pellet.Velocity.magnitude, 3);
            // All six pellets slow to 12 and each stays 6 degrees off the forward aim, so the
            // shotgun spread survives.
            Assert.Equal(6f, MathF.Acos(pellet.Velocity.normalized.z) * Mathf.Rad2Deg, 2);
        });
    }

    [Fact]
    public void RicochetBouncesOffLevelAndBoatUntilItsBouncesAreSpent()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Pistol", Exotics.Ricochet);
        GameHost.Shoot();
        var shot = GameHost.LiveProjectiles().Single();
        for (var bounce = 1; bounce <= 3; bounce++)
        {
            var before = shot.Position;
            GameHost.Impact("wall");
            // Each wall bounce multiplies the speed of 80 by 0.85, giving 68, then 57.8, then
            // 49.13, and moves the shot 0.08 off the surface. The fourth impact removes the shot.
            Assert.Equal(80f * MathF.Pow(0.85f, bounce), shot.Velocity.magnitude, 2);
            Assert.Equal(0.08f, Vector3.Distance(before, shot.Position), 4);
            Assert.Contains(shot, GameHost.LiveProjectiles());
        }
        GameHost.Impact("wall");
        Assert.Empty(GameHost.LiveProjectiles());

        var boat = new GameObject("Boat") { tag = "Boat" }.AddComponent<BoxCollider>();
        boat.transform.position = new Vector3(0f, -100f, 0f);
        try
        {
            GameHost.Shoot();
            var hit = new RaycastHit { point = boat.transform.position, normal = Vector3.up, collider = boat };
            // The boat hit is passed straight to Hit with an upward normal. The shot is expected
            // to carry on 0.08 above the contact point.
            ProjectileManager.Instance.Hit(GameHost.LiveProjectiles().Single(), hit);
            Assert.Equal(boat.transform.position + Vector3.up * 0.08f, GameHost.LiveProjectiles().Single().Position);
        }
        finally
        {
            UnityEngine.Object.Destroy(boat.gameObject);
        }
        var fish = GameHost.Spawn("Pufferfish", new Vector3(0f, 1.6f, 10f));
        // A creature impact is not bounced: the shot is removed and the fish's HP ends at 0.
        GameHost.Impact(fish.ObjectId.ToString());
        Assert.Empty(GameHost.LiveProjectiles());
        Assert.Equal(0, fish.HP);
    }

    [Fact]
    public void ExplosionDamagesEachLiveCreatureInsideItsRadiusOnce()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Pistol", Exotics.Explosive);
        var hit = GameHost.Spawn("Pufferfish", new Vector3(0f, 1.6f, 10f));
        var inside = GameHost.Spawn("Blobfish", new Vector3(4.5f, 1.6f, 10f));
        var outside = GameHost.Spawn("Goldfish", new Vector3(-5.5f, 1.6f, 10f));
        inside.HP = 200;
        // Registering the Blobfish a second time under its negated id gives it two entries. It
        // still loses only 50, which shows each creature is damaged once per explosion.
        ItemManager.Items[-inside.ObjectId] = inside;

        GameHost.Shoot();
        GameHost.Impact(hit.ObjectId.ToString());
        GameHost.Wait(0.1f);
        ItemManager.Items.Remove(-inside.ObjectId);
        Assert.Equal(0, hit.HP);
        // The Blobfish 4.5 from the impact takes the 50, and the Goldfish 5.5 away takes nothing.
        Assert.Equal(150, inside.HP);
        Assert.Equal(20, outside.HP);
    }

    [Fact]
    public void ServerRejectsShotsAndExplosionsItCannotTieToTheSender()
    {
        var player = Exotic.Start();
        var other = Exotic.SpawnOther(new Vector3(4f, 0f, 0f));
        var fish = GameHost.Spawn("Pufferfish", new Vector3(0f, 1.6f, 10f));
        var explosive = default(ProjectileProfile) with { Effects = ProjectileEffects.Explosive, ExplosionDamage = 7, ExplosionRadius = 5f };
        // Rejections are counted before the broadcasts, so earlier log lines do not affect the
        // check.
        var rejected = Hosted.Log.Count(line => line.Contains("Rejected invalid exotic projectile metadata"));
        var client = InstanceFinder.ClientManager;
        client.Broadcast(new ShotBroadcast(other.ObjectId, 500, 1, explosive));
        client.Broadcast(new ShotBroadcast(player.ObjectId, 501, 0, explosive));
        client.Broadcast(new ShotBroadcast(player.ObjectId, 502, 193, explosive));
        client.Broadcast(new ShotBroadcast(player.ObjectId, 503, 1, explosive with { Effects = ProjectileEffects.Homing }));
        GameHost.Wait(0.1f);
        // Exactly three of these four broadcasts log the rejection. The candidates are a shooter
        // that is the other player, a count of 0, a count of 193 above the cap, and a profile
        // without Explosive.
        Assert.Equal(rejected + 3, Hosted.Log.Count(line => line.Contains("Rejected invalid exotic projectile metadata")));

        client.Broadcast(new ExplosionRequestBroadcast(other.ObjectId, 500, fish.transform.position));
        for (uint id = 501; id <= 504; id++)
            client.Broadcast(new ExplosionRequestBroadcast(player.ObjectId, id, fish.transform.position));
        GameHost.Wait(0.1f);
        // None of these requests may explode. They come from another player's shot, from shots
        // that were rejected or not explosive, or from id 504, which was never sent as a shot.
        Assert.Equal(20, fish.HP);

        client.Broadcast(new ShotBroadcast(player.ObjectId, 505, 1, explosive));
        client.Broadcast(new ExplosionRequestBroadcast(player.ObjectId, 505, fish.transform.position));
        client.Broadcast(new ExplosionRequestBroadcast(player.ObjectId, 505, fish.transform.position));
        GameHost.Wait(0.1f);
        // The valid explosive shot 505 allows one explosion of 7 and the repeat is ignored, so the
        // fish ends at 13, not 6.
        Assert.Equal(13, fish.HP);
    }
}
