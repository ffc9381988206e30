/*
 * Maps an inventory item to a body-display weapon kind. Melee items are mapped by their hit sound,
 * ranged weapons by a substring of their normalized object name, and anything else maps to null.
 */
using System;
using System.Collections.Generic;

namespace ArmedToTheGills;

static class WeaponClassifier
{
    /// <summary>
    /// Checked in order and the first substring found wins, so a name containing both "sniper" and
    /// "pistol" becomes Sniper.
    /// </summary>
    static readonly (string Name, WeaponKind Kind)[] RangedNames =
    [
        ("assaultrifle", WeaponKind.AssaultRifle),
        ("sniper", WeaponKind.Sniper),
        ("shotgun", WeaponKind.Shotgun),
        ("submachinegun", WeaponKind.Smg),
        ("smg", WeaponKind.Smg),
        ("pistol", WeaponKind.Pistol)
    ];

    static readonly HashSet<byte> ReportedUnknownIds = [];

    internal static WeaponKind? Classify(Item item)
    {
        if (item is Melee melee)
            return melee.UsePunchSoundOnHit ? WeaponKind.Knuckles : WeaponKind.Knife;

        if (item is not Weapon)
            return null;

        var name = Normalize(item.gameObject.name);
        foreach (var (pattern, kind) in RangedNames)
        {
            if (name.Contains(pattern))
                return kind;
        }

        // HashSet.Add returns false for an ID it already holds, so each unmatched ID is warned
        // about only once.
        if (ReportedUnknownIds.Add(item.ID))
            Plugin.Log.LogWarning(
                $"No body placement is defined for ranged weapon '{item.gameObject.name}' (ID {item.ID}).");
        return null;
    }

    /// <summary>
    /// For example, "Assault_Rifle (Clone)" becomes "assaultrifle".
    /// </summary>
    static string Normalize(string value) =>
        value.Replace("(Clone)", string.Empty)
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .ToLowerInvariant();
}
