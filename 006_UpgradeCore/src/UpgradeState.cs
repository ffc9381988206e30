using BepInEx.Configuration;

using System;
using System.Collections.Generic;

namespace UpgradeCore;

public sealed class UpgradeState
{
	private ConfigFile _config;
	private readonly Dictionary<UpgradeKey, ConfigEntry<bool>> _owned = new();
	private readonly Dictionary<UpgradeKey, ConfigEntry<bool>> _enabled = new();

	internal UpgradeState()
	{
	}

	public event Action<UpgradeTarget, UpgradeDefinition> Granted;
	public event Action<UpgradeTarget, UpgradeDefinition, bool> EnabledChanged;

	/// <summary>
	/// Throws if the id is not registered or does not fit the target. Returns false, without saving
	/// or raising the event, when already owned.
	/// </summary>
	public bool Grant(UpgradeTarget target, string upgradeId)
	{
		var value = CompatibleDefinition(target, upgradeId);
		var owned = Entry(_owned, target, value, "Owned", false);
		if (owned.Value) return false;

		owned.Value = true;
		Save();
		Granted?.Invoke(target, value);
		return true;
	}

	public bool IsOwned(UpgradeTarget target, string upgradeId)
	{
		var value = CompatibleDefinition(target, upgradeId);
		return Entry(_owned, target, value, "Owned", false).Value;
	}

	public bool IsEnabled(UpgradeTarget target, string upgradeId)
	{
		var value = CompatibleDefinition(target, upgradeId);
		// An upgrade counts as enabled only when owned; a newly granted one defaults to enabled.
		return Entry(_owned, target, value, "Owned", false).Value &&
		       Entry(_enabled, target, value, "Enabled", true).Value;
	}

	public bool SetEnabled(UpgradeTarget target, string upgradeId, bool enabled)
	{
		var value = CompatibleDefinition(target, upgradeId);
		// Unowned upgrades cannot change enabled state, and setting the current value does nothing
		// and does not save.
		if (!Entry(_owned, target, value, "Owned", false).Value) return false;

		var enabledEntry = Entry(_enabled, target, value, "Enabled", true);
		if (enabledEntry.Value == enabled) return false;

		enabledEntry.Value = enabled;
		Save();
		EnabledChanged?.Invoke(target, value, enabled);
		return true;
	}

	public bool Toggle(UpgradeTarget target, string upgradeId) =>
		IsOwned(target, upgradeId) && SetEnabled(target, upgradeId, !IsEnabled(target, upgradeId));

	internal void Initialize(ConfigFile config) => _config = config;

	/// <summary>
	/// Applies the scope and callback checks that CompatibleWith uses, but ignores acquisition
	/// tags.
	/// </summary>
	private UpgradeDefinition CompatibleDefinition(UpgradeTarget target, string upgradeId)
	{
		if (!UpgradeApi.Catalog.TryGet(upgradeId, out var definition))
			throw new KeyNotFoundException($"Upgrade '{upgradeId}' is not registered.");

		var compatible = definition.Scope == target.Scope &&
		                 (definition.IsCompatible?.Invoke(target) ?? true);
		if (!compatible)
			throw new InvalidOperationException($"Upgrade '{upgradeId}' is not compatible with this target.");

		return definition;
	}

	private ConfigEntry<bool> Entry(
		Dictionary<UpgradeKey, ConfigEntry<bool>> entries,
		UpgradeTarget target,
		UpgradeDefinition definition,
		string property,
		bool defaultValue)
	{
		var config = _config ?? throw new InvalidOperationException("Upgrade Core has not initialized yet.");
		// Caches each bound entry by target, upgrade and property, so the config is bound only
		// once per key.
		var key = new UpgradeKey(target.PlayerId, target.Scope, target.SubjectId, definition.Id, property);
		if (entries.TryGetValue(key, out var entry)) return entry;

		// Section example: player 42 with item ID 7 gives "Player.42.ItemModel.7", and the key for
		// "Provider/upgrade:variant" becomes "Provider.upgrade.variant.Owned".
		entry = config.Bind(
			$"Player.{target.PlayerId}.{target.Scope}.{target.SubjectId}",
			$"{ConfigKey(definition.Id)}.{property}",
			defaultValue,
			$"Saved {property.ToLowerInvariant()} state for {definition.DisplayName}.");
		entries.Add(key, entry);
		return entry;
	}

	private void Save() => _config.Save();

	internal static string ConfigKey(string id) => id.Replace('/', '.').Replace(':', '.');

	private readonly record struct UpgradeKey(
		ulong PlayerId,
		UpgradeScope Scope,
		string SubjectId,
		string UpgradeId,
		string Property);
}
