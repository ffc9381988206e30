/*
 * Immutable value pairing a byte item id with an upgrade id and an enabled flag.
 */
namespace UpgradeCore;

public readonly record struct LegacyUpgrade(byte ItemId,string UpgradeId,bool Enabled);
