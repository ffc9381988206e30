/*
 * Keeps per-save upgrade state in a JSON sidecar file beside each native save, driven by Harmony
 * postfixes on SaveManager's select, create, save and delete methods. Selecting a save reads the
 * sidecar into UpgradeApi.State, falling back to its .backup, and restores which players were
 * already legacy-migrated. Saving snapshots that state and writes it through a temp file that is
 * validated before it replaces the current file. _loadedSave records which save the in-memory
 * state belongs to, so Save reloads first if the selection changed.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UpgradeCore;

/// <summary>Versioned `.upgradecore.json` sidecar persistence.</summary>
internal static class UpgradePersistence
{
    /// <summary>
    /// SteamIDs whose legacy import is done; written to the sidecar as invariant-culture strings
    /// and parsed back on load.
    /// </summary>
    private static readonly HashSet<ulong> LegacyMigrated = new();
    /// <summary>
    /// Never written to disk; rebuilt from the save's player list on every load.
    /// </summary>
    private static readonly HashSet<ulong> LegacyEligible = new();
    /// <summary>
    /// Null after Clear, so the next Save always reloads before writing.
    /// </summary>
    private static string _loadedSave;

    /// <summary>
    /// Static private field read by reflection; PathFor throws until it holds a non-blank folder.
    /// </summary>
    private static readonly FieldInfo SaveFolderField =
        AccessTools.Field(typeof(SaveSystem), "_saveFolder");
    private const int SchemaVersion = 3;
    private const int LegacyMigrationVersion = 3;
    private const string Suffix = ".upgradecore.json";

    internal static void LoadSelected()
    {
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        if (save is null || string.IsNullOrWhiteSpace(save.Name))
        {
            Clear();
            return;
        }

        _loadedSave = save.Name;
        CaptureLegacyEligibility(save);
        string explicitPath = PathFor(save.Name);
        // The primary file is tried first; the .backup exists only after an earlier File.Replace,
        // so it holds the previous good write.
        if (TryRead(explicitPath, out UpgradeSidecar data) ||
            TryRead(explicitPath + ".backup", out data))
        {
            UpgradeApi.State.LoadSaveGame(data.Upgrades ?? new List<UpgradeStateRecord>());
            Plugin.Log.LogInfo($"Loaded {data.Upgrades?.Count ?? 0} upgrade records for save '{save.Name}'.");
            LegacyMigrated.Clear();
            // Older sidecars (version below 3) still load their upgrades, but the migrated set
            // then starts empty; unparsable IDs are skipped.
            if (data.SchemaVersion >= LegacyMigrationVersion &&
                data.LegacyMigrationVersion >= LegacyMigrationVersion)
                foreach (string player in data.LegacyMigratedPlayers ?? new List<string>())
                    if (ulong.TryParse(player, out ulong playerId)) LegacyMigrated.Add(playerId);
        }
        else
        {
            // No readable file: state is reset, but _loadedSave and the eligibility set stay, so
            // Save won't reload again.
            UpgradeApi.State.ClearSaveGame();
            LegacyMigrated.Clear();
        }
    }

    internal static void CreateFresh()
    {
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        if (save is null || string.IsNullOrWhiteSpace(save.Name)) return;
        // PathFor can throw here, before any in-memory state is reset.
        DeleteFiles(save.Name);
        _loadedSave = save.Name;
        UpgradeApi.State.ClearSaveGame();
        LegacyMigrated.Clear();
        LegacyEligible.Clear();
    }

    internal static bool Save()
    {
        SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
        // Returns false on clients, so nothing is ever written there.
        if (save is null || string.IsNullOrWhiteSpace(save.Name) || !UpgradeNetwork.IsServer) return false;
        // Prevents writing another save's state under this save's file name.
        if (_loadedSave != save.Name) LoadSelected();
        UpgradeSidecar sidecar = new()
        {
            SchemaVersion = SchemaVersion,
            LegacyMigrationVersion = LegacyMigrationVersion,
            SaveName = save.Name,
            Upgrades = new List<UpgradeStateRecord>(UpgradeApi.State.SaveGameSnapshot()),
            LegacyMigratedPlayers = LegacyMigrated.Select(player =>
                player.ToString(CultureInfo.InvariantCulture)).ToList()
        };
        return WriteAtomic(PathFor(save.Name), UpgradeSidecarCodec.Serialize(sidecar));
    }

    internal static bool LegacyWasMigrated(ulong playerId) => LegacyMigrated.Contains(playerId);
    internal static bool LegacyIsEligible(ulong playerId) => LegacyEligible.Contains(playerId);

    internal static void MarkLegacyMigrated(ulong playerId)
    {
        // A duplicate ID returns early with no write; a failed save removes the ID again so memory
        // matches what is on disk.
        if (!LegacyMigrated.Add(playerId)) return;
        if (!Save()) LegacyMigrated.Remove(playerId);
    }

    internal static void DeleteCurrent()
    {
        string name = SaveManager.CurServerSave?.Name;
        if (!string.IsNullOrWhiteSpace(name)) DeleteFiles(name);
        Clear();
    }

    private static bool TryRead(string path, out UpgradeSidecar data)
    {
        // data is never null, even when false is returned.
        data = new UpgradeSidecar();
        if (!File.Exists(path)) return false;
        try
        {
            UpgradeSidecar loaded = UpgradeSidecarCodec.Deserialize(File.ReadAllText(path));
            // A schema newer than 3, or 0 from a file missing the field, is rejected, as is a
            // blank SaveName.
            if (loaded is null || loaded.SchemaVersion is < 1 or > SchemaVersion ||
                string.IsNullOrWhiteSpace(loaded.SaveName)) return false;
            data = loaded;
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Could not read Upgrade Core sidecar '{path}': {error.Message}");
            return false;
        }
    }

    private static bool WriteAtomic(string path, string json)
    {
        string temp = path + ".tmp";
        string backup = path + ".backup";
        try
        {
            File.WriteAllText(temp, json);
            // Re-reading the temp file catches a write that would not parse back before it can
            // overwrite a good file.
            if (!TryRead(temp, out _)) throw new InvalidDataException("Temporary sidecar failed validation.");
            // File.Replace moves the old file to .backup; the first write has no old file, so it
            // is moved into place.
            if (File.Exists(path)) File.Replace(temp, path, backup);
            else File.Move(temp, path);
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"Could not safely save Upgrade Core state: {error}");
            return false;
        }
        finally
        {
            // After success the temp was already moved, so this only deletes leftovers from a
            // failed write.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception cleanupError)
            {
                Plugin.Log.LogWarning("Could not remove temporary Upgrade Core sidecar: " + cleanupError.Message);
            }
        }
    }

    private static string PathFor(string saveName)
    {
        // Null target because the field is static.
        object value = SaveFolderField.GetValue(null);
        if (value is not string folder || string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException("The native save folder is not initialized.");
        return Path.Combine(folder, saveName + Suffix);
    }

    private static void DeleteFiles(string saveName)
    {
        string path = PathFor(saveName);
        foreach (string candidate in new[] { path, path + ".backup", path + ".tmp" })
            if (File.Exists(candidate)) File.Delete(candidate);
    }

    private static void Clear()
    {
        _loadedSave = null;
        UpgradeApi.State.ClearSaveGame();
        LegacyMigrated.Clear();
        LegacyEligible.Clear();
    }

    // Capture the exact loaded save membership; only players listed in the
    // save manifest are eligible for a legacy import.
    private static void CaptureLegacyEligibility(SaveManager.ServerSaveObject save)
    {
        LegacyEligible.Clear();
        // A null player list leaves no one eligible.
        foreach (SavedPlayer player in save.Players ?? new List<SavedPlayer>())
            LegacyEligible.Add(player.SteamID);
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SelectServer))]
internal static class UpgradeSelectSavePatch
{
    private static void Postfix() => UpgradePersistence.LoadSelected();
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CreateServer))]
internal static class UpgradeCreateSavePatch
{
    private static void Postfix() => UpgradePersistence.CreateFresh();
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveServer))]
internal static class UpgradeSavePatch
{
    /// <summary>
    /// The success flag is discarded; failures are only logged by WriteAtomic.
    /// </summary>
    private static void Postfix() => UpgradePersistence.Save();
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.DeleteServer))]
internal static class UpgradeDeleteSavePatch
{
    private static void Postfix() => UpgradePersistence.DeleteCurrent();
}

[Serializable]
internal sealed class UpgradeSidecar
{
    /// <summary>
    /// Stays 0 when the JSON omits it, which TryRead rejects.
    /// </summary>
    public int SchemaVersion;
    public int LegacyMigrationVersion;
    public string SaveName = "";
    public List<UpgradeStateRecord> Upgrades = new();
    public List<string> LegacyMigratedPlayers = new();
}

/// <summary>One SaveGame upgrade entry: a context, a player (SteamID as invariant text), a scope, a subject and an upgrade.</summary>
[Serializable]
public sealed class UpgradeStateRecord
{
    public string ContextId = "";
    public string PlayerId = "";
    public byte Scope;
    public string SubjectId = "";
    public string UpgradeId = "";
    public int Stacks;
    public bool Enabled;

    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    internal UpgradeStateRecord Copy() => (UpgradeStateRecord)MemberwiseClone();
}

/// <summary>Small owned serializer seam.</summary>
internal static class UpgradeSidecarCodec
{
    internal static string Serialize(UpgradeSidecar sidecar) => JsonConvert.SerializeObject(sidecar, Formatting.Indented);
    /// <summary>
    /// Returns null for the JSON literal null; TryRead treats that as unreadable.
    /// </summary>
    internal static UpgradeSidecar Deserialize(string json) => JsonConvert.DeserializeObject<UpgradeSidecar>(json);
}
