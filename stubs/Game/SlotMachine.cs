// Stand-in for the game: the slot machine (server roll, slots with item and skin, the roll shown on every peer), plain; only what the plug-ins and the start call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Server side: the island's weapon pool goes into the slots with a skin each, then one slot wins.
public class SlotMachineManager : MonoBehaviour
{
    public const byte EmptySlot = 255;
    public static SlotMachineManager Instance;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    // Server: the slots (weapons and melee of the catalog by id, empty after them) with random skins; sends the roll.
    public byte ServerRoll(Player roller, int winner = -1)
    {
        var pool = new List<Item>();
        foreach (var model in GameInfo.AllModels)
        {
            if (model is Weapon || model is Melee)
                pool.Add(model);
        }
        pool.Sort((a, b) => a.ID.CompareTo(b.ID));
        var itemIDs = new byte[SlotMachine.SlotCount];
        var itemSkins = new byte[SlotMachine.SlotCount];
        for (var i = 0; i < itemIDs.Length; i++)
        {
            itemIDs[i] = i < pool.Count ? pool[i].ID : EmptySlot;
            itemSkins[i] = i < pool.Count ? (byte)Random.Range(0, pool[i].SkinCount) : (byte)0;
        }
        return SendRoll(itemIDs, itemSkins, roller, winner);
    }

    // Server: picks the winning slot (the forced one, else a random filled one) and sends the roll to every peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte SendRoll(byte[] itemIDs, byte[] itemSkins, Player roller, int winner)
    {
        var filled = new List<int>();
        for (var i = 0; i < itemIDs.Length; i++)
        {
            if (itemIDs[i] != EmptySlot)
                filled.Add(i);
        }
        var rolled = winner >= 0 && winner < itemIDs.Length ? (byte)winner
            : filled.Count > 0 ? (byte)filled[Random.Range(0, filled.Count)] : (byte)0;
        CombatNet.SendRoll(roller, itemIDs, itemSkins, rolled);
        return rolled;
    }
}

// Every peer: shows a roll, spins, then names what the roller won.
public class SlotMachine : MonoBehaviour
{
    public const int SlotCount = 8;
    public const float SpinSeconds = 1.5f;
    public static SlotMachine Instance;

    private static byte _skinIndex;
    private MachineSlot[] _machineSlots;
    private TextMeshProUGUI _rollerText;
    private Player _roller;
    private byte[] _itemIDs;
    private byte _rolled;
    private float _finishAt;

    public bool IsRolling { get; private set; }
    public int Rolls { get; private set; }
    public string RollerText => _rollerText.text;

    internal void Setup(MachineSlot[] slots, TextMeshProUGUI rollerText)
    {
        _machineSlots = slots;
        _rollerText = rollerText;
    }

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Roll(Player roller, byte[] itemIDs, byte[] itemSkins, byte rolled)
    {
        _roller = roller;
        _itemIDs = itemIDs;
        _rolled = rolled;
        for (var i = 0; i < _machineSlots.Length; i++)
            _machineSlots[i].SetIndex(i < itemIDs.Length ? itemIDs[i] : SlotMachineManager.EmptySlot, i < itemSkins.Length ? itemSkins[i] : (byte)0);
        _skinIndex = rolled < itemSkins.Length ? itemSkins[rolled] : (byte)0;
        _rollerText.text = $"{RollerName} is rolling...";
        _finishAt = Time.time + SpinSeconds;
        IsRolling = true;
    }

    private void Update()
    {
        if (!IsRolling || Time.time < _finishAt)
            return;
        IsRolling = false;
        OnRollFinished();
        Rolls++;
        Debug.Log(Describe());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRollFinished()
    {
        var id = _itemIDs != null && _rolled < _itemIDs.Length ? _itemIDs[_rolled] : SlotMachineManager.EmptySlot;
        var item = id == SlotMachineManager.EmptySlot ? null : GameInfo.IDToItem(id);
        _rollerText.text = item ? $"{RollerName} won {item.GetName()} (skin {_skinIndex + 1})" : $"{RollerName} won nothing";
    }

    private string RollerName => _roller ? _roller.SteamName : "Someone";

    // What the machine shows: each slot (the winner marked *) and the roller text.
    public string Describe()
    {
        var text = new StringBuilder();
        for (var i = 0; i < _machineSlots.Length; i++)
            text.Append($"[SlotMachine] {(i == _rolled ? "*" : " ")}slot {i}: {_machineSlots[i].Describe()}\n");
        text.Append($"[SlotMachine] {_rollerText.text}");
        return text.ToString();
    }
}

public class MachineSlot : MonoBehaviour
{
    private TextMeshProUGUI _itemText;
    private Image _outline;

    public byte ItemID { get; private set; } = SlotMachineManager.EmptySlot;

    internal void Setup(TextMeshProUGUI itemText, Image outline)
    {
        _itemText = itemText;
        _outline = outline;
    }

    // Shows an item (255: empty) with its skin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIndex(byte itemID, byte skinIndex)
    {
        ItemID = itemID;
        var item = itemID == SlotMachineManager.EmptySlot ? null : GameInfo.IDToItem(itemID);
        _itemText.text = item ? $"{item.GetName()} (skin {skinIndex + 1})" : "";
        _outline.enabled = item;
    }

    // Item, text, outline, and every other image shown in the slot (name, sprite, anchors).
    public string Describe()
    {
        var item = ItemID == SlotMachineManager.EmptySlot ? null : GameInfo.IDToItem(ItemID);
        var text = new StringBuilder(item ? item.GetName() : "empty");
        text.Append($" text \"{_itemText.text}\" outline {(_outline.enabled ? "on" : "off")}");
        foreach (var image in GetComponentsInChildren<Image>())
        {
            if (image == _outline || !image.enabled)
                continue;
            var rect = image.rectTransform;
            text.Append($" icon {image.name} sprite {(image.sprite ? image.sprite.name : "none")} anchors {rect.anchorMin}-{rect.anchorMax}");
        }
        return text.ToString();
    }

    // A slot under the machine: the outline image and the item text.
    internal static MachineSlot Create(Transform parent, int index)
    {
        var root = new GameObject("Slot " + index, typeof(RectTransform));
        var rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(128f, 64f);
        rect.anchoredPosition = new Vector2(140f * index, 0f);
        var outline = new GameObject("Outline", typeof(RectTransform));
        outline.transform.SetParent(rect, false);
        var text = new GameObject("ItemText", typeof(RectTransform));
        text.transform.SetParent(rect, false);
        var slot = root.AddComponent<MachineSlot>();
        slot.Setup(text.AddComponent<TextMeshProUGUI>(), outline.AddComponent<Image>());
        slot._outline.enabled = false;
        return slot;
    }
}
