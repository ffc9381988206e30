/*
 * Checks the exotic upgrade list shown when inspecting a held weapon. Each owned upgrade gets a
 * row with a selection marker and ON or OFF. While upgrades are listed, Change Skin moves the
 * selection and Reload toggles the selected upgrade. Without owned upgrades, both inputs keep the
 * game's own skin and reload behaviour. Old per-item config flags are also checked: they become
 * owned and enabled state once, and only where they fit.
 */
using UpgradeCore;
using Xunit;
using Exotics = ExoticUpgrades.UpgradeState;

namespace Tests;

public class ExoticSelectionTests
{
    /// <summary>
    /// A row reads: a &gt; marker if selected (a space otherwise), a space, the name, two spaces,
    /// then ON in green or OFF in grey.
    /// </summary>
    private static string Line(bool selected, string name, bool on) =>
        $"{(selected ? ">" : " ")} {name}  {(on ? "<color=#63E06B>ON</color>" : "<color=#999999>OFF</color>")}";

    /// <summary>
    /// The entry is bound with the opposite default and then assigned, so the stored value is
    /// always the one the test asks for, whatever default it was first created with.
    /// </summary>
    private static void Legacy(Player player, string kind, int item, string key, bool value) =>
        Exotic.Config.Bind($"Player.{player.SteamID}.{kind}.{item}", key, !value).Value = value;

    [Fact]
    public void InspectHeldChangeSkinSelectsAndReloadTogglesTheListedUpgrades()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Pistol", Exotics.Homing, Exotics.SplitShot);
        Assert.Contains(Line(true, "Homing Bullets", true) + "\n" + Line(false, "Split Shot", true), GameHost.Inspect());

        // With upgrades listed, the skin stays at 1/3 and the reload count stays 0, because the
        // inputs drive the list instead. The next test shows the game's own results, 2/3 and 1.
        Assert.Equal("Pistol skin 1/3", GameHost.Select(true));
        Assert.Equal("Pistol reloads 0", GameHost.Toggle());

        // Split Shot is now disabled but still owned and listed, shown as OFF with the selection
        // on it.
        Assert.False(UpgradeApi.State.IsEnabled(Exotic.Target(player, "Pistol"), Exotics.SplitShot.Id));
        var text = GameHost.Inspect();
        Assert.Contains(Line(false, "Homing Bullets", true) + "\n" + Line(true, "Split Shot", false), text);
        Assert.Contains("Inspect + Change Skin: Select    Reload: Toggle", text);
    }

    [Fact]
    public void SelectionWrapsAndTheInputsStayTheGamesWithoutOwnedUpgradesOrInspect()
    {
        var player = Exotic.Start();
        Exotic.Hold(player, "Pistol");
        Assert.Equal("Pistol skin 2/3", GameHost.Select(true));
        Assert.Equal("Pistol reloads 1", GameHost.Toggle());
        Assert.DoesNotContain("EXOTIC UPGRADES", GameHost.Inspect());

        foreach (var upgrade in new[] { Exotics.Homing, Exotics.Explosive, Exotics.Ricochet })
            UpgradeApi.State.Grant(Exotic.Target(player, "Pistol"), upgrade.Id);
        // Going back from the first row wraps to the last row, Ricochet, and going forward from
        // there wraps to Homing Bullets.
        GameHost.Select(false);
        Assert.Contains(Line(true, "Ricochet", true), GameHost.Inspect());
        GameHost.Select(true);
        Assert.Contains(Line(true, "Homing Bullets", true), GameHost.Inspect());
        player.Holding.PressChangeSkin(1f);
        Assert.Equal("Pistol skin 3/3", GameHost.Select(true));
        Assert.Contains(Line(true, "Explosive Bullets", true), GameHost.Inspect());
    }

    [Fact]
    public void LegacyOwnedAndEnabledFlagsAreGrantedOnce()
    {
        var player = Exotic.Start();
        // These Weapon-section flags for item 1 are read when the Pistol is held. Homing arrives
        // owned but disabled. Split Shot, which has no Enabled entry, comes out enabled.
        Legacy(player, "Weapon", 1, "homing-bullets.Owned", true);
        Legacy(player, "Weapon", 1, "homing-bullets.Enabled", false);
        Legacy(player, "Weapon", 1, "split-shot.Owned", true);
        Exotic.Hold(player, "Pistol");
        Assert.Contains(Line(true, "Homing Bullets", false) + "\n" + Line(false, "Split Shot", true), GameHost.Inspect());

        // The legacy flags are not applied again: enabling Homing sticks, even though the legacy
        // Enabled entry still says false.
        UpgradeApi.State.SetEnabled(Exotic.Target(player, "Pistol"), Exotics.Homing.Id, true);
        Assert.Contains(Line(true, "Homing Bullets", true), GameHost.Inspect());
    }

    [Fact]
    public void LegacyFlagsCountOnlyInTheItemsKindSectionForFittingUpgradesNotYetOwned()
    {
        var player = Exotic.Start();
        var knife = Exotic.Target(player, "Knife");
        // CoD-Like is already owned and disabled, so its legacy Owned and Enabled entries must not
        // turn it back on.
        UpgradeApi.State.Grant(knife, Exotics.CodLike.Id);
        UpgradeApi.State.SetEnabled(knife, Exotics.CodLike.Id, false);
        Legacy(player, "Melee", 5, "bleed.Owned", true);
        Legacy(player, "Weapon", 5, "cleave.Owned", true);
        Legacy(player, "Melee", 5, "heavy-hitter.Owned", true);
        Legacy(player, "Melee", 5, "cod-like.Owned", true);
        Legacy(player, "Melee", 5, "cod-like.Enabled", true);
        Exotic.Hold(player, "Knife");

        // Bleed from the Melee section is granted, and CoD-Like keeps its disabled state. Cleave,
        // stored under the Weapon section, is not granted to the knife.
        Assert.Contains(Line(true, "Bleed", true) + "\n" + Line(false, "CoD-Like", false), GameHost.Inspect());
        Assert.False(UpgradeApi.State.IsOwned(knife, Exotics.Cleave.Id));
    }
}
