using BepInEx;
using HarmonyLib;
using UnityEngine;
using UpgradeCore;

namespace Provider;

/// <summary>
/// Registers a SaveGame context with one player upgrade; when its config says so, it activates the context and the
/// server grants two stacks to every player that starts.
/// </summary>
[BepInDependency("LanvoRo.UpgradeCore")]
[BepInPlugin(Id, "Test Provider", "1.0.0")]
public class ProviderPlugin : BaseUnityPlugin
{
    public const string Id = "Tests.Provider";
    public const string ContextId = "Tests.Provider/run";
    public const string UpgradeId = "Tests.Provider/armour";

    private void Awake()
    {
        UpgradeApi.Register(new UpgradeDefinition(UpgradeId, "Armour", UpgradeScope.Player, new byte[] { 137, 80, 78, 71 }, Color.white));
        UpgradeApi.Contexts.Register(new UpgradeContextDefinition(ContextId, UpgradeLifetime.SaveGame));
        UpgradeApi.Contexts.Configure(ContextId, UpgradeId, new UpgradeRules(maxStacks: 3));
        if (!Config.Bind("Provider", "ActivateOnStart", false).Value)
            return;
        UpgradeApi.Contexts.Activate(ContextId);
        Harmony.CreateAndPatchAll(typeof(ProviderPlugin).Assembly, Id);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnStartClient))]
    private static class GrantOnStart
    {
        private static void Postfix(Player __instance)
        {
            if (__instance.IsServerInitialized)
                UpgradeApi.State.AddStacks(ContextId, UpgradeTarget.ForPlayer(__instance), UpgradeId, 2);
        }
    }
}
