/*
 * Defines ten exotic upgrades, registers each with UpgradeCore, and decides which items they fit:
 * non-hitscan projectile weapons, knives, or knuckles. Per player and item model, it keeps a
 * selection cursor, toggles the selected upgrade's enabled state, and appends an ON/OFF list to
 * item descriptions. Owned and enabled flags from the older config are copied into UpgradeCore
 * state once per player, item and upgrade. Initialize must run first: it stores the config that
 * migration reads and registers the definitions that the lookups throw without.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using System.Linq;
using UpgradeCore;

namespace ExoticUpgrades;

/// <summary>
/// Id carries the provider prefix, and Targets is the only input IsCompatible reads from the entry.
/// </summary>
internal readonly record struct ExoticUpgrade(
    string Id,
    string DisplayName,
    string IconResource,
    Color BadgeColor,
    UpgradeTargets Targets);

/// <summary>
/// The kinds of item an exotic upgrade fits.
/// </summary>
[Flags]
internal enum UpgradeTargets
{
    /// <summary>
    /// Validate rejects any entry whose Targets is None, so every upgrade fits at least one kind of
    /// item.
    /// </summary>
    None = 0,
    ProjectileWeapon = 1,
    Knife = 2,
    Knuckles = 4
}

internal static class UpgradeState
{
    /// <summary>Install-local provider identity.</summary>
    private const string ProviderId = "LanvoRo.ExoticUpgrades";

    /// <summary>
    /// WithInspection cuts the description at this marker before appending, so repeated calls
    /// replace the block instead of stacking copies.
    /// </summary>
    private const string Marker = "\n\n<color=#F4B942><b>EXOTIC UPGRADES</b></color>\n";
    /// <summary>
    /// Reads Weapon's private _weaponInfo by reflection so SupportsProjectileUpgrades can look up
    /// the projectile type.
    /// </summary>
    private static readonly FieldInfo WeaponInfoField = AccessTools.Field(typeof(Weapon), "_weaponInfo")!;
    /// <summary>
    /// The stored cursor can fall outside the current owned list; SelectedIndex wraps it back into
    /// range on read.
    /// </summary>
    private static readonly Dictionary<(ulong Player, byte Item), int> Selections = [];
    /// <summary>
    /// Entries are added before the compatibility check, so an incompatible or already-checked
    /// triple is not looked at again for the rest of the session.
    /// </summary>
    private static readonly HashSet<(ulong Player, byte Item, string UpgradeId)> Migrated = [];
    private static ConfigFile? _legacyConfig;

    /// <summary>Registered exotic upgrade count. Consumers checksum this before compatible packet decodes.</summary>
    internal static int UpgradeCount => Upgrades.Length;

    /// <summary>
    /// MigrateLegacy recovers the legacy key from the text after the last '/', so
    /// "LanvoRo.ExoticUpgrades/cleave" gives "cleave".
    /// </summary>
    private static ExoticUpgrade New(string localId, string name, string icon, Color color, UpgradeTargets targets) =>
        new(ProviderId + "/" + localId, name, icon, color, targets);

    /// <summary>
    /// Ids come out as ProviderId + "/" + local id, and Targets limits each upgrade to projectile
    /// weapons or to a melee kind.
    /// </summary>
    internal static readonly ExoticUpgrade Homing = New("homing-bullets", "Homing Bullets", "HOM.png", new Color32(182, 108, 255, 255), UpgradeTargets.ProjectileWeapon);
    internal static readonly ExoticUpgrade Explosive = New("explosive-bullets", "Explosive Bullets", "EXP.png", new Color32(255, 138, 42, 255), UpgradeTargets.ProjectileWeapon);
    internal static readonly ExoticUpgrade Ricochet = New("ricochet-bullets", "Ricochet", "RICO.png", new Color32(255, 75, 75, 255), UpgradeTargets.ProjectileWeapon);
    internal static readonly ExoticUpgrade SlowMo = New("slow-mo-bullets", "Slow-Mo Bullets", "SLO.png", new Color32(77, 166, 255, 255), UpgradeTargets.ProjectileWeapon);
    internal static readonly ExoticUpgrade SplitShot = New("split-shot", "Split Shot", "SPL.png", new Color32(255, 216, 77, 255), UpgradeTargets.ProjectileWeapon);
    internal static readonly ExoticUpgrade Cleave = New("cleave", "Cleave", "CLV.png", new Color32(77, 220, 167, 255), UpgradeTargets.Knife | UpgradeTargets.Knuckles);
    internal static readonly ExoticUpgrade HeavyHitter = New("heavy-hitter", "Heavy Hitter", "HIT.png", new Color32(255, 105, 70, 255), UpgradeTargets.Knuckles);
    internal static readonly ExoticUpgrade Bleed = New("bleed", "Bleed", "BLD.png", new Color32(126, 20, 46, 255), UpgradeTargets.Knife);
    internal static readonly ExoticUpgrade OneTwo = New("one-two", "One-Two", "ONE.png", new Color32(255, 190, 65, 255), UpgradeTargets.Knuckles);
    internal static readonly ExoticUpgrade CodLike = New("cod-like", "CoD-Like", "COD.png", new Color32(90, 200, 255, 255), UpgradeTargets.Knife);
    /// <summary>
    /// Positions in this array are the global indices used by GetUpgrade, CompatibleUpgradeIndices
    /// and Unlock, so reordering it changes what an index means.
    /// </summary>
    private static readonly ExoticUpgrade[] Upgrades =
    [
        Homing, Explosive, Ricochet, SlowMo, SplitShot,
        Cleave, HeavyHitter, Bleed, OneTwo, CodLike
    ];

    /// <summary>Registers providers once. UpgradeCore initializes its own localization catalog afterward.</summary>
    internal static void Initialize(ConfigFile config)
    {
        // Stored before registration because MigrateLegacy binds its keys through this config.
        _legacyConfig = config;
        foreach (var entry in Upgrades)
        {
            // The compatibility predicate first checks that the target's item exists, and the
            // "gacha" tag is what CompatibleUpgradeIndices queries.
            UpgradeApi.Register(new UpgradeDefinition(
                entry.Id,
                entry.DisplayName,
                UpgradeCore.UpgradeScope.ItemModel,
                ReadIconPng(entry.IconResource),
                entry.BadgeColor,
                target => target.Item && IsCompatible(target.Item, entry),
                ["gacha"]));
        }
    }

    /// <summary>Caller-authorized state query. No config path or packet authority exists in this provider.</summary>
    internal static bool IsEnabled(Item item, ExoticUpgrade upgrade)
    {
        var target = Target(item);
        // Migrates only this one upgrade, so legacy flags are in place before the state is read.
        MigrateLegacy(target, item, upgrade);
        return UpgradeApi.State.IsEnabled(target, upgrade.Id);
    }

    internal static UpgradeDefinition GetUpgrade(int index)
    {
        if (index < 0 || index >= Upgrades.Length) throw new ArgumentOutOfRangeException(nameof(index));
        // Throws instead of returning null when the id is missing from UpgradeCore's catalog.
        return UpgradeApi.Catalog.TryGet(Upgrades[index].Id, out var definition)
            ? definition
            : throw new InvalidOperationException("Exotic upgrade '" + Upgrades[index].Id + "' was not registered.");
    }

    /// <summary>Global compatible catalog indices, derived from final UpgradeCore compatibility everywhere.</summary>
    internal static int[] CompatibleUpgradeIndices(Item item)
    {
        var target = Target(item);
        // UpgradeCore's compatibility decides the result; ids are compared ordinally and then
        // mapped back to array positions, so a knife could give [5, 7, 9] for Cleave, Bleed and
        // CoD-Like.
        var compatible = UpgradeApi.Catalog.CompatibleWith(target, "gacha").Select(upgrade => upgrade.Id)
            .ToHashSet(StringComparer.Ordinal);
        return Upgrades.Select((upgrade, index) => (upgrade, index))
            .Where(pair => compatible.Contains(pair.upgrade.Id)).Select(pair => pair.index).ToArray();
    }

    /// <summary>Targets the exact globally compatible definition at an id-0 provider's supplied global index.</summary>
    internal static void Unlock(ulong player, byte itemId, int upgradeIndex)
    {
        var definition = GetUpgrade(upgradeIndex);
        // Targets the item model for that player, not a particular held instance.
        var target = UpgradeTarget.ForItemModel(player, GameInfo.IDToItem(itemId));
        // Logs only when Grant reports a change, so granting an upgrade that is already owned
        // stays silent.
        if (UpgradeApi.State.Grant(target, definition.Id))
            Plugin.Log.LogInfo($"Unlocked {definition.DisplayName} for item model {itemId}.");
    }

    /// <summary>Rotates only UpgradeCore's caller-local selected definition. Compatibility remains global.</summary>
    internal static bool TrySelect(Item item, bool next)
    {
        // Only compatible upgrades the player owns are cycled through.
        var upgrades = Available(item);
        if (upgrades.Length == 0) return false;
        var key = Key(item);
        int current = Selections.TryGetValue(key, out var stored) ? stored : 0;
        // With three owned upgrades and a stored cursor of 2, moving next gives Wrap(3, 3) = 0,
        // and moving back from 0 gives 2.
        Selections[key] = Wrap(current + (next ? 1 : -1), upgrades.Length);
        return true;
    }
    internal static bool TryToggleSelected(Item item)
    {
        var upgrades = Available(item);
        if (upgrades.Length == 0) return false;
        var target = Target(item);
        var upgrade = upgrades[SelectedIndex(item, upgrades.Length)];
        // Flips the current state; if SetEnabled refuses, nothing is logged and false is returned.
        bool enabled = !UpgradeApi.State.IsEnabled(target, upgrade.Id);
        if (!UpgradeApi.State.SetEnabled(target, upgrade.Id, enabled)) return false;
        Plugin.Log.LogInfo($"{upgrade.DisplayName} {(enabled ? "enabled" : "disabled")} for {item.GetName()}.");
        return true;
    }

    internal static string WithInspection(string description, Item item)
    {
        int marker = description.IndexOf(Marker, StringComparison.Ordinal);
        // With no marker the whole description is kept as the base.
        var baseDescription = marker < 0 ? description : description[..marker];
        var upgrades = Available(item);
        // If nothing is owned, the old upgrade block is still removed.
        if (upgrades.Length == 0) return baseDescription;
        var target = Target(item);
        int selected = SelectedIndex(item, upgrades.Length);
        var lines = string.Join("\n", upgrades.Select((upgrade, index) =>
        {
            string cursor = index == selected ? ">" : " ";
            string state = UpgradeApi.State.IsEnabled(target, upgrade.Id) ? "<color=#63E06B>ON</color>" : "<color=#999999>OFF</color>";
            return cursor + " " + upgrade.DisplayName + "  " + state;
        }));
        // Falls back to plain action names when no sprite name is found for the binding.
        string inspect = SpriteManager.InputToSpriteName(GameInfo.Input.actions["WeaponInspect"], InputSchemeSelection.CurrentScheme) ?? "Inspect";
        string skin = SpriteManager.InputToSpriteName(GameInfo.Input.actions["PlayerChangeSkin"], InputSchemeSelection.CurrentScheme) ?? "Change Skin";
        string reload = SpriteManager.InputToSpriteName(GameInfo.Input.actions["WeaponReload"], InputSchemeSelection.CurrentScheme) ?? "Reload";
        return baseDescription + Marker + lines + "\n<color=#AFAFAF>" + inspect + " + " + skin + ": Select    " + reload + ": Toggle</color>";
    }

    /// <summary>Startup catalog assertions; never constructs projectiles or performs a live game roll.</summary>
    internal static void Validate()
    {
        // Checks unique ids, .png icons, opaque badge colors, non-empty targets, at most 128
        // upgrades, and that Wrap maps -1 and 3 into 0..2.
        if (Upgrades.Select(upgrade => upgrade.Id).Distinct().Count() != Upgrades.Length ||
            Upgrades.Any(upgrade => string.IsNullOrWhiteSpace(upgrade.IconResource) ||
                !upgrade.IconResource.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                upgrade.BadgeColor.a < .99f || upgrade.Targets == UpgradeTargets.None) || UpgradeCount > 128 ||
            Wrap(-1, 3) != 2 || Wrap(3, 3) != 0)
            throw new InvalidOperationException("Exotic upgrade catalog validation failed.");
    }

    internal static bool SupportsExoticUpgrades(Item item) => CompatibleUpgradeIndices(item).Length != 0;

    /// <summary>
    /// Needs a non-melee weapon, a live ProjectileManager, and weapon info whose projectile type is
    /// not hitscan.
    /// </summary>
    internal static bool SupportsProjectileUpgrades(Weapon weapon) =>
        weapon && !weapon.Melee && ProjectileManager.Instance &&
        WeaponInfoField.GetValue(weapon) is WeaponInfo { ProjectileType: var type } && !ProjectileManager.Instance!.GetType(type).IsHitScan;

    /// <summary>
    /// Knife and knuckles are told apart only by UsePunchSoundOnHit.
    /// </summary>
    internal static bool IsKnife(Melee melee) => melee && !melee.UsePunchSoundOnHit;
    internal static bool IsKnuckles(Melee melee) => melee && melee.UsePunchSoundOnHit;

    private static bool IsCompatible(Item item, ExoticUpgrade upgrade)
    {
        // A weapon paired with a melee-only upgrade falls through to the Melee check below.
        if (item is Weapon weapon && upgrade.Targets.HasFlag(UpgradeTargets.ProjectileWeapon))
            return SupportsProjectileUpgrades(weapon);
        if (item is not Melee melee) return false;
        // Any melee that does not use the punch sound counts as a knife.
        var requested = IsKnuckles(melee) ? UpgradeTargets.Knuckles : UpgradeTargets.Knife;
        return upgrade.Targets.HasFlag(requested);
    }

    private static UpgradeDefinition[] Available(Item item)
    {
        var target = Target(item);
        MigrateLegacy(target, item);
        // Keeps the order of Upgrades, throws for an unregistered id, and drops upgrades that are
        // compatible but not owned.
        return Upgrades.Where(upgrade => IsCompatible(item, upgrade)).Select(upgrade =>
            UpgradeApi.Catalog.TryGet(upgrade.Id, out var definition)
                ? definition : throw new InvalidOperationException("Exotic upgrade '" + upgrade.Id + "' was not registered."))
            .Where(upgrade => UpgradeApi.State.IsOwned(target, upgrade.Id)).ToArray();
    }

    /// <summary>Copies usable local owned/enabled flags once. Original config remains readable but never deleted.</summary>
    private static void MigrateLegacy(UpgradeTarget target, Item item)
    {
        foreach (var upgrade in Upgrades) MigrateLegacy(target, item, upgrade);
    }

    private static void MigrateLegacy(UpgradeTarget target, Item item, ExoticUpgrade upgrade)
    {

        var key = (target.PlayerId, item.ID, upgrade.Id);
        if (!Migrated.Add(key) || !IsCompatible(item, upgrade)) return;
        // Rebuilds the old config layout; for player 7, item 3 and Cleave it reads section
        // "Player.7.Melee.3", keys "cleave.Owned" and "cleave.Enabled".
        string kind = upgrade.Targets.HasFlag(UpgradeTargets.ProjectileWeapon) ? "Weapon" : "Melee";
        string section = $"Player.{target.PlayerId}.{kind}.{item.ID}";
        string legacy = upgrade.Id[(upgrade.Id.LastIndexOf('/') + 1)..];
        // Bind creates the key with a false default if the old config lacks it, so missing entries
        // migrate nothing.
        bool owned = _legacyConfig.Bind(section, legacy + ".Owned", false).Value;
        // Existing UpgradeCore ownership is never overwritten by legacy values.
        if (!owned || UpgradeApi.State.IsOwned(target, upgrade.Id)) return;
        UpgradeApi.State.Grant(target, upgrade.Id);
        bool enabled = _legacyConfig.Bind(section, legacy + ".Enabled", true).Value;
        // Enabled defaults to true, so only an explicit legacy false disables the newly granted
        // upgrade.
        if (!enabled) UpgradeApi.State.SetEnabled(target, upgrade.Id, false);
    }

    private static UpgradeTarget Target(Item item) => UpgradeTarget.ForItemModel(Key(item).Player, item);
    /// <summary>
    /// A held item is keyed by its holder's SteamID and an unheld one by the local player's, so the
    /// same item model gets separate cursors per player.
    /// </summary>
    private static (ulong Player, byte Item) Key(Item item) => (
        item.Holder ? item.Holder.SteamID : Player.LocalPlayer.SteamID, item.ID);
    private static int SelectedIndex(Item item, int count)
    {
        var key = Key(item);
        int value = Selections.TryGetValue(key, out var stored) ? stored : 0;
        // Writes the wrapped value back so the stored cursor stays in range for the current list
        // length.
        value = Wrap(value, count);
        Selections[key] = value;
        return value;
    }

    private static byte[] ReadIconPng(string resource)
    {
        using Stream stream = typeof(UpgradeState).Assembly.GetManifestResourceStream("ExoticUpgrades." + resource)
            ?? throw new InvalidOperationException("Embedded exotic icon '" + resource + "' was not found.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Gives a non-negative result for negative input: Wrap(-1, 3) = ((-1 % 3) + 3) % 3 = 2.
    /// Callers pass only positive counts.
    /// </summary>
    private static int Wrap(int value, int count) => ((value % count) + count) % count;
}
