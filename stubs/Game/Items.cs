// Stand-in for the game: items, weapons, melee, creatures, bait and rod, hooking and the item registry, plain; only what the plug-ins and the start call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public partial class Item : NetworkBehaviour
{
    public byte ID;
    public byte CurSkin;
    public byte SkinCount = 3;
    public string Description = "";
    public Player Holder;
    public Rigidbody Rig;
    public RigidbodySync RigidbodySync;

    public Creature Creature => this as Creature;
    public Melee Melee => this as Melee;

    public string GetName() => gameObject.name.Replace("(Clone)", string.Empty).Trim();

    // The game's extra inspection lines for this item (weight, score, skin ...).
    public virtual string GetExtraDescription() => $"Skin: {CurSkin + 1}/{SkinCount}";

    protected virtual void OnDestroy()
    {
        if (ItemManager.Items.TryGetValue(ObjectId, out var registered) && registered == this)
            ItemManager.Items.Remove(ObjectId);
    }
}

public partial class Weapon : Item
{
    public int Reloads;
}

public partial class Melee : Item
{
    public bool UsePunchSoundOnHit;
}

public enum BossType
{
    None,
    Boss,
    WorldBoss
}

public partial class Creature : Item
{
    public float Cookness;
    public bool IsDrip;
    public int HP = 20;
    public BossType BossType;
    public float BaseWeight = 1f;
    public bool _skipRandomizedWeight;
    public SyncVar<float> _syncedRandomWeight = new();

    public bool IsDead => HP <= 0;

    public override string GetExtraDescription() =>
        $"Weight: {BaseWeight * _syncedRandomWeight.Value:0.##} kg\nCookness: {Cookness:0.##}";
}

// The rigidbody's network sync: simulating locally lets a client move the body itself for a while.
public partial class RigidbodySync
{
    public Item Item;
    public bool SimulatingLocal;
    public Vector3 LocalVelocity;

    public void StartSimulateLocal(Vector3 velocity, Vector3 angularVelocity)
    {
        SimulatingLocal = true;
        LocalVelocity = velocity;
    }
}

public class FishingRod : Item
{
}

public class Bait : Item
{
    public FishingRod FishingRod;
    public Item ServerItemOnBait;
    public float TimeUnderWater;
    public bool IsUnderwater;

    private void Update()
    {
        if (IsUnderwater)
            IncreaseUnderwaterTime();
    }

    // Adds the frame's time while the bait is under water.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseUnderwaterTime()
    {
        if (IsUnderwater)
            TimeUnderWater += Time.deltaTime;
    }
}

public static class CreatureManager
{
    // Server: hooks the item on the bait and rolls a creature's weight unless it skips the roll or is a boss.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HookItem(Item item, Bait bait)
    {
        if (!InstanceFinder.IsServerStarted || !item || !bait)
            return;
        bait.ServerItemOnBait = item;
        var creature = item.Creature;
        if (creature && !creature._skipRandomizedWeight && creature.BossType == BossType.None)
            creature._syncedRandomWeight.Value = CreatureUtils.GetWeightWithStandardDeviation(creature.ObjectId);
    }
}

public static class CreatureUtils
{
    public const float MeanWeight = 1f;
    public const float WeightDeviation = 0.25f;

    // A normal roll around 1 (deviation 0.25, at least 0.1), the same for the same seed.
    public static float GetWeightWithStandardDeviation(int seed)
    {
        var random = new System.Random(seed);
        var u1 = 1.0 - random.NextDouble();
        var u2 = random.NextDouble();
        var normal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        return Mathf.Max(0.1f, MeanWeight + WeightDeviation * (float)normal);
    }
}

public partial class ItemManager
{
    public static readonly Dictionary<int, Item> Items = new();

    public static Item Get(Transform part)
    {
        for (var current = part; current; current = current.parent)
        {
            var item = current.GetComponent<Item>();
            if (item)
                return item;
        }
        return null;
    }

    public static Item Get(Collider collider) => collider ? Get(collider.transform) : null;
}
