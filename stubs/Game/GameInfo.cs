// Stand-in for the game: the item catalog (models by id), input and layer masks, plain; only what the plug-ins and the start call.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class GameInfo
{
    public const int LevelLayerIndex = 6;
    public const int ItemLayerIndex = 7;
    public const int PlayerLayerIndex = 8;

    public static readonly int LevelLayer = 1 << LevelLayerIndex;
    public static readonly int ItemPartLayer = 1 << ItemLayerIndex;
    public static readonly int PlayerLayers = 1 << PlayerLayerIndex;
    public static readonly int AffectedByExplosionLayer = ItemPartLayer | PlayerLayers;

    public static PlayerInput Input;

    private static readonly Dictionary<byte, Item> Models = new();
    private static GameObject _modelRoot;

    // G2 adds the combat data (weapon info, sharpness, ...) to each model as it is made.
    static partial void AddCombatData(Item model);

    public static Item IDToItem(byte id)
    {
        EnsureCatalog();
        return Models.TryGetValue(id, out var model) ? model : null;
    }

    public static IEnumerable<Item> AllModels
    {
        get
        {
            EnsureCatalog();
            return Models.Values;
        }
    }

    // The model by its name (case ignored), or null.
    public static Item FindModel(string name)
    {
        EnsureCatalog();
        foreach (var model in Models.Values)
        {
            if (string.Equals(model.name, name, StringComparison.OrdinalIgnoreCase))
                return model;
        }
        return null;
    }

    // A fish species model by name; a name not in the catalog becomes a new species.
    public static Creature CreatureModel(string species)
    {
        if (FindModel(species) is { } known)
            return known as Creature ?? throw new ArgumentException($"{species} is no fish.");
        byte id = 20;
        while (Models.ContainsKey(id))
            id++;
        return (Creature)AddModel<Creature>(id, species, "A fish.");
    }

    // A model with this id and name, made when missing (a client learns new species from the host).
    internal static Item EnsureModel(byte id, string name, bool creature)
    {
        var model = IDToItem(id);
        if (model)
            return model;
        return creature ? AddModel<Creature>(id, name, "A fish.") : AddModel<Item>(id, name, "");
    }

    private static void EnsureCatalog()
    {
        if (_modelRoot)
            return;
        _modelRoot = new GameObject("ItemModels");
        _modelRoot.SetActive(false);
        AddModel<Weapon>(1, "Pistol", "A small handgun.");
        AddModel<Weapon>(2, "Shotgun", "Fires a spread of pellets.");
        AddModel<Weapon>(3, "Sniper", "A long rifle that hits at once.");
        AddModel<Weapon>(4, "Harpoon Gun", "Shoots a harpoon.");
        var knife = (Melee)AddModel<Melee>(5, "Knife", "A sharp knife.");
        knife.UsePunchSoundOnHit = false;
        var knuckles = (Melee)AddModel<Melee>(6, "Knuckles", "Brass knuckles.");
        knuckles.UsePunchSoundOnHit = true;
        AddModel<FishingRod>(10, "FishingRod", "A fishing rod.");
        AddModel<Bait>(11, "Bait", "Bait on a hook.");
        byte id = 20;
        foreach (var species in new[] { "Pufferfish", "Anglerfish", "Blobfish", "ModdedFish", "Goldfish", "AngelFish" })
            AddModel<Creature>(id++, species, "A fish.");
    }

    // A model: the item on its root with a rigidbody and a collider, and a child mesh.
    private static Item AddModel<T>(byte id, string name, string description) where T : Item
    {
        EnsureCatalog();
        var root = new GameObject(name) { layer = ItemLayerIndex };
        root.transform.SetParent(_modelRoot.transform, false);
        var rig = root.AddComponent<Rigidbody>();
        root.AddComponent<BoxCollider>();
        var mesh = new GameObject("Mesh") { layer = ItemLayerIndex };
        mesh.transform.SetParent(root.transform, false);
        mesh.AddComponent<MeshFilter>();
        mesh.AddComponent<MeshRenderer>();
        var item = root.AddComponent<T>();
        item.ID = id;
        item.Description = description;
        item.Rig = rig;
        Models[id] = item;
        AddCombatData(item);
        return item;
    }
}
