/*
 * Harmony patches that route the game's melee, hit and movement methods through MeleeEffects. A
 * primary press can start a pursuit in place of the normal swing. Releasing it ends the pursuit. A
 * target search primes the one-two, but only on the first check of an attack. After a landed hit,
 * that side's target and hit point go to OnHit. Incoming damage and force on items and players are
 * adjusted by attacker. Movement fields are rewritten before Move and handed back after it through
 * Harmony's state value.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ExoticUpgrades;

[HarmonyPatch(typeof(Melee), "PrimaryInput")]
internal static class MeleePrimaryPatch
{
    /// <summary>
    /// A Harmony prefix returning false skips the original, so PrimaryInput runs only when
    /// TryBeginPursuit returns false.
    /// </summary>
    private static bool Prefix(Melee __instance, InputAction.CallbackContext context)
        => !MeleeEffects.TryBeginPursuit(__instance);
}

[HarmonyPatch(typeof(Melee), "FindAttackTarget")]
internal static class MeleeFindTargetPatch
{
    private static void Prefix(Melee __instance, bool extraCheckMidAttack)
    {
        // The mid-attack recheck also calls FindAttackTarget, so priming is limited to the initial
        // search.
        if (!extraCheckMidAttack)
        {
            MeleeEffects.PrimeOneTwo(__instance);
        }
    }
}

[HarmonyPatch(typeof(Melee), "PrimaryInputCancel")]
internal static class MeleePrimaryCancelPatch
{
    private static void Prefix(Melee __instance)
        => MeleeEffects.EndPursuit(__instance);
}

[HarmonyPatch(typeof(Melee), "HitTarget")]
internal static class MeleeHitPatch
{
    /// <summary>
    /// Harmony injects the private fields _curTarget and _targetHitPoint through the
    /// four-underscore parameters. Both are indexed by the side that hit.
    /// </summary>
    private static void Postfix(
        Melee __instance,
        int side,
        Transform[] ____curTarget,
        Vector3[] ____targetHitPoint)
        => MeleeEffects.OnHit(__instance, ____curTarget[side], ____targetHitPoint[side], side);
}

[HarmonyPatch(typeof(Item), "LocalHit")]
internal static class MeleeItemDamagePatch
{
    /// <summary>
    /// Passing by ref lets ModifyHit change damage and force before the original LocalHit uses
    /// them.
    /// </summary>
    private static void Prefix(Player player, ref int damage, ref Vector3 force)
        => MeleeEffects.ModifyHit(player, ref damage, ref force);
}

[HarmonyPatch(typeof(PlayerVitals), "LocalHit")]
internal static class MeleePlayerDamagePatch
{
    private static void Prefix(Player playerWhoHit, ref int damage, ref Vector3 force)
        => MeleeEffects.ModifyHit(playerWhoHit, ref damage, ref force);
}

[HarmonyPatch(typeof(PlayerMovement), "Move")]
internal static class MeleeMovementPatch
{
    /// <summary>
    /// Whatever ApplyPursuitMovement returns is kept in __state, which Harmony passes to the
    /// matching Postfix.
    /// </summary>
    private static void Prefix(
        PlayerMovement __instance,
        ref Vector2 ____moveInput,
        ref float ____walkSpeed,
        ref float ____sprintSpeed,
        ref float ____curMoveSpeed,
        ref float ____targetMoveSpeed,
        ref float ____moveSpeedTransitionStart,
        ref float ____moveSpeedTransitionPercent,
        out MeleeEffects.MovementState __state)
        => __state = MeleeEffects.ApplyPursuitMovement(
            __instance,
            ref ____moveInput,
            ref ____walkSpeed,
            ref ____sprintSpeed,
            ref ____curMoveSpeed,
            ref ____targetMoveSpeed,
            ref ____moveSpeedTransitionStart,
            ref ____moveSpeedTransitionPercent);

    /// <summary>
    /// Runs after the original Move and gives RestoreMovement the state captured in Prefix.
    /// </summary>
    private static void Postfix(
        ref Vector2 ____moveInput,
        ref float ____walkSpeed,
        ref float ____sprintSpeed,
        ref float ____curMoveSpeed,
        ref float ____targetMoveSpeed,
        ref float ____moveSpeedTransitionStart,
        ref float ____moveSpeedTransitionPercent,
        MeleeEffects.MovementState __state)
        => MeleeEffects.RestoreMovement(
            ref ____moveInput,
            ref ____walkSpeed,
            ref ____sprintSpeed,
            ref ____curMoveSpeed,
            ref ____targetMoveSpeed,
            ref ____moveSpeedTransitionStart,
            ref ____moveSpeedTransitionPercent,
            __state);
}
