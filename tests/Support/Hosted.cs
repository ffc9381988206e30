using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-ins are loaded once per test process by the loader stand-in, as the loader does; each test then
/// starts its own hosted game, so no game state is carried from one test to the next.
/// </summary>
public static class Hosted
{
    public const ulong HostSteamId = 76561190000000001UL;
    public static readonly List<string> Log = new();
    private static string _dataDir;

    public static string DataDir
    {
        get
        {
            Load();
            return _dataDir;
        }
    }

    public static void Load()
    {
        if (_dataDir != null)
            return;
        _dataDir = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = Path.Combine(_dataDir, "config");
        ManualLogSource.Logged += (level, source, text) => Log.Add($"[{level}:{source}] {text}");
        Chainloader.Start(AppContext.BaseDirectory);
    }

    /// <summary>Starts a hosted game (no TCP) after the plug-ins are loaded and returns the local player.</summary>
    public static Player Start(string saveName = "world")
    {
        Load();
        return GameHost.StartHost(new GameOptions
        {
            Port = 0, DataDir = _dataDir, Name = "Host", SteamId = HostSteamId, SaveName = saveName
        });
    }
}
