/*
 * Checks the exotic gacha on the slot machine UI. With ExoticChance forced to 1, a roll puts
 * exotic upgrade icons on the weapon slots that can take an exotic, and unlocks the winning
 * upgrade only for the rolling player's weapon. With the chance forced to 0, a plain roll removes
 * those icons again. Slot state is read from the UI hierarchy: the child Image named
 * ExoticUpgradeIcon is the icon, and the Image on each slot's first child is the outline.
 */
using System.Linq;
using System.Reflection;
using ExoticUpgrades;
using UnityEngine;
using UnityEngine.UI;
using UpgradeCore;
using Xunit;

namespace Tests;

public class ExoticGachaTests
{
    // Slots 0..5: Pistol, Shotgun, Sniper (hitscan: no exotic fits it), Harpoon Gun, Knife, Knuckles; 6, 7 empty.
    private static readonly int[] Eligible = { 0, 1, 3, 4, 5 };

    private static MachineSlot[] Slots => SlotMachine.Instance.GetComponentsInChildren<MachineSlot>();

    private static Image Icon(MachineSlot slot) =>
        slot.GetComponentsInChildren<Image>().FirstOrDefault(image => image.name == "ExoticUpgradeIcon");

    /// <summary>
    /// After an exotic roll this outline is off on every slot that got an icon and stays on for the
    /// Sniper slot, as the check on the first six slots expects.
    /// </summary>
    private static bool OutlineOn(MachineSlot slot) => slot.transform.GetChild(0).GetComponent<Image>().enabled;

    [Fact]
    public void RollTurnsEligibleSlotsIntoExoticsAndUnlocksTheWinnerForTheRoller()
    {
        var player = Exotic.Start();
        // The using block puts the chance back when it ends; the roll is expected to land on slot
        // 0, the Pistol, so slot 0 is treated as the winner below.
        using (Exotic.Set("Gacha", "ExoticChance", 1f))
            Assert.Equal(0, GameHost.Roll(null, 0));

        var slots = Slots;
        for (var i = 0; i < slots.Length; i++)
            Assert.Equal(Eligible.Contains(i), Icon(slots[i]) != null);
        Assert.Equal(new[] { false, false, true, false, false, false }, slots.Take(6).Select(OutlineOn));
        var winner = Icon(slots[0]).rectTransform;
        // The winner's icon box is 0.275 wide (0.3625 to 0.6375) and 0.55 tall (0.225 to 0.775),
        // while the other icons fill the middle two-thirds, from 1/6 to 5/6 on both axes.
        Assert.Equal(new Vector2(0.3625f, 0.225f), winner.anchorMin);
        Assert.Equal(new Vector2(0.6375f, 0.775f), winner.anchorMax);
        Assert.Equal(Vector2.one / 6f, Icon(slots[1]).rectTransform.anchorMin);
        Assert.Equal(Vector2.one * (5f / 6f), Icon(slots[1]).rectTransform.anchorMax);

        var pistol = Exotic.Target(player, "Pistol");
        // Single finds the won upgrade by matching the roller text against every catalog name, and
        // it fails if no entry or more than one entry matches.
        var won = UpgradeApi.Catalog.All.Single(upgrade =>
            SlotMachine.Instance.RollerText == $"EXOTIC: {upgrade.DisplayName} \u2014 Pistol");
        Assert.Equal("ExoticUpgrades_" + won.Id, Icon(slots[0]).sprite.name);
        // Of all the upgrades that fit the Pistol, exactly one is owned, so the roll grants only
        // the upgrade it won.
        Assert.Equal(new[] { won }, UpgradeApi.Catalog.CompatibleWith(pistol)
            .Where(upgrade => UpgradeApi.State.IsOwned(pistol, upgrade.Id)));
    }

    [Fact]
    public void OnlyTheRollersClientUnlocksAndAPlainRollClearsTheExoticSlots()
    {
        Exotic.Start();
        var other = Exotic.SpawnOther(new Vector3(4f, 0f, 0f));
        // Here the other player makes the roll on slot 4, the Knife. The exotic text still
        // appears, but none of that player's Knife upgrades is owned on this client.
        using (Exotic.Set("Gacha", "ExoticChance", 1f))
            GameHost.Roll(other, 4);
        Assert.StartsWith("EXOTIC: ", SlotMachine.Instance.RollerText);
        var knife = Exotic.Target(other, "Knife");
        Assert.DoesNotContain(UpgradeApi.Catalog.CompatibleWith(knife), upgrade => UpgradeApi.State.IsOwned(knife, upgrade.Id));

        // A roll with the chance at 0 uses the game's normal roller text and clears every exotic
        // icon, turning each outline back on.
        using (Exotic.Set("Gacha", "ExoticChance", 0f))
            GameHost.Roll(null, 0);
        Assert.StartsWith("Host won Pistol (skin ", SlotMachine.Instance.RollerText);
        Assert.All(Slots.Take(6), slot =>
        {
            Assert.Null(Icon(slot));
            Assert.True(OutlineOn(slot));
        });
    }

    [Theory]
    [InlineData(127, false, 0)]
    [InlineData(128, true, 0)]
    [InlineData(138, false, 0)]
    public void SkinBytesFrom128CarryTheTenUpgradeIndices(int skin, bool exotic, int index)
    {
        // TryDecode and Encode are private statics reached by reflection, and the out argument
        // comes back in args[1]. Bytes 128 to 137 decode to indices 0 to 9, so 127 and 138 are not
        // exotic. Encode must turn the decoded index back into the same byte.
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        var args = new object[] { (byte)skin, 0 };
        Assert.Equal(exotic, (bool)typeof(ExoticGacha).GetMethod("TryDecode", flags).Invoke(null, args));
        if (!exotic)
            return;
        Assert.Equal(index, (int)args[1]);
        Assert.Equal((byte)skin, (byte)typeof(ExoticGacha).GetMethod("Encode", flags).Invoke(null, new object[] { index }));
    }
}
