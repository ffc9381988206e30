using System;
using System.Globalization;

using UnityEngine;

namespace UpgradeCore;

public enum UpgradeScope : byte
{
	Player,
	ItemModel
}

// The older UpgradeTarget, superseded by the one in UpgradeApi.cs; kept out of the build.
#if UPGRADECORE_0_1
public readonly record struct UpgradeTarget(
	ulong PlayerId,
	UpgradeScope Scope,
	string SubjectId,
	Item Item)
{
	/// <summary>
	/// Every player-scope target uses the same subject "self", so each player gets one entry per
	/// upgrade.
	/// </summary>
	public static UpgradeTarget ForPlayer(Player player)
	{
		if (!player)
			throw new ArgumentNullException(nameof(player));

		return new UpgradeTarget(player.SteamID, UpgradeScope.Player, "self", null);
	}

	public static UpgradeTarget ForItemModel(Player player, Item item)
	{
		if (!player)
			throw new ArgumentNullException(nameof(player));

		return ForItemModel(player.SteamID, item);
	}

	/// <summary>
	/// The subject is the item's ID in invariant culture, so saved keys do not change with the
	/// locale.
	/// </summary>
	public static UpgradeTarget ForItemModel(ulong playerId, Item item)
	{
		if (!item)
			throw new ArgumentNullException(nameof(item));

		return new UpgradeTarget(
			playerId,
			UpgradeScope.ItemModel,
			item.ID.ToString(CultureInfo.InvariantCulture),
			item);
	}

}
#endif
