using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace UpgradeCore;

// The older UpgradeDefinition, superseded by the one in UpgradeApi.cs; kept out of the build.
#if UPGRADECORE_0_1
public sealed class UpgradeDefinition
{
	private readonly byte[] _iconPng;
	private readonly HashSet<string> _acquisitionTags;

	/// <summary>
	/// Id and display name must not be blank, and the icon must be non-empty. A null compatibility
	/// check means always compatible.
	/// </summary>
	public UpgradeDefinition(
		string id,
		string displayName,
		UpgradeScope scope,
		byte[] iconPng,
		Color badgeColor,
		Func<UpgradeTarget, bool> isCompatible = null,
		IEnumerable<string> acquisitionTags = null)
	{
		Id = Required(id, nameof(id));
		DisplayName = Required(displayName, nameof(displayName));
		Scope = scope;
		if (iconPng is not { Length: > 0 })
			throw new ArgumentException("An upgrade icon PNG is required.", nameof(iconPng));

		// Copying the icon keeps later changes to the caller's array out of the definition;
		// GetIconPng returns a copy for the same reason.
		_iconPng = (byte[])iconPng.Clone();
		BadgeColor = badgeColor;
		IsCompatible = isCompatible;
		// Blank tags are dropped and tag matching ignores case, so "Shop" and "shop" are one tag.
		_acquisitionTags = new HashSet<string>(
			(acquisitionTags ?? Array.Empty<string>()).Where(tag => !string.IsNullOrWhiteSpace(tag)),
			StringComparer.OrdinalIgnoreCase);
	}

	public string Id { get; }
	public string DisplayName { get; }
	public UpgradeScope Scope { get; }
	public Color BadgeColor { get; }
	public IReadOnlyCollection<string> AcquisitionTags => _acquisitionTags;
	internal Func<UpgradeTarget, bool> IsCompatible { get; }
	public byte[] GetIconPng() => (byte[])_iconPng.Clone();

	public bool HasAcquisitionTag(string tag) => _acquisitionTags.Contains(tag);

	private static string Required(string value, string parameter)
	{
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException("A non-empty value is required.", parameter);

		return value;
	}
}
#endif
