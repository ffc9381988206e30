/*
 * Loads the plugin, checks its pure helpers, registers statuses and hooks game methods with
 * Harmony. Eating a creature on the server resolves its effect first and applies it afterwards;
 * hooking, bait time, damage and movement speed are adjusted by the active effects, and item
 * inspection text shows each creature's effect.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace FishEffects;

[BepInDependency("LanvoRo.StatusCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(Id, "FishEffects", "0.6.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "LanvoRo.FishEffects";
    public static string Name => "FishEffects";
    public static string Version => "0.6.0";
    internal static ManualLogSource Log { get; private set; } = null!;

    private void Awake()
    {
        Log = Logger;
        // A failing self-check throws out of Awake before any status is registered or any patch is
        // applied.
        FoodEffectRules.Validate();
        InspectionText.Validate();
        LuckEffect.Validate();
        EffectNetwork.Initialize();
        Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Id);
        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    [HarmonyPatch(typeof(Server), "RpcLogic___FinishEatingCreature___1039939981")]
    private static class FinishEatingCreaturePatch
    {
        /// <summary>
        /// The effect is resolved before the eating logic runs and is passed to the postfix in
        /// __state; a missing or deinitializing creature yields the default, which applies nothing.
        /// </summary>
        private static void Prefix(Creature __0, out ConsumedFood __state)
        {
            __state = !__0 || __0.IsDeinitializing
                ? default
                : new ConsumedFood(FoodEffectRules.Resolve(__0), __0.IsDrip);
        }

        private static void Postfix(Player __1, ConsumedFood __state)
        {
            if (!__1 || __1.IsDeinitializing)
                return;

            if (__state.Effect.HasEffect)
            {
                __state.Effect.Apply(__1);
                Log.LogDebug($"Applied {__state.Effect} to {__1.SteamName}.");
            }

            if (__state.GrantsLuck)
                LuckEffect.Activate(__1);
        }
    }

    [HarmonyPatch(typeof(CreatureManager), nameof(CreatureManager.HookItem))]
    private static class HookItemPatch
    {
        private static void Postfix(Bait __1) => LuckEffect.ApplyLuckyWeight(__1);
    }

    [HarmonyPatch(typeof(Bait), nameof(Bait.IncreaseUnderwaterTime))]
    private static class IncreaseUnderwaterTimePatch
    {
        /// <summary>
        /// The bait's time before and after the call gives the added time; for example, 1.0 then
        /// 1.5 passes 0.5 to ApplyFastBite.
        /// </summary>
        private static void Prefix(Bait __instance, out float __state) =>
            __state = __instance.TimeUnderWater;

        private static void Postfix(Bait __instance, float __state) =>
            TimedEffects.ApplyFastBite(__instance, __instance.TimeUnderWater - __state);
    }

    [HarmonyPatch(typeof(PlayerVitals), "TakeDamage")]
    private static class TakeDamagePatch
    {
        private static void Prefix(Player ____player, ref int amount) =>
            amount = TimedEffects.ApplyResistance(____player, amount);
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateMoveSpeed))]
    private static class UpdateMoveSpeedPatch
    {
        private readonly record struct Speeds(float Walk, float Sprint);

        /// <summary>
        /// Speeds are scaled only for the duration of the original call and restored in the
        /// postfix. A multiplier of 1.5 turns a walk speed of 4 into 6 inside the call, while the
        /// stored value stays 4, so the multiplier never compounds across calls.
        /// </summary>
        private static void Prefix(Player ____player, ref float ____walkSpeed,
            ref float ____sprintSpeed, out Speeds __state)
        {
            __state = new Speeds(____walkSpeed, ____sprintSpeed);
            var multiplier = TimedEffects.GetLocalMovementMultiplier(____player);
            ____walkSpeed *= multiplier;
            ____sprintSpeed *= multiplier;
        }

        private static void Postfix(ref float ____walkSpeed, ref float ____sprintSpeed, Speeds __state)
        {
            ____walkSpeed = __state.Walk;
            ____sprintSpeed = __state.Sprint;
        }
    }

    [HarmonyPatch(typeof(WeaponUI), "UpdateInspectedItemText")]
    private static class UpdateInspectedItemTextPatch
    {
        /// <summary>
        /// Because WithEffect replaces its own earlier block, rewriting the description on every
        /// refresh does not stack summaries.
        /// </summary>
        private static void Prefix(Item ____inspectedItem, ref string ____extraDescription)
        {
            if (____inspectedItem is Creature creature)
            {
                ____extraDescription = InspectionText.WithEffect(
                    ____extraDescription,
                    FoodEffectRules.Resolve(creature),
                    creature.IsDrip);
            }
        }
    }
}
