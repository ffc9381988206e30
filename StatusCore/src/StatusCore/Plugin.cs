/*
 * Hooks the status system into the game as a BepInEx plugin. Awake stores the logger, then calls
 * StatusApi's network setup and validation before applying the Harmony patches. Update forwards
 * every frame to the server-side update. The nested patches register the client after Player or
 * Server start on a client, and reset the session just before Server stops on a client.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace StatusCore;

[BepInPlugin(Id, "Status Core", "0.1.0")]
[BepInDependency("LanvoRo.NativeStatusUI", BepInDependency.DependencyFlags.SoftDependency)]
public partial class Plugin : BaseUnityPlugin
{
    public const string Id = "LanvoRo.StatusCore";
    public static string Name => "Status Core";
    public static string Version => "0.1.0";

    internal static ManualLogSource Log { get; private set; }

    private void Awake()
    {
        // Log is set first so that it is already available when the StatusApi calls and the
        // patches below run.
        Log = Logger;

        StatusApi.InitializeNetwork();
        StatusApi.Validate();
        // Applies every [HarmonyPatch] class in this assembly, including the nested ones below,
        // under Id as the Harmony instance id.
        Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), Id);

        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    private void Update() =>
        StatusApi.UpdateServer();

    [HarmonyPatch(typeof(Player), nameof(Player.OnStartClient))]
    private static class PlayerStartPatch
    {
        private static void Postfix() =>
            StatusApi.RegisterClient();
    }

    [HarmonyPatch(typeof(Server), nameof(Server.OnStartClient))]
    private static class ServerStartPatch
    {
        private static void Postfix() =>
            StatusApi.RegisterClient();
    }

    [HarmonyPatch(typeof(Server), nameof(Server.OnStopClient))]
    private static class ServerStopPatch
    {
        /// <summary>
        /// As a Prefix, this runs before the original OnStopClient body.
        /// </summary>
        private static void Prefix() =>
            StatusApi.ResetSession();
    }
}
