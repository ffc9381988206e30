/*
 * Tracks which upgrades each target owns and has enabled, choosing one of two stores by the
 * lifetime of the context. For a SaveGame context, stacked records are kept in memory keyed by
 * context, player, scope, subject and upgrade; changes are broadcast as copies, and incoming
 * records replace local ones through ApplyRemote or LoadSaveGame. For other contexts, owned and
 * enabled flags are config entries, bound once per key, cached, and saved to the config file after
 * each change. Each lookup or change first resolves the upgrade through the catalog and its
 * compatibility check, so an unknown or incompatible id throws before any state is touched.
 */
using BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UpgradeCore;

public sealed class UpgradeState
{
	private ConfigFile _config;
	/// <summary>
	/// Caches bound entries so Bind runs once per player, scope, subject, upgrade and property.
	/// </summary>
	private readonly Dictionary<UpgradeKey, ConfigEntry<bool>> _owned = new();
	private readonly Dictionary<UpgradeKey, ConfigEntry<bool>> _enabled = new();
	private readonly Dictionary<RecordKey, UpgradeStateRecord> _records = new();

	internal UpgradeState()
	{
	}

	public event Action<UpgradeTarget, UpgradeDefinition> Granted;
	public event Action<UpgradeTarget, UpgradeDefinition, bool> EnabledChanged;

	/// <summary>
	/// Uses the active context; already owning returns false, otherwise AddStacks adds the first
	/// stack or sets the owned flag.
	/// </summary>
	public bool Grant(UpgradeTarget target, string upgradeId) =>
		// Owning is having a stack, so a grant adds the first one.
		!IsOwned(target, upgradeId) && AddStacks(ActiveId, target, upgradeId, 1);

	public bool IsOwned(UpgradeTarget target, string upgradeId)
	{
		var definition = CompatibleDefinition(target, upgradeId);
		// The definition is resolved even on the SaveGame path, so an unregistered or incompatible
		// id still throws here.
		if (IsSaveGame(ActiveId)) return Record(ActiveId, target, upgradeId) is { Stacks: > 0 };
		return Entry(_owned, target, definition, "Owned", false).Value;
	}

	public bool IsEnabled(UpgradeTarget target, string upgradeId)
	{
		var definition = CompatibleDefinition(target, upgradeId);
		if (IsSaveGame(ActiveId)) return Record(ActiveId, target, upgradeId) is { Stacks: > 0, Enabled: true };
		// Enabled defaults to true, so a freshly owned upgrade reads as enabled until switched
		// off.
		return Entry(_owned, target, definition, "Owned", false).Value &&
		       Entry(_enabled, target, definition, "Enabled", true).Value;
	}

	public bool SetEnabled(UpgradeTarget target, string upgradeId, bool enabled) =>
		SetEnabled(ActiveId, target, upgradeId, enabled);

	public bool SetEnabled(string contextId, UpgradeTarget target, string upgradeId, bool enabled)
	{
		var definition = CompatibleDefinition(target, upgradeId);
		if (IsSaveGame(contextId))
		{
			var record = Record(contextId, target, upgradeId);
			// No record, zero stacks or an unchanged value returns false, so EnabledChanged fires
			// only on a real change.
			if (record is not { Stacks: > 0 } || record.Enabled == enabled) return false;
			// A client asks the server; this copy follows the record the server sends back.
			if (!UpgradeNetwork.IsServer)
			{
				// Returns true although the local record is unchanged until the server's reply
				// arrives.
				UpgradeNetwork.RequestSetEnabled(contextId, Player.LocalPlayer, target, upgradeId, enabled);
				return true;
			}

			record.Enabled = enabled;
			EnabledChanged?.Invoke(target, definition, enabled);
			UpgradeNetwork.Broadcast(record.Copy());
			return true;
		}
		// An upgrade that is not owned cannot be enabled or disabled.
		if (!Entry(_owned, target, definition, "Owned", false).Value) return false;

		var enabledEntry = Entry(_enabled, target, definition, "Enabled", true);
		if (enabledEntry.Value == enabled) return false;

		enabledEntry.Value = enabled;
		Save();
		EnabledChanged?.Invoke(target, definition, enabled);
		return true;
	}

	/// <summary>
	/// Flips the current enabled value; an unowned upgrade returns false without calling
	/// SetEnabled.
	/// </summary>
	public bool Toggle(UpgradeTarget target, string upgradeId) =>
		IsOwned(target, upgradeId) && SetEnabled(target, upgradeId, !IsEnabled(target, upgradeId));

	/// <summary>
	/// Stacks grow by count up to the context's MaxStacks; a Global context holds one stack, its owned
	/// flag. A new entry starts enabled. Returns whether anything changed.
	/// </summary>
	public bool AddStacks(string contextId, UpgradeTarget target, string upgradeId, int count)
	{
		var definition = CompatibleDefinition(target, upgradeId);
		if (!IsSaveGame(contextId))
		{
			var owned = Entry(_owned, target, definition, "Owned", false);
			// A count above one still sets only the single owned flag.
			if (count <= 0 || owned.Value) return false;

			owned.Value = true;
			Save();
			Granted?.Invoke(target, definition);
			return true;
		}

		var key = Key(contextId, target, upgradeId);
		_records.TryGetValue(key, out var record);
		// Negative counts add nothing and the total is capped; with MaxStacks 3 and 2 stored,
		// count 5 gives min(3, 7) = 3 and succeeds, while 3 stored gives 3 again and returns
		// false.
		int stacks = Math.Min(UpgradeApi.Contexts.Rules(contextId, definition).MaxStacks, (record?.Stacks ?? 0) + Math.Max(0, count));
		if (stacks <= (record?.Stacks ?? 0)) return false;

		// A record is created only when stacks actually grow, and it starts enabled.
		record ??= _records[key] = new UpgradeStateRecord
		{
			ContextId = key.ContextId, PlayerId = key.PlayerId, Scope = key.Scope,
			SubjectId = key.SubjectId, UpgradeId = key.UpgradeId, Enabled = true
		};
		record.Stacks = stacks;
		Granted?.Invoke(target, definition);
		UpgradeNetwork.Broadcast(record.Copy());
		return true;
	}

	/// <summary>
	/// Returns copies, so callers cannot alter the stored records.
	/// </summary>
	public IReadOnlyList<UpgradeStateRecord> SaveGameSnapshot() => _records.Values.Select(record => record.Copy()).ToList();

	public void LoadSaveGame(IEnumerable<UpgradeStateRecord> records)
	{
		// Clears first, so records absent from the loaded list do not survive.
		ClearSaveGame();
		foreach (var record in records) ApplyRemote(record);
	}

	public void ClearSaveGame() => _records.Clear();

	/// <summary>
	/// Stores a record as the server sent it, replacing the entry with the same key.
	/// </summary>
	public void ApplyRemote(UpgradeStateRecord record) =>
		_records[new RecordKey(record.ContextId, record.PlayerId, record.Scope, record.SubjectId, record.UpgradeId)] = record.Copy();

	internal void Initialize(ConfigFile config) => _config = config;

	private static string ActiveId => UpgradeApi.Contexts.ActiveId;

	/// <summary>
	/// Throws for an unregistered context.
	/// </summary>
	private static bool IsSaveGame(string contextId) => UpgradeApi.Contexts.Get(contextId).Lifetime == UpgradeLifetime.SaveGame;

	private UpgradeStateRecord Record(string contextId, UpgradeTarget target, string upgradeId) =>
		_records.TryGetValue(Key(contextId, target, upgradeId), out var record) ? record : null;

	/// <summary>
	/// The player id is written as an invariant-culture string and the scope as a byte, matching
	/// the fields ApplyRemote builds its key from.
	/// </summary>
	private static RecordKey Key(string contextId, UpgradeTarget target, string upgradeId) => new(
		contextId, target.PlayerId.ToString(CultureInfo.InvariantCulture), (byte)target.Scope, target.SubjectId, upgradeId);

	private UpgradeDefinition CompatibleDefinition(UpgradeTarget target, string upgradeId)
	{
		if (!UpgradeApi.Catalog.TryGet(upgradeId, out var definition))
			throw new KeyNotFoundException($"Upgrade '{upgradeId}' is not registered.");

		if (!definition.CompatibleWith(target))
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
		// Every config-backed path throws until Initialize has supplied the config file.
		var config = _config ?? throw new InvalidOperationException("Upgrade Core has not initialized yet.");
		var key = new UpgradeKey(target.PlayerId, target.Scope, target.SubjectId, definition.Id, property);
		if (entries.TryGetValue(key, out var entry)) return entry;

		// For example, upgrade "Provider/upgrade:variant" on player 7's self subject binds key
		// "Provider.upgrade.variant.Owned" in section "Player.7.Player.self".
		entry = config.Bind(
			$"Player.{target.PlayerId}.{target.Scope}.{target.SubjectId}",
			$"{ConfigKey(definition.Id)}.{property}",
			defaultValue,
			$"Saved {property.ToLowerInvariant()} state for {definition.DisplayName}.");
		entries.Add(key, entry);
		return entry;
	}

	private void Save() => _config.Save();

	/// <summary>
	/// Turns both '/' and ':' into '.', so "Provider/upgrade:variant" becomes
	/// "Provider.upgrade.variant".
	/// </summary>
	internal static string ConfigKey(string id) => id.Replace('/', '.').Replace(':', '.');

	private readonly record struct RecordKey(string ContextId, string PlayerId, byte Scope, string SubjectId, string UpgradeId);

	private readonly record struct UpgradeKey(
		ulong PlayerId,
		UpgradeScope Scope,
		string SubjectId,
		string UpgradeId,
		string Property);
}
