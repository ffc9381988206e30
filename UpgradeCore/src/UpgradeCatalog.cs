using BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;

namespace UpgradeCore;

// The older UpgradeApi and UpgradeCatalog, superseded by the ones in UpgradeApi.cs; kept out of the build.
#if UPGRADECORE_0_1
public static class UpgradeApi
{
	private static readonly List<UpgradeDefinition> Ordered = new();
	private static readonly Dictionary<string, UpgradeDefinition> Definitions = new(StringComparer.Ordinal);

	public static UpgradeCatalog Catalog { get; } = new(Ordered, Definitions);
	public static UpgradeState State { get; } = new();

	public static void Register(UpgradeDefinition definition)
	{
		if (definition == null)
			throw new ArgumentNullException(nameof(definition));

		// Ids are matched case-sensitively; a duplicate throws before the definition is added to
		// the ordered list, so both collections stay in step.
		if (!Definitions.TryAdd(definition.Id, definition))
			throw new InvalidOperationException($"Upgrade '{definition.Id}' is already registered.");

		Ordered.Add(definition);
	}

	internal static void Initialize(ConfigFile config) => State.Initialize(config);

	internal static void Validate()
	{
		if (UpgradeState.ConfigKey("Provider/upgrade:variant") != "Provider.upgrade.variant")
			throw new InvalidOperationException("Upgrade Core state-key validation failed.");
	}
}

/// <summary>
/// A read-only view over the lists UpgradeApi owns, so later registrations show up here without
/// rebuilding anything.
/// </summary>
public sealed class UpgradeCatalog
{
	private readonly List<UpgradeDefinition> _ordered;
	private readonly Dictionary<string, UpgradeDefinition> _definitions;

	internal UpgradeCatalog(List<UpgradeDefinition> ordered, Dictionary<string, UpgradeDefinition> definitions)
	{
		_ordered = ordered;
		_definitions = definitions;
	}

	public IReadOnlyList<UpgradeDefinition> All => _ordered.AsReadOnly();

	public bool TryGet(string id, out UpgradeDefinition definition) =>
		_definitions.TryGetValue(id, out definition);

	/// <summary>
	/// Results keep registration order and are filtered lazily, so the compatibility callbacks run
	/// each time the result is enumerated.
	/// </summary>
	public IEnumerable<UpgradeDefinition> CompatibleWith(UpgradeTarget target, string acquisitionTag = null) =>
		_ordered.Where(definition => Compatible(definition, target, acquisitionTag));

	/// <summary>
	/// A null tag skips tag filtering. Scope is compared before the callback, so the callback never
	/// sees a target from another scope.
	/// </summary>
	private static bool Compatible(UpgradeDefinition definition, UpgradeTarget target, string acquisitionTag) =>
		definition.Scope == target.Scope &&
		(acquisitionTag == null || definition.HasAcquisitionTag(acquisitionTag)) &&
		(definition.IsCompatible?.Invoke(target) ?? true);
}
#endif
