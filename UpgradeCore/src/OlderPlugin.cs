using BepInEx;

using System;

namespace UpgradeCore;

// The older Plugin (0.1.0), superseded by the one in Plugin.cs; kept out of the build.
#if UPGRADECORE_0_1
[BepInPlugin(Id, "Upgrade Core", "0.1.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "LanvoRo.UpgradeCore";
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        // State must get the config file before any lookup, since every state call throws until it
        // is set.
        UpgradeApi.Initialize(Config);
        // Checks that ConfigKey turns both '/' and ':' into '.', so saved keys stay in that
        // format.
        UpgradeApi.Validate();
        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    public static string Name => "Upgrade Core";
    public static string Version => "0.1.0";
}
#endif
