/*
 * Shows a player's stowed weapons on their body. A controller component on each player rebuilds,
 * every LateUpdate, a list of one inventory item per weapon kind. It hands each item to a
 * WeaponProxy, which keeps a stripped-down visual copy of the item parented to a body bone at that
 * kind's placement. The Placements table, the _desired array and the proxy array are all indexed
 * by the WeaponKind value, an order that ValidatePlacements checks at load. Proxies are rebuilt
 * whenever any of their objects has been destroyed, and they are removed while the player uses the
 * old body model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ArmedToTheGills;

enum BodyAnchor
{
    Pelvis,
    Torso,
    LeftThigh
}

enum WeaponKind
{
    Sniper,
    Shotgun,
    AssaultRifle,
    Smg,
    Pistol,
    Knife,
    Knuckles
}

readonly record struct Placement(
    WeaponKind Kind,
    BodyAnchor Anchor,
    Vector3 Position,
    Vector3 Rotation);

sealed class WeaponDisplayController : MonoBehaviour
{
    /// <summary>
    /// Entry i must be for WeaponKind i (see ValidatePlacements); positions and Euler rotations are
    /// local to the anchor bone.
    /// </summary>
    static readonly Placement[] Placements =
    [
        new(WeaponKind.Sniper, BodyAnchor.Torso, new(0.0854f, 0.7968f, -0.1630f), new(+63.7386f, -87.8408f, +2f)),
        new(WeaponKind.Shotgun, BodyAnchor.Torso, new(-0.0771f, 0.9268f, -0.0225f), new(+60.6132f, +85.7557f, -2f)),
        new(WeaponKind.AssaultRifle, BodyAnchor.Torso, new(-0.273f, 0.4143f, -0.0093f), new(-0.001f, 90f, 0f)),
        new(WeaponKind.Smg, BodyAnchor.Pelvis, new(-0.1851f, 0.4842f, 0.02740f), new(+74.7447f, -11.7091f, -12f)),
        new(WeaponKind.Pistol, BodyAnchor.Pelvis, new(0.0614f, 0.5366f, -0.02720f), new(+75.4994f, -12.3929f, 12.0023f)),
        new(WeaponKind.Knife, BodyAnchor.LeftThigh, new(0.2022f, 0.1581f, -0.23020f), new(-15.6668f, -32.5703f, -56.4720f)),
        new(WeaponKind.Knuckles, BodyAnchor.Pelvis, new(0.0375f, 0.1078f, 0.050200f), new(-97.8997f, +0.0000f, -174.3403f)),
    ];

    /// <summary>
    /// Pelvis maps to an empty name, which ResolveAnchor treats as LowerBody itself; the other
    /// names are searched for among the children of LowerBody.
    /// </summary>
    static readonly IReadOnlyDictionary<BodyAnchor, string> AnchorNames = new Dictionary<BodyAnchor, string>
    {
        [BodyAnchor.Pelvis] = string.Empty,
        [BodyAnchor.Torso] = "Body",
        [BodyAnchor.LeftThigh] = "LegUpper_L"
    };

    Player? _player;
    WeaponProxy[]? _proxies;
    Item?[] _desired = null!;

    internal static void Attach(Player player)
    {
        // Reuses an existing controller, so a repeated OnStartClient re-initializes it instead of
        // adding a second one.
        var controller = player.GetComponent<WeaponDisplayController>()
                         ?? player.gameObject.AddComponent<WeaponDisplayController>();
        controller.Initialize(player);
    }

    internal static void ValidatePlacements()
    {
        var kinds = Enum.GetValues(typeof(WeaponKind)).Length;
        // The table must have one entry per enum value, in enum order, because (int)kind indexes
        // Placements, _desired and the proxies.
        if (Placements.Length != kinds
            || Placements.Where((placement, index) => placement.Kind != (WeaponKind)index).Any())
        {
            throw new InvalidOperationException(
                "Every supported weapon needs exactly one body placement.");
        }
    }

    void Initialize(Player player)
    {
        _player = player;
        _desired = new Item[Placements.Length];
        EnsureProxies();
    }

    void LateUpdate()
    {
        if (!_player)
            return;
        // The copies are removed while the old model is in use; EnsureProxies recreates them on
        // the first frame it is not.
        if (_player.Body._isOldModel)
        {
            DestroyProxies();
            return;
        }

        EnsureProxies();
        CollectDesiredWeapons();
        for (var i = 0; i < _proxies!.Length; i++)
            _proxies[i].Show(_desired[i]);
    }

    void EnsureProxies()
    {
        // If any proxy has lost its root or visual object, the whole set is destroyed and rebuilt
        // from the table.
        if (_proxies is { } proxies && proxies.All(proxy => proxy.IsAlive))
            return;

        DestroyProxies();
        var layer = FindBodyLayer(_player!);
        _proxies = Placements
            .Select(placement => new WeaponProxy(
                ResolveAnchor(_player!, placement),
                placement,
                layer))
            .ToArray();
    }

    void DestroyProxies()
    {
        if (_proxies is null)
            return;

        foreach (var proxy in _proxies)
            proxy.Destroy();
        _proxies = null;
    }

    void CollectDesiredWeapons()
    {
        // Cleared first so that a weapon dropped since the last frame leaves its slot empty and
        // its proxy hides.
        Array.Clear(_desired, 0, _desired.Length);
        var held = _player!.Holding.HeldItem;
        var active = _player.Inventory.SyncedCurItem;

        foreach (var entry in _player.Inventory._items)
        {
            var item = entry.Value;
            // The held item and the active item are skipped, so the weapon in hand is not also
            // drawn on the body.
            if (!item || ReferenceEquals(item, held) || ReferenceEquals(item, active))
                continue;

            var kind = WeaponClassifier.Classify(item);
            // The first item found for a kind keeps the slot; later items of that kind, in the
            // inventory's enumeration order, are not shown.
            if (kind is { } value && !_desired[(int)value])
                _desired[(int)value] = item;
        }
    }

    static int FindBodyLayer(Player player)
    {
        var mesh = player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
        return mesh ? mesh.gameObject.layer : player.gameObject.layer;
    }

    static Transform ResolveAnchor(Player player, Placement placement)
    {
        var name = AnchorNames[placement.Anchor];
        if (name.Length == 0)
            return player.Body.LowerBody;
        var anchor = player.Body.LowerBody
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(transform => transform.name == name);
        if (anchor)
            return anchor;

        Plugin.Log.LogWarning(
            $"Body anchor '{name}' was not found for {placement.Kind}; using LowerBody.");
        return player.Body.LowerBody;
    }
}

/// <summary>
/// Owns one placement's objects: _root sits on the anchor at the placement's offset, and _visual
/// under it holds the current item's copy.
/// </summary>
sealed class WeaponProxy
{
    readonly GameObject _root;
    readonly Transform _visual;
    readonly int _layer;
    Item? _item;
    byte _skin;

    internal bool IsAlive => _root && _visual;

    internal WeaponProxy(Transform parent, Placement placement, int layer)
    {
        _layer = layer;
        _root = new GameObject(placement.Kind.ToString()) { layer = layer };
        _root.transform.SetParent(parent, false);
        _root.transform.localPosition = placement.Position;
        _root.transform.localRotation = Quaternion.Euler(placement.Rotation);

        _visual = new GameObject("Visual") { layer = layer }.transform;
        _visual.SetParent(_root.transform, false);
        _root.SetActive(false);
    }

    internal void Destroy()
    {
        if (_root)
            UnityEngine.Object.Destroy(_root);
    }

    internal void Show(Item? item)
    {
        // A null or destroyed item hides the copy but keeps it, so if the same item returns it
        // shows again without a rebuild.
        if (!item)
        {
            _root.SetActive(false);
            return;
        }

        if (!ReferenceEquals(item, _item))
            RebuildVisuals(item);
        else if (item.CurSkin != _skin)
            RefreshMaterials(item);

        _item = item;
        _skin = item.CurSkin;
        if (!_root.activeSelf)
            _root.SetActive(true);
    }

    void RefreshMaterials(Item item)
    {
        var source = item.GetComponentsInChildren<Renderer>(true);
        var clone = _visual.GetComponentsInChildren<Renderer>(true);
        // Pairs renderers by hierarchy order, relying on the copy keeping the source's renderer
        // order; extra renderers on either side are left alone.
        var count = Math.Min(source.Length, clone.Length);
        for (var i = 0; i < count; i++)
            clone[i].sharedMaterials = source[i].sharedMaterials;
    }

    void RebuildVisuals(Item item)
    {
        ClearVisuals();
        _visual.localRotation = Quaternion.identity;
        _visual.localScale = Vector3.one;
        _visual.localPosition = Vector3.zero;
        // The copy is made under an inactive parent, so scripts cloned from the item do not wake
        // before Sanitize strips them.
        _visual.gameObject.SetActive(false);

        var clone = UnityEngine.Object.Instantiate(item.gameObject, _visual, false);
        clone.name = $"{item.gameObject.name} Body Display";
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;

        Sanitize(clone);
        clone.SetActive(true);
        _visual.gameObject.SetActive(true);
        if (!clone.GetComponentsInChildren<Renderer>(true).Any(IsMeshRenderer))
            Plugin.Log.LogWarning(
                $"No visible mesh renderers were copied for '{item.gameObject.name}'.");
    }

    void ClearVisuals()
    {
        for (var i = _visual.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(_visual.GetChild(i).gameObject);
    }

    void Sanitize(GameObject clone)
    {
        // Runs at most three passes and stops early once a pass finds nothing left to remove;
        // anything that survives all three is logged below.
        for (var pass = 0; pass < 3 && RemoveNonVisualComponents(clone); pass++)
        {
        }

        foreach (var transform in clone.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = _layer;

        var leftovers = clone.GetComponentsInChildren<Component>(true)
            .Where(component => !IsVisualComponent(component))
            .ToArray();
        if (leftovers.Length > 0)
            Plugin.Log.LogWarning(
                $"Visual clone '{clone.name}' retained components: " +
                string.Join(", ", leftovers.Select(component => component.GetType().Name).Distinct()));
    }

    static bool RemoveNonVisualComponents(GameObject clone)
    {
        var components = clone.GetComponentsInChildren<Component>(true)
            .Where(component => !IsVisualComponent(component))
            .ToArray();
        // DestroyImmediate is used so the next pass and the leftover check see the removals at
        // once; reverse order removes later components first.
        for (var i = components.Length - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(components[i]);
        return components.Length > 0;
    }

    static bool IsVisualComponent(Component component) =>
        component is Transform or Renderer or MeshFilter or Animator or LODGroup;

    static bool IsMeshRenderer(Renderer renderer) =>
        renderer is MeshRenderer or SkinnedMeshRenderer;
}
