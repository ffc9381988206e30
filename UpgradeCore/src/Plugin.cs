using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace UpgradeCore;

/// <summary>
/// Plugin class representing the Upgrade Core.
/// This class loads the plugin and initializes the Upgrade Core functionality
/// through a Harmony lib patcher.
/// </summary>
[BepInPlugin(Id, "Upgrade Core", "0.2.0")]
public class Plugin : BaseUnityPlugin {
	/// <summary>
	/// Plugin unique identifier.
	/// </summary>
	public const string Id = "LanvoRo.UpgradeCore";

	/// <summary>
	/// Plugin display name.
	/// </summary>
	public static string Name => "Upgrade Core";

	/// <summary>
	/// Plugin version.
	/// </summary>
	public static string Version => "0.2.0";

	/// <summary>
	/// Logger for the plugin's logs.
	/// </summary>
	internal static ManualLogSource Log { get; private set; } = null!;

	/// <summary>
	/// Called when the plugin first wakes up.
	/// It initializes:
	/// * logger
	/// * upgrade API and network
	/// * Harmony lib patcher
	/// </summary>
	void Awake() {
		Log = Logger;
		// Sets up upgrade state from the config and registers the legacy context, which is the
		// active context by default.
		UpgradeApi.Initialize(Config);
		UpgradeNetwork.Initialize();
		// Runs before patching, so a failed self-check throws out of Awake and no network hooks
		// get installed.
		UpgradeApi.Validate();

		Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Id);

		Log.LogInfo($"Plugin {Name} is loaded!");
	}
}
