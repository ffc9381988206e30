// Stand-in for the plug-in loader: BaseUnityPlugin and Paths, plain; only what the plug-ins call.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        private static string _configPath;

        /// <summary>Folder of the plug-ins' .cfg files: env BEPINEX_CONFIG_PATH, else ./BepInEx/config; settable.</summary>
        public static string ConfigPath
        {
            get => _configPath ??= Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is { Length: > 0 } path
                ? path
                : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Sets Logger, Config and Info from the type's BepInPlugin before Awake runs.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false)
                ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
