/*
 * Loads the mod: it checks the placement table, then applies the assembly's Harmony patches so
 * each player gets a weapon display controller once its client starts.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ArmedToTheGills;

[BepInPlugin(Id, "ArmedToTheGills", "0.1.1")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "LanvoRo.ArmedToTheGills";
    public static string Name => "ArmedToTheGills";
    public static string Version => "0.1.1";

    internal static ManualLogSource Log { get; private set; } = null!;

    void Awake()
    {
        Log = Logger;
        // Runs first, so a bad placement table throws out of Awake before any patch is applied.
        WeaponDisplayController.ValidatePlacements();
        Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Id);
        Log.LogInfo($"Plugin {Name} is loaded.");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnStartClient))]
    static class PlayerStartPatch
    {
        static void Postfix(Player __instance) =>
            WeaponDisplayController.Attach(__instance);
    }
}
