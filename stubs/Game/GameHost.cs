// Stand-in for the game: starting a hosted or joined game and the start's game commands (the host API), plain; only what the start and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class GameOptions
{
    public string Address = "127.0.0.1";
    // Host: TCP port to listen on for clients (0 = none, -1 = any free one); client: the host's port.
    public int Port;
    public string DataDir = "data";
    public string Name = "Player";
    public ulong SteamId = 76561190000000001UL;
    public string SaveName = "world";
}

public partial class GameHost
{
    private static readonly List<GameObject> Owned = new();
    private static readonly Dictionary<Player, Bait> Baits = new();

    // The TCP port a host listens on (0 when not listening).
    public static int ListenPort { get; private set; }
    public static bool IsRunning { get; private set; }
    public static VitalsUI VitalsUI { get; private set; }
    public static WeaponUI WeaponUI { get; private set; }

    // G2's combat objects and shot/roll replication (CombatHost.cs).
    static partial void StartCombat();

    // Hosts a game: server and local client, optional TCP listening, the Server object, HUD, local player and the save.
    public static Player StartHost(GameOptions options)
    {
        Begin(options);
        var manager = NetworkManager.StartHost();
        if (options.Port != 0)
            ListenPort = manager.Listen(Math.Max(0, options.Port));
        GameNet.RegisterServer();
        GameNet.RegisterClient();
        GameNet.SpawnServer();
        CreateUi();
        StartCombat();
        // The save is chosen before the world's players start.
        if (!SaveManager.SelectServer(options.SaveName))
            SaveManager.CreateServer(options.SaveName);
        return GameNet.SpawnPlayer(InstanceFinder.ClientManager.Connection, options.Name, options.SteamId);
    }

    // Joins a host over TCP (Address, Port): the HUD is made here, the world and the own player come from the host.
    public static void StartClient(GameOptions options)
    {
        Begin(options);
        NetworkManager.StartClient(options.Address, options.Port);
        GameNet.RegisterClient();
        CreateUi();
        StartCombat();
        InstanceFinder.ClientManager.Broadcast(new JoinBroadcast(options.Name, options.SteamId));
    }

    // Ends the game on this peer: the Server object stops, every game object goes, the network stops.
    public static void Stop()
    {
        if (!IsRunning)
            return;
        IsRunning = false;
        if (Server.Instance)
            Server.Instance.DeinitializeClient();
        foreach (var item in new List<Item>(ItemManager.Items.Values))
        {
            if (item)
                Object.Destroy(item.gameObject);
        }
        foreach (var player in new List<Player>(PlayerManager.Players))
        {
            if (player)
                Object.Destroy(player.gameObject);
        }
        foreach (var bait in Baits.Values)
        {
            if (bait)
            {
                Object.Destroy(bait.FishingRod.gameObject);
                Object.Destroy(bait.gameObject);
            }
        }
        if (Server.Instance)
            Object.Destroy(Server.Instance.gameObject);
        foreach (var owned in Owned)
        {
            if (owned)
                Object.Destroy(owned);
        }
        NetworkManager.Stop();
        Owned.Clear();
        Baits.Clear();
        ItemManager.Items.Clear();
        PlayerManager.Players.Clear();
        Player.LocalPlayer = null;
        Server.Instance = null;
        SaveManager.CurServerSave = null;
        VitalsUI = null;
        WeaponUI = null;
    }

    // Runs frames for the given game time (60 frames a second).
    public static void Wait(float seconds) => EngineLoop.Run(seconds);

    // A player by name, SteamID or ObjectId; null or empty gives the local player.
    public static Player FindPlayer(string key)
    {
        if (string.IsNullOrEmpty(key))
            return Player.LocalPlayer;
        foreach (var player in PlayerManager.Players)
        {
            if (player && (string.Equals(player.SteamName, key, StringComparison.OrdinalIgnoreCase) ||
                player.SteamID.ToString() == key || player.ObjectId.ToString() == key))
                return player;
        }
        return null;
    }

    // One line per player: object id, name, SteamID, HP, owner, local.
    public static string Players()
    {
        var text = new StringBuilder();
        foreach (var player in PlayerManager.Players)
        {
            if (!player)
                continue;
            text.Append($"#{player.ObjectId} {player.SteamName} ({player.SteamID}) HP {player.Vitals.HP}" +
                $"{(player.Dying.IsDead ? " dead" : "")} owner {player.Owner.ClientId}{(player.IsOwner ? " (local)" : "")}\n");
        }
        return text.ToString().TrimEnd('\n');
    }

    // Server: spawns a creature of the species (its model's name; unknown names become new species) on every peer.
    public static Creature Spawn(string species, Vector3 position, float cookness = 0f, bool drip = false)
    {
        RequireServer();
        return (Creature)GameNet.SpawnItem(GameInfo.CreatureModel(species), position, cookness: cookness, drip: drip);
    }

    // Server: gives the player (null = local) a new item of the model name into a free inventory slot.
    public static Item Give(Player player, string itemName)
    {
        RequireServer();
        player ??= Player.LocalPlayer;
        var model = GameInfo.FindModel(itemName) ?? throw new ArgumentException($"No item '{itemName}'.");
        return GameNet.SpawnItem(model, player.Transform.position, player, player.Inventory.FreeSlot());
    }

    // The local player holds the inventory item with that name ("none" or null: empty hands); a pure client asks the host.
    public static Item Hold(string itemName)
    {
        var player = RequireLocalPlayer();
        Item item = null;
        if (!string.IsNullOrEmpty(itemName) && !string.Equals(itemName, "none", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var entry in player.Inventory._items)
            {
                if (entry.Value && string.Equals(entry.Value.GetName(), itemName, StringComparison.OrdinalIgnoreCase))
                {
                    item = entry.Value;
                    break;
                }
            }
            if (!item)
                throw new ArgumentException($"No '{itemName}' in the inventory.");
        }
        if (InstanceFinder.IsServerStarted)
            GameNet.SetHeld(player, item);
        else
            InstanceFinder.ClientManager.Broadcast(new HoldBroadcast(player.ObjectId, item ? item.ObjectId : -1));
        return item;
    }

    // The local player eats a fish of the species: the host spawns it and the eat request goes to the server
    // (a pure client's request names the species and the server spawns it). On a host one frame runs so it is done.
    public static void Eat(string species, float cookness, bool drip = false)
    {
        var player = RequireLocalPlayer();
        var creatureId = -1;
        if (InstanceFinder.IsServerStarted)
            creatureId = Spawn(species, player.Transform.position, cookness, drip).ObjectId;
        InstanceFinder.ClientManager.Broadcast(new EatBroadcast(creatureId, player.ObjectId, species, cookness, drip));
        if (InstanceFinder.IsServerStarted)
            EngineLoop.Frame();
    }

    // The weapon UI shows the item (by ObjectId, or the held item) and returns the inspection text.
    public static string Inspect(int? objectId = null)
    {
        Item item;
        if (objectId is int id)
            item = ItemManager.Items.TryGetValue(id, out var found) ? found : throw new ArgumentException($"No item #{id}.");
        else
            item = RequireLocalPlayer().Holding.HeldItem ?? throw new InvalidOperationException("Nothing held to inspect.");
        return WeaponUI.Inspect(item);
    }

    // Server: the player (null = local) takes N damage; returns the HP left.
    public static int Hurt(Player player, int amount)
    {
        RequireServer();
        player ??= Player.LocalPlayer;
        player.Vitals.TakeDamage(amount, player.Transform.position, Vector3.zero, false);
        return player.Vitals.HP;
    }

    // Server: the player (null = local) dies.
    public static void Die(Player player)
    {
        RequireServer();
        (player ?? Player.LocalPlayer).Dying.Die();
    }

    // The local player walks forward, then sprints, one second each; returns the measured speeds (m/s).
    public static (float Walk, float Sprint) Walk()
    {
        var player = RequireLocalPlayer();
        var walk = MeasureSpeed(player, false);
        var sprint = MeasureSpeed(player, true);
        player.Movement.SetInput(Vector2.zero, false);
        return (walk, sprint);
    }

    private static float MeasureSpeed(Player player, bool sprint)
    {
        player.Movement.SetInput(new Vector2(0f, 1f), sprint);
        EngineLoop.Run(0.5f);
        var start = player.Transform.position;
        var startTime = Time.time;
        EngineLoop.Run(0.5f);
        return Vector3.Distance(start, player.Transform.position) / (Time.time - startTime);
    }

    // The local player's bait lies under water for S seconds of frames; returns its TimeUnderWater.
    public static float Bite(float seconds)
    {
        var bait = LocalBait();
        bait.TimeUnderWater = 0f;
        bait.IsUnderwater = true;
        EngineLoop.Run(seconds);
        bait.IsUnderwater = false;
        return bait.TimeUnderWater;
    }

    // Server: a creature of the species is spawned and hooked on the local player's bait (the weight roll); returns it.
    public static Creature Hook(string species)
    {
        RequireServer();
        var bait = LocalBait();
        var creature = Spawn(species, bait.transform.position);
        CreatureManager.HookItem(creature, bait);
        return creature;
    }

    public static void FriendlyFire(bool on) => ServerSettings.UseFriendlyFire = on;

    // Turns the local player (body, view and walking heading) about the vertical axis to the heading: 0 faces +z, 90 faces +x.
    public static void Turn(float degrees)
    {
        var player = RequireLocalPlayer();
        player.Transform.rotation = player.CurPlayerRot = Quaternion.Euler(0f, degrees, 0f);
    }

    public static void OldModel(bool on) => RequireLocalPlayer().Body._isOldModel = on;

    // Server: writes the current save; returns its file path (null when none is selected).
    public static string Save()
    {
        if (SaveManager.CurServerSave == null)
            return null;
        SaveManager.SaveServer();
        return SaveSystem.PathFor(SaveManager.CurServerSave.Name);
    }

    // Server: creates and selects a new save.
    public static void New(string name) => SaveManager.CreateServer(name);

    // Server: selects an existing save; false when there is none by that name (the menu offers only saves that exist).
    public static bool Load(string name) => File.Exists(SaveSystem.PathFor(name)) && SaveManager.SelectServer(name);

    // Server: deletes the current save; afterwards none is selected. Returns its name.
    public static string Delete()
    {
        var save = SaveManager.CurServerSave ?? throw new InvalidOperationException("No save is selected.");
        SaveManager.DeleteServer(save.Name);
        SaveManager.CurServerSave = null;
        return save.Name;
    }

    private static void Begin(GameOptions options)
    {
        Stop();
        ListenPort = 0;
        IsRunning = true;
        SaveSystem.SetFolder(Path.Combine(options.DataDir, "saves"));
        GameNet.SetSerializers();
        var input = new GameObject("Input");
        GameInfo.Input = input.AddComponent<PlayerInput>();
        Owned.Add(input);
    }

    // The HUD: vitals (poison at x 0 and fire at x 80, 64x64, built inactive, fields set, then woken) and the weapon UI.
    private static void CreateUi()
    {
        var hud = new GameObject("HUD", typeof(RectTransform));
        hud.AddComponent<Canvas>();
        Owned.Add(hud);

        var vitalsObject = new GameObject("VitalsUI", typeof(RectTransform));
        vitalsObject.transform.SetParent(hud.transform, false);
        vitalsObject.SetActive(false);
        var vitals = vitalsObject.AddComponent<VitalsUI>();
        var indicators = new GameObject("Indicators", typeof(RectTransform));
        indicators.transform.SetParent(vitalsObject.transform, false);
        var poison = Indicator("Poison", indicators.transform, 0f);
        var fire = Indicator("Fire", indicators.transform, 80f);
        vitals.Setup(poison.Group, poison.Icon, poison.Percent, fire.Group, fire.Icon, fire.Percent, fire.PercentLerped);
        vitalsObject.SetActive(true);
        VitalsUI = vitals;

        var weaponObject = new GameObject("WeaponUI", typeof(RectTransform));
        weaponObject.transform.SetParent(hud.transform, false);
        var text = new GameObject("InspectText", typeof(RectTransform));
        text.transform.SetParent(weaponObject.transform, false);
        WeaponUI = weaponObject.AddComponent<WeaponUI>();
        WeaponUI.Setup(text.AddComponent<TextMeshProUGUI>());
    }

    private static (CanvasGroup Group, Image Icon, Image Percent, Image PercentLerped) Indicator(string name, Transform parent, float x)
    {
        var root = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(64f, 64f);
        rect.anchoredPosition = new Vector2(x, 0f);
        var group = root.AddComponent<CanvasGroup>();
        return (group, Part("Icon", rect), Part("Percent", rect), Part("PercentLerped", rect));
    }

    private static Image Part(string name, Transform parent)
    {
        var part = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)part.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(64f, 64f);
        return part.AddComponent<Image>();
    }

    // The local player's rod and bait (made on first use, local to this peer).
    private static Bait LocalBait()
    {
        var player = RequireLocalPlayer();
        if (Baits.TryGetValue(player, out var bait) && bait)
            return bait;
        var rod = (FishingRod)GameNet.BuildItem(GameInfo.FindModel("FishingRod"), player.Transform.position);
        rod.Holder = player;
        bait = (Bait)GameNet.BuildItem(GameInfo.FindModel("Bait"), player.Transform.position + player.CurPlayerRot * new Vector3(0f, -2f, 6f));
        bait.FishingRod = rod;
        Baits[player] = bait;
        return bait;
    }

    private static void RequireServer()
    {
        if (!InstanceFinder.IsServerStarted)
            throw new InvalidOperationException("Only the host can do that.");
    }

    private static Player RequireLocalPlayer() =>
        Player.LocalPlayer ? Player.LocalPlayer : throw new InvalidOperationException("There is no local player yet.");
}
