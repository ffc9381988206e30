/*
 * Checks the melee exotic upgrades on the Knife and Knuckles. CoD-Like lunges at a target in view,
 * and Bleed puts a bleeding status on another player. Cleave adds hits on nearby creatures and,
 * with friendly fire, on players. Heavy Hitter launches the target, and One-Two adds a delayed
 * second punch. Dispose turns friendly fire off after every test so the setting never carries into
 * the next one.
 */
using System;
using ExoticUpgrades;
using FishNet;
using StatusCore;
using UnityEngine;
using Xunit;
using Exotics = ExoticUpgrades.UpgradeState;

namespace Tests;

public class MeleeUpgradeTests : IDisposable
{
    private const string Bleeding = "LanvoRo.ExoticUpgrades.Bleeding";

    public void Dispose() => GameHost.FriendlyFire(false);

    [Fact]
    public void MeleeUpgradesPursueBleedCleaveKnockBackAndPunchTwice()
    {
        var player = Exotic.Start();
        GameHost.FriendlyFire(true);
        var other = Exotic.SpawnOther(new Vector3(5f, 0f, 0f));
        // The turn faces the other player at x = 5. With CoD-Like the swing becomes a lunge:
        // within 0.3 s the player has passed x = 3 and the other player has lost 15 HP and is
        // bleeding.
        GameHost.Turn(90f);
        Exotic.Hold(player, "Knife", Exotics.Bleed, Exotics.CodLike);
        Assert.Equal("no swing of its own", GameHost.Swing());
        GameHost.Wait(0.3f);
        GameHost.Release();
        Assert.True(player.Transform.position.x > 3f);
        Assert.Equal(100 - 15, other.Vitals.HP);
        Assert.True(StatusApi.IsActive(other, Bleeding));

        GameHost.FriendlyFire(false);
        GameHost.Turn(0f);
        Exotic.Hold(player, "Knuckles", Exotics.Cleave, Exotics.HeavyHitter, Exotics.OneTwo);
        var at = player.Transform.position;
        var fish = GameHost.Spawn("Pufferfish", at + new Vector3(0f, 1.2f, 1.2f));
        var next = GameHost.Spawn("Blobfish", at + new Vector3(0.8f, 1.2f, 1.6f));
        // The Knuckles hit the Pufferfish for 10, and Heavy Hitter sends it off at a speed of 15.
        Assert.StartsWith("hit Pufferfish(Clone) for 10 (side 0", GameHost.Swing());
        Assert.Equal(5f * 3f, fish.Rig.velocity.magnitude, 3);
        GameHost.Wait(0.5f);
        // The Pufferfish ends at 4, after the 10-point hit and a further 6. The Blobfish, reached
        // only as an extra target, loses 6.
        Assert.Equal(20 - 10 - 6, fish.HP);
        Assert.Equal(20 - 6, next.HP);
    }

    [Theory]
    [InlineData(2, true, 2, 100)]
    [InlineData(4, false, 3, 100)]
    [InlineData(4, true, 3, 98)]
    public void CleaveHitsTheNearestExtraCreaturesUpToItsCapThenPlayersWithFriendlyFire(int cap, bool friendlyFire, int creaturesHit, int playerHp)
    {
        var player = Exotic.Start();
        GameHost.FriendlyFire(friendlyFire);
        var other = Exotic.SpawnOther(new Vector3(0f, 0f, 2.6f));
        Exotic.Hold(player, "Knife", Exotics.Cleave);
        var fish = GameHost.Spawn("Pufferfish", new Vector3(0f, 1.2f, 1.2f));
        // The creatures are listed nearest first, measured from the struck Pufferfish: 1, 1.7, 2.2
        // and 2.8 away. Measured from the player, the Anglerfish (2.78) would come before the
        // Goldfish (3.14). Cap 2 hitting the Blobfish and Goldfish therefore shows the distance is
        // taken from the struck creature. With cap 4 the AngelFish is still missed, and the player
        // at z = 2.6 loses 2 HP only with friendly fire on.
        var around = new[]
        {
            GameHost.Spawn("Blobfish", new Vector3(1f, 1.2f, 1.2f)),
            GameHost.Spawn("Goldfish", new Vector3(0f, 1.2f, 2.9f)),
            GameHost.Spawn("Anglerfish", new Vector3(-2.2f, 1.2f, 1.2f)),
            GameHost.Spawn("AngelFish", new Vector3(0f, 1.2f, 4f))
        };
        using (Exotic.Set("Melee.Cleave", "ExtraTargets", cap))
        {
            GameHost.Swing();
            GameHost.Wait(0.1f);
        }
        Assert.Equal(20 - 15, fish.HP);
        for (var i = 0; i < around.Length; i++)
            Assert.Equal(i < creaturesHit ? 20 - 10 : 20, around[i].HP);
        Assert.Equal(playerHp, other.Vitals.HP);
    }

    /// <summary>
    /// A duration of 6 is kept and 100 is clamped to 60. Without friendly fire, or against a dead
    /// player or the attacker itself, no bleeding is applied.
    /// </summary>
    [Theory]
    [InlineData("other", true, 6f, 6f)]
    [InlineData("other", true, 100f, 60f)]
    [InlineData("other", false, 6f, 0f)]
    [InlineData("dead", true, 6f, 0f)]
    [InlineData("self", true, 6f, 0f)]
    public void BleedNeedsFriendlyFireAndALiveOtherPlayerAndClampsItsDuration(string target, bool friendlyFire, float setting, float duration)
    {
        var player = Exotic.Start();
        GameHost.FriendlyFire(friendlyFire);
        var other = Exotic.SpawnOther(new Vector3(0f, 0f, 1.5f));
        if (target == "dead")
            GameHost.Die(other);
        var victim = target == "self" ? player : other;
        var knife = Exotic.Hold(player, "Knife");
        using (Exotic.Set("Melee.Bleed", "Duration", setting))
        {
            // The hit request goes straight to the server, naming the attacker, knife, victim and
            // the Bleed effect. This way only the server's checks decide whether bleeding starts.
            InstanceFinder.ClientManager.Broadcast(new MeleeHitRequest(player.ObjectId, knife.ObjectId, victim.ObjectId, true,
                victim.Transform.position + Vector3.up, MeleeHitEffects.Bleed));
            GameHost.Wait(0.05f);
        }
        Assert.Equal(duration > 0f, StatusApi.TryGet(victim, Bleeding, out var status));
        // In the cases with no bleeding, the expected 0 relies on status coming back with a zero
        // Duration.
        Assert.Equal(duration, status.Duration, 4);
    }

    /// <summary>
    /// Even with a multiplier of 0, the second punch deals 1 HP. A full second of waiting shows
    /// that no third hit follows.
    /// </summary>
    [Theory]
    [InlineData(0f, 1)]
    public void OneTwoSecondPunchDealsItsShareOfTheDamageAtLeastOneAndNoThird(float multiplier, int second)
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Knuckles", Exotics.OneTwo);
        var fish = GameHost.Spawn("Pufferfish", new Vector3(0f, 1.2f, 1.2f));
        // Raising the HP to 100 keeps both punches from killing the fish.
        fish.HP = 100;
        using (Exotic.Set("Melee.OneTwo", "SecondHitDamageMultiplier", multiplier))
        {
            GameHost.Swing();
            GameHost.Wait(1f);
        }
        Assert.Equal(100 - 10 - second, fish.HP);
    }

    [Fact]
    public void PursuitTakesTheNearestCreatureInsideTheFovWithLineOfSight()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Knife", Exotics.CodLike);
        // A level-layer box at z = 3 blocks sight of the Blobfish straight ahead. The Pufferfish
        // sits 45 degrees to the side, outside the field of view, so the swing finds nothing and
        // the player does not move.
        var rock = new GameObject("Rock") { layer = GameInfo.LevelLayerIndex }.AddComponent<BoxCollider>();
        rock.transform.position = new Vector3(0f, 1f, 3f);
        rock.size = new Vector3(1f, 3f, 0.5f);
        try
        {
            var aside = GameHost.Spawn("Pufferfish", new Vector3(4.5f, 0.5f, 4.5f));
            var hidden = GameHost.Spawn("Blobfish", new Vector3(0f, 0.5f, 6f));
            Assert.Equal("no target", GameHost.Swing());
            Assert.Equal(Vector3.zero, player.Transform.position);

            // The Goldfish, about 5.2 away, and the Anglerfish, about 7.2 away, both have a clear
            // line past the rock, at x = -0.9 and 0.64 where they cross z = 3. Only the nearer
            // Goldfish is pursued and takes 15.
            var nearest = GameHost.Spawn("Goldfish", new Vector3(-1.5f, 0.5f, 5f));
            var farther = GameHost.Spawn("Anglerfish", new Vector3(1.5f, 0.5f, 7f));
            GameHost.Wait(0.5f);
            Assert.Equal("no swing of its own", GameHost.Swing());
            GameHost.Wait(0.5f);
            Assert.Equal(20 - 15, nearest.HP);
            Assert.Equal(new[] { 20, 20, 20 }, new[] { aside.HP, hidden.HP, farther.HP });
        }
        finally
        {
            UnityEngine.Object.Destroy(rock.gameObject);
        }
    }
}
