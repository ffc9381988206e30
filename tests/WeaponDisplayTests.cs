/*
 * Checks the body display of stowed weapons: copies placed on the player's lower body at an anchor
 * chosen by weapon kind, the classifier that maps item names and melee sounds to kinds, and the
 * rule that the placement table stays in kind order. The first test finds displays by the " Body
 * Display" name suffix and groups them by the name two levels above each display.
 */
using System;
using System.Linq;
using ArmedToTheGills;
using UnityEngine;
using Xunit;

namespace Tests;

public class WeaponDisplayTests
{
    [Fact]
    public void StowedWeaponsShowAtTheirKindsAnchorAndNoneOnTheOldModel()
    {
        var player = Hosted.Start();
        foreach (var name in new[] { "Knife", "Knuckles", "Pistol", "Shotgun", "Sniper", "Pistol", "Harpoon Gun" })
            GameHost.Give(player, name);
        // The spare pistol gets a different clone name yet adds no second display. ToDictionary
        // would throw on two displays under the same Pistol node.
        player.Inventory._items[5].gameObject.name = "Pistol_Spare(Clone)";
        GameHost.Hold("Shotgun");
        GameHost.Wait(0.1f);

        var lowerBody = player.Body.LowerBody;
        var shown = lowerBody.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.EndsWith(" Body Display") && t.gameObject.activeInHierarchy)
            .ToDictionary(t => t.parent.parent.name, t => $"{t.parent.parent.parent.name}: {t.name}");
        // Four displays: the held Shotgun has none, the two pistols share one, and Harpoon Gun has
        // no placement.
        Assert.Equal(4, shown.Count);
        Assert.Equal("LegUpper_L: Knife(Clone) Body Display", shown["Knife"]);
        Assert.Equal("LowerBody: Knuckles(Clone) Body Display", shown["Knuckles"]);
        Assert.Equal("LowerBody: Pistol(Clone) Body Display", shown["Pistol"]);
        Assert.Equal("Body: Sniper(Clone) Body Display", shown["Sniper"]);
        // The copy keeps its mesh renderers but carries no collider or Item component.
        var copy = lowerBody.GetComponentsInChildren<Transform>(true).First(t => t.name == "Sniper(Clone) Body Display");
        Assert.NotNull(copy.GetComponentInChildren<MeshRenderer>(true));
        Assert.Null(copy.GetComponentInChildren<Collider>(true));
        Assert.Null(copy.GetComponentInChildren<Item>(true));
        // The missing Harpoon Gun placement is logged exactly once.
        Assert.Single(Hosted.Log, line => line.StartsWith("[Warning:ArmedToTheGills] No body placement is defined for ranged weapon 'Harpoon Gun(Clone)'"));

        // Switching to the old model removes every display.
        GameHost.OldModel(true);
        GameHost.Wait(0.1f);
        Assert.DoesNotContain(lowerBody.GetComponentsInChildren<Transform>(true), t => t.name.EndsWith(" Body Display"));
    }

    [Theory]
    [InlineData("Sub-Machine_Gun (Clone)", "Weapon", "Smg")]
    [InlineData("Assault_Rifle Pistol(Clone)", "Weapon", "AssaultRifle")]
    [InlineData("Pistol", "Knuckles", "Knuckles")]
    [InlineData("Pistol", "Creature", null)]
    public void ClassifierMatchesNormalizedNamesInOrderAndMeleeBySound(string name, string type, string expected)
    {
        Hosted.Load();
        var gameObject = new GameObject(name);
        // The Knuckles row builds a Melee with the punch sound. The default row builds a Melee
        // without it, which yields no kind.
        Item item = type switch
        {
            "Weapon" => gameObject.AddComponent<Weapon>(),
            "Creature" => gameObject.AddComponent<Creature>(),
            _ => gameObject.AddComponent<Melee>(),
        };
        if (item is Melee melee)
            melee.UsePunchSoundOnHit = type == "Knuckles";
        item.ID = 200;
        Assert.Equal(expected, WeaponClassifier.Classify(item)?.ToString());
        // The temporary object is destroyed so it does not outlive the test.
        UnityEngine.Object.Destroy(gameObject);
    }

    [Fact]
    public void PlacementsOutOfKindOrderAreRefused()
    {
        Hosted.Load();
        // Placements is a private static array, reached through reflection so the test can reorder
        // it.
        var placements = (Array)typeof(WeaponDisplayController).GetField("Placements",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        WeaponDisplayController.ValidatePlacements();
        var first = placements.GetValue(0);
        // Swapping the first two entries breaks kind order.
        placements.SetValue(placements.GetValue(1), 0);
        placements.SetValue(first, 1);
        try
        {
            Assert.Throws<InvalidOperationException>(WeaponDisplayController.ValidatePlacements);
        }
        finally
        {
            // Restoring in finally puts the first two entries back in their places for later
            // tests, even if the assertion failed.
            placements.SetValue(placements.GetValue(0), 1);
            placements.SetValue(first, 0);
        }
        // The restored table validates again.
        WeaponDisplayController.ValidatePlacements();
    }
}
