/*
 * Lets the slot machine roll exotic weapon upgrades by hiding an upgrade index in a slot's skin
 * byte. The byte is the index plus 128, so values below 128 stay ordinary skins. When the roll is
 * sent, some eligible slots get an encoded byte. While slots are shown, the byte is decoded,
 * swapped back to skin 0 for the game, and the upgrade's icon is drawn instead of the outline. A
 * pending reward is recorded when the roll starts and is used when it finishes: to enlarge the
 * winning icon, unlock the upgrade for the local roller and set the result text. It is then
 * cleared.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UpgradeCore;
using UnityEngine;
using UnityEngine.UI;

namespace ExoticUpgrades;

internal static class ExoticGacha
{
    private const byte EncodedUpgradeStart = 128;
    private const float DefaultExoticChance = 0.25f;
    private static readonly FieldInfo RolledSkinField = AccessTools.Field(typeof(SlotMachine), "_skinIndex");
    /// <summary>
    /// Upgrade index per slot that is currently showing an exotic upgrade; kept in step by
    /// SetIndexPatch.Prefix.
    /// </summary>
    private static readonly Dictionary<MachineSlot, int> SlotUpgrades = new();
    private static readonly Dictionary<MachineSlot, Image> UpgradeIcons = new();
    private static readonly Dictionary<string, Sprite> IconSprites = new();
    private static ConfigEntry<float> _exoticChance = null!;
    /// <summary>
    /// Set by RollPatch.Prefix and cleared at the end of RollFinishedPatch.Postfix, so at most one
    /// reward is in flight.
    /// </summary>
    private static PendingReward? _pending;
    internal static void Initialize(ConfigFile config)
    {
        _exoticChance = config.Bind("Gacha", "ExoticChance", DefaultExoticChance,
            "Chance from 0 to 1 that each eligible weapon-skin slot becomes an exotic-upgrade slot.");
    }
    internal static void Validate()
    {
        // Round-trip check: index 3 encodes to 131 and decodes back to 3, while an index of 128 or
        // more would wrap the byte and fail here.
        for (int upgradeIndex = 0; upgradeIndex < UpgradeState.UpgradeCount; upgradeIndex++)
        {
            byte encoded = Encode(upgradeIndex);
            if (!TryDecode(encoded, out int decodedIndex) || decodedIndex != upgradeIndex)
                throw new InvalidOperationException("Exotic gacha encoding validation failed.");

            UpgradeDefinition upgrade = UpgradeState.GetUpgrade(upgradeIndex);
            byte[] icon = ReadIconPng(upgrade);
            // Requires at least 8 bytes and checks the leading bytes of the PNG signature.
            if (icon.Length < 8 || icon[0] != 137 || icon[1] != 80 || icon[2] != 78 || icon[3] != 71)
                throw new InvalidOperationException("Exotic gacha icon validation failed.");
        }

        // Winner anchors span 0.275 of the width and 0.55 of the height; doubling the width for a
        // 2:1 parent gives 0.55, so the icon stays square.
        float winnerWidth = (0.6375f - 0.3625f) * 2f;
        float winnerHeight = 0.775f - 0.225f;
        if (Mathf.Abs(winnerWidth - winnerHeight) > 0.001f)
            throw new InvalidOperationException("Exotic winner layout must remain square at 2:1.");
    }
    [HarmonyPatch(typeof(SlotMachineManager), nameof(SlotMachineManager.SendRoll))]
    private static class SendRollPatch
    {
        private static void Prefix(byte[] itemIDs, byte[] itemSkins)
        {
            float chance = Mathf.Clamp01(_exoticChance.Value);
            for (int slotIndex = 0; slotIndex < itemIDs.Length; slotIndex++)
            {
                // Item ID 255 is treated as an empty slot and skipped.
                var item = itemIDs[slotIndex] == 255 ? null : GameInfo.IDToItem(itemIDs[slotIndex]);
                if (!item) continue;

                int[] indices = UpgradeState.CompatibleUpgradeIndices(item);
                // Each slot with at least one compatible upgrade converts independently with
                // probability chance; a chance of 0 never converts and 1 always does.
                if (indices.Length == 0 || UnityEngine.Random.value >= chance)
                    continue;
                itemSkins[slotIndex] = Encode(indices[UnityEngine.Random.Range(0, indices.Length)]);
            }
        }
    }
    [HarmonyPatch(typeof(SlotMachine), nameof(SlotMachine.Roll))]
    private static class RollPatch
    {
        private static void Prefix(Player roller, byte[] itemIDs, byte[] itemSkins, byte rolled)
        {
            // Only the slot that was actually rolled decides whether this roll grants an exotic
            // reward.
            _pending = TryDecode(itemSkins[rolled], out int upgradeIndex)
                ? new PendingReward(roller, itemIDs[rolled], upgradeIndex, rolled)
                : null;
        }
        private static void Postfix()
        {
            if (_pending is null) return;
            // Overwrites the static rolled-skin field with 0 so the encoded byte is not left
            // behind as a skin index.
            RolledSkinField.SetValue(null, (byte)0);
        }
    }
    [HarmonyPatch(typeof(MachineSlot), nameof(MachineSlot.SetIndex))]
    private static class SetIndexPatch
    {
        private static void Prefix(MachineSlot __instance, ref byte skinIndex)
        {
            if (TryDecode(skinIndex, out int upgradeIndex))
            {
                SlotUpgrades[__instance] = upgradeIndex;
                // The original method receives skin 0, so it never sees an encoded value.
                skinIndex = 0;
            }
            else
                SlotUpgrades.Remove(__instance);
        }
        private static void Postfix(MachineSlot __instance, TextMeshProUGUI ____itemText, Image ____outline)
        {
            ____itemText.text = "";
            // Resets the slot to its normal look first, because slots are reused between ordinary
            // and exotic contents.
            ____outline.enabled = true;
            HideUpgradeIcon(__instance);
            if (!SlotUpgrades.TryGetValue(__instance, out int upgradeIndex)) return;
            var upgrade = UpgradeState.GetUpgrade(upgradeIndex);
            ____outline.enabled = false;
            ShowUpgradeIcon(__instance, ____outline.transform.parent, upgrade);
        }
    }
    [HarmonyPatch(typeof(SlotMachine), nameof(SlotMachine.OnRollFinished))]
    private static class RollFinishedPatch
    {
        private static void Prefix(MachineSlot[] ____machineSlots)
        {
            // The winner icon is looked up by slot index, and the bounds check guards against an
            // index past the slot array.
            if (_pending is not PendingReward pending) return;
            if (pending.SlotIndex < ____machineSlots.Length &&
                UpgradeIcons.TryGetValue(____machineSlots[pending.SlotIndex], out Image icon) &&
                icon)
            {
                SetWinnerIconLayout(icon.rectTransform);
            }
            // Only the client that owns the rolling player unlocks, so the reward is recorded
            // once, for that player's Steam ID.
            if (pending.Player && pending.Player.Owner.IsLocalClient)
                UpgradeState.Unlock(pending.Player.SteamID, pending.ItemId, pending.UpgradeIndex);
        }
        private static void Postfix(TextMeshProUGUI ____rollerText)
        {
            if (_pending is PendingReward pending)
            {
                string itemName = GameInfo.IDToItem(pending.ItemId).GetName();
                string upgradeName = UpgradeState.GetUpgrade(pending.UpgradeIndex).DisplayName;
                ____rollerText.text = $"EXOTIC: {upgradeName} — {itemName}";
            }
            // Cleared even when no reward was pending, which ends the Roll-to-OnRollFinished
            // sequence.
            _pending = null;
        }
    }
    private static void HideUpgradeIcon(MachineSlot slot)
    {
        if (UpgradeIcons.TryGetValue(slot, out Image icon) && icon)
            icon.gameObject.SetActive(false);
    }

    private static void ShowUpgradeIcon(MachineSlot slot, Transform parent, UpgradeDefinition upgrade)
    {
        // The `!icon` check also catches a cached Image whose Unity object has been destroyed, and
        // recreates it.
        if (!UpgradeIcons.TryGetValue(slot, out Image? icon) || !icon)
        {
            var iconObject = new GameObject("ExoticUpgradeIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconObject.layer = parent.gameObject.layer;
            iconObject.transform.SetParent(parent, false);
            var rect = (RectTransform)iconObject.transform;
            // Placed last among its siblings so it draws above the slot's other graphics.
            rect.SetAsLastSibling();
            icon = iconObject.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            UpgradeIcons[slot] = icon;
        }

        SetPreviewIconLayout(icon.rectTransform);
        icon.sprite = GetUpgradeIconSprite(upgrade);
        icon.color = upgrade.BadgeColor;
        icon.gameObject.SetActive(true);
        icon.transform.SetAsLastSibling();
    }

    private static void SetPreviewIconLayout(RectTransform rect)
    {
        // Anchors span the middle two-thirds of the parent (1/6 to 5/6), inset by 0.005 on every
        // side.
        SetIconLayout(rect, Vector2.one / 6f, Vector2.one * (5f / 6f), 0.005f);
    }

    private static void SetWinnerIconLayout(RectTransform rect)
    {
        SetIconLayout(rect, new Vector2(0.3625f, 0.225f), new Vector2(0.6375f, 0.775f), 0f);
    }

    private static void SetIconLayout(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, float inset)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private static Sprite GetUpgradeIconSprite(UpgradeDefinition upgrade)
    {
        // Sprites are cached by upgrade Id, so each PNG is decoded only once unless its sprite is
        // destroyed.
        if (IconSprites.TryGetValue(upgrade.Id, out Sprite? sprite) && sprite) return sprite;

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = $"ExoticUpgrades_{upgrade.Id}",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // The 2x2 texture is resized by LoadImage to the PNG's size; the final true argument makes
        // it non-readable after upload.
        if (!ImageConversion.LoadImage(texture, ReadIconPng(upgrade), true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException($"Exotic icon for '{upgrade.Id}' is not a valid PNG.");
        }
        // Covers the whole texture, with a centred pivot and 100 pixels per unit.
        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
        sprite.name = $"ExoticUpgrades_{upgrade.Id}";
        IconSprites[upgrade.Id] = sprite;
        return sprite;
    }

    private static byte[] ReadIconPng(UpgradeDefinition upgrade)
    {
        return upgrade.GetIconPng();
    }

    private static byte Encode(int upgradeIndex) => (byte)(EncodedUpgradeStart + upgradeIndex);
    private static bool TryDecode(byte encoded, out int upgradeIndex)
    {
        // Ordinary skins give a negative index here, which the >= check rejects; 200 with 50
        // upgrades gives 72 and is rejected by the count check.
        upgradeIndex = encoded - EncodedUpgradeStart;
        return encoded >= EncodedUpgradeStart && upgradeIndex < UpgradeState.UpgradeCount;
    }
    /// <summary>
    /// Roller, item ID, upgrade index and rolled slot, carried from Roll to OnRollFinished.
    /// </summary>
    private readonly record struct PendingReward(Player Player, byte ItemId, int UpgradeIndex, byte SlotIndex);
}
