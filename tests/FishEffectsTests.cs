/*
 * Checks what eating fish does. Each species and cookness gives a timed status or the game's own
 * poison or fire. The active effects then change healing, damage taken, the value Bite returns,
 * walk speed and the weight roll of hooked fish. Effects turns a player's state into a comma list:
 * poison and fire first, then each active catalog status with its whole remaining seconds. The
 * last checks cover the fish inspect text and the rule that picks an effect from species name and
 * cookness.
 */
using System;
using System.Linq;
using FishEffects;
using StatusCore;
using UnityEngine;
using Xunit;

namespace Tests;

public class FishEffectsTests
{
    private static string Effects(Player player) => string.Join(", ",
        new[] { player.Vitals.IsPoisoned ? "poison" : null, player.Vitals.IsBurning ? "fire" : null }
            .Concat(StatusApi.Catalog.Select(status => StatusApi.TryGet(player, status.Id, out var snapshot) ? $"{status.DisplayName} {snapshot.Duration:0}" : null))
            .Where(effect => effect != null));

    /// <summary>
    /// Cookness changes the result for one species: Pufferfish poisons at 0.5 but gives Resistance
    /// for 50 s at 0.8. A drip Goldfish adds Luck alongside Regeneration.
    /// </summary>
    [Theory]
    [InlineData("Pufferfish", 0.5f, false, "poison")]
    [InlineData("Pufferfish", 0.8f, false, "Resistance 50")]
    [InlineData("Anglerfish", 1.3f, false, "fire")]
    [InlineData("Blobfish", 0.9f, false, "Slowness 30")]
    [InlineData("ModdedFish", 0.8f, false, "Fast Bite 60")]
    [InlineData("Goldfish", 0.5f, true, "Regeneration 20, Luck 60")]
    public void EatingAFishGivesItsSpeciesAndCookEffect(string species, float cookness, bool drip, string expected)
    {
        var player = Hosted.Start();
        GameHost.Eat(species, cookness, drip);
        Assert.Equal(expected, Effects(player));
    }

    [Fact]
    public void EatenEffectsHealResistSpeedBiteMoveAndLuckTheWeightRoll()
    {
        var player = Hosted.Start();
        GameHost.Hurt(player, 10);
        GameHost.Eat("Goldfish", 0.8f);
        // Regeneration brings HP from 90 to 92 after 2.1 s and to 94 after another 2 s.
        GameHost.Wait(2.1f);
        Assert.Equal(92, player.Vitals.HP);
        GameHost.Wait(2f);
        Assert.Equal(94, player.Vitals.HP);

        GameHost.Eat("Pufferfish", 0.8f);
        // The expected value is read before Hurt runs, so a 3-point hit under Resistance is
        // expected to cost only 2 HP.
        Assert.Equal(player.Vitals.HP - 2, GameHost.Hurt(player, 3));
        GameHost.Eat("Anglerfish", 0.8f);
        // Under Fast Bite, a bite value of 4 comes back as 5 within 0.05.
        Assert.Equal(5f, GameHost.Bite(4f), 0.05f);

        GameHost.Eat("Tuna", 0.8f);
        var (walk, sprint) = GameHost.Walk();
        // Agility gives a walk speed of 4.6 and a sprint of 6.9. Agility is removed before the
        // Blobfish so that Slowness alone gives 3.2 and 4.8. Sprint stays 1.5 times walk in both
        // cases.
        Assert.Equal((4.6f, 6.9f), (MathF.Round(walk, 2), MathF.Round(sprint, 2)));
        StatusApi.Remove(player, EffectNetwork.StatusId(TimedEffect.Agility));
        GameHost.Eat("Blobfish", 0.9f);
        (walk, sprint) = GameHost.Walk();
        Assert.Equal((3.2f, 4.8f), (MathF.Round(walk, 2), MathF.Round(sprint, 2)));

        // Each roll hooks a Goldfish and subtracts the plain standard-deviation weight for that
        // object id from its synced weight, leaving only what luck added.
        float[] Rolls(int count) => Enumerable.Range(0, count).Select(_ =>
        {
            var fish = GameHost.Hook("Goldfish");
            return fish._syncedRandomWeight.Value - CreatureUtils.GetWeightWithStandardDeviation(fish.ObjectId);
        }).ToArray();
        // Without Luck, every gain is exactly 0. After a drip Goldfish, no gain may be negative
        // and at least one of the eight must be positive.
        Assert.All(Rolls(8), gain => Assert.Equal(0f, gain));
        GameHost.Eat("Goldfish", 0.5f, drip: true);
        var lucky = Rolls(8);
        Assert.All(lucky, gain => Assert.True(gain >= 0f));
        Assert.Contains(lucky, gain => gain > 0f);
    }

    [Fact]
    public void InspectingAFishShowsItsEffectBlockOnceAndLuckForADripFish()
    {
        Hosted.Start();
        var puffer = GameHost.Spawn("Pufferfish", Vector3.zero, 0.8f);
        // The game's fish block is followed by one blank line and the effect line. The pattern
        // accepts any six-digit hex colour for Resistance.
        Assert.Matches(@"^Pufferfish\nA fish\.\nWeight: 1 kg\nCookness: 0\.8\n\nFish Effects: <color=#[0-9A-F]{6}>Resistance</color> \(50s\)$",
            GameHost.Inspect(puffer.ObjectId));
        var goldfish = GameHost.Spawn("Goldfish", Vector3.zero, 0.5f, drip: true);
        GameHost.Inspect(goldfish.ObjectId);
        // The weapon UI text is read after a short wait, not straight after Inspect.
        GameHost.Wait(0.1f);
        Assert.EndsWith("\n\nFish Effects: <color=#47F26B>Regeneration</color> (20s)\nSpecial Effect: <color=#59E666>Luck</color> (60s)",
            GameHost.WeaponUI.Text);
        // The Fish Effects header must occur exactly once, so the block is not added twice.
        Assert.Single(GameHost.WeaponUI.Text.Split("Fish Effects:").Skip(1));
    }

    /// <summary>
    /// Anglerfish at 1.25 gives Fast Bite for 60 s, and lower-case blobfish still gives Slowness.
    /// An unknown species at 0.2 gives Fast Bite for 30 s.
    /// </summary>
    [Theory]
    [InlineData("Anglerfish", 1.25f, "Fast Bite (60s)")]
    [InlineData("blobfish", 1f, "Slowness (30s)")]
    [InlineData("Unheard Of", 0.2f, "Fast Bite (30s)")]
    public void CookBandsAndHazardsDecideTheFoodEffect(string species, float cookness, string expected)
    {
        // The creature is named the way a spawned fish is, species plus (Clone), and it is
        // destroyed afterwards so it does not remain in the scene.
        var creature = new GameObject(species + "(Clone)").AddComponent<Creature>();
        creature.Cookness = cookness;
        Assert.Equal(expected, FoodEffectRules.Resolve(creature).ToString());
        UnityEngine.Object.Destroy(creature.gameObject);
    }
}
