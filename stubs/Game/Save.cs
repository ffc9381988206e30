// Stand-in for the game: server saves (select, create, save, delete) in the save folder, plain; only what the plug-ins and the start call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

public class SavedPlayer
{
    public ulong SteamID;
    public string Name;
}

public static class SaveSystem
{
    private static string _saveFolder;

    public static string SaveFolder => _saveFolder;

    public static void SetFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        _saveFolder = folder;
    }

    public static string PathFor(string name) => Path.Combine(_saveFolder, name + ".save");
}

// A save file lists its players, one "SteamID<TAB>Name" a line.
public static class SaveManager
{
    public class ServerSaveObject
    {
        public string Name;
        public List<SavedPlayer> Players = new();
    }

    public static ServerSaveObject CurServerSave;

    // Selects an existing save and reads its player list; false when there is none by that name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SelectServer(string name)
    {
        var path = SaveSystem.PathFor(name);
        if (!File.Exists(path))
            return false;
        var save = new ServerSaveObject { Name = name };
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split('\t');
            if (parts.Length > 0 && ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                save.Players.Add(new SavedPlayer { SteamID = id, Name = parts.Length > 1 ? parts[1] : "" });
        }
        CurServerSave = save;
        return true;
    }

    // Creates a new, empty save by that name (replacing one that exists) and selects it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateServer(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A save name is required.", nameof(name));
        CurServerSave = new ServerSaveObject { Name = name };
        File.WriteAllText(SaveSystem.PathFor(name), "");
    }

    // Writes the current save with every player in the game added to its list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer()
    {
        var save = CurServerSave;
        if (save == null)
            return;
        foreach (var player in PlayerManager.Players)
        {
            if (player && !save.Players.Exists(saved => saved.SteamID == player.SteamID))
                save.Players.Add(new SavedPlayer { SteamID = player.SteamID, Name = player.SteamName });
        }
        var lines = new List<string>();
        foreach (var saved in save.Players)
            lines.Add(saved.SteamID.ToString(CultureInfo.InvariantCulture) + "\t" + saved.Name);
        File.WriteAllLines(SaveSystem.PathFor(save.Name), lines);
    }

    // Deletes the save file; the deleted save stays the current one until another is selected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteServer(string name)
    {
        var path = SaveSystem.PathFor(name);
        if (File.Exists(path))
            File.Delete(path);
    }
}
