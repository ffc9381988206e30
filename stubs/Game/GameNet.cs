// Stand-in for the game: building players and items and replicating spawns, despawns, eat requests and held items between peers, plain; only what the start and the plug-ins need.
using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

internal readonly record struct JoinBroadcast(string Name, ulong SteamId) : IBroadcast;

internal readonly record struct SpawnBroadcast(
    byte Kind, int ObjectId, int OwnerId, string Name, ulong SteamId, byte ItemId, bool IsCreature,
    float Cookness, bool Drip, Vector3 Position, int HolderId, int Slot) : IBroadcast;

internal readonly record struct DespawnBroadcast(int ObjectId) : IBroadcast;

internal readonly record struct EatBroadcast(int CreatureId, int PlayerId, string Species, float Cookness, bool Drip) : IBroadcast;

internal readonly record struct HoldBroadcast(int PlayerId, int ItemId) : IBroadcast;

internal static class GameNet
{
    private const byte KindServer = 0;
    private const byte KindPlayer = 1;
    private const byte KindItem = 2;

    internal static void SetSerializers()
    {
        GenericWriter<JoinBroadcast>.SetWrite((w, m) => { w.WriteString(m.Name); w.WriteUInt64(m.SteamId); });
        GenericReader<JoinBroadcast>.SetRead(r => new JoinBroadcast(r.ReadStringAllocated(), r.ReadUInt64()));
        GenericWriter<SpawnBroadcast>.SetWrite((w, m) =>
        {
            w.WriteUInt8Unpacked(m.Kind);
            w.WriteInt32(m.ObjectId);
            w.WriteInt32(m.OwnerId);
            w.WriteString(m.Name);
            w.WriteUInt64(m.SteamId);
            w.WriteUInt8Unpacked(m.ItemId);
            w.WriteBoolean(m.IsCreature);
            w.WriteSingle(m.Cookness);
            w.WriteBoolean(m.Drip);
            w.WriteVector3(m.Position);
            w.WriteInt32(m.HolderId);
            w.WriteInt32(m.Slot);
        });
        GenericReader<SpawnBroadcast>.SetRead(r => new SpawnBroadcast(
            r.ReadUInt8Unpacked(), r.ReadInt32(), r.ReadInt32(), r.ReadStringAllocated(), r.ReadUInt64(),
            r.ReadUInt8Unpacked(), r.ReadBoolean(), r.ReadSingle(), r.ReadBoolean(), r.ReadVector3(),
            r.ReadInt32(), r.ReadInt32()));
        GenericWriter<DespawnBroadcast>.SetWrite((w, m) => w.WriteInt32(m.ObjectId));
        GenericReader<DespawnBroadcast>.SetRead(r => new DespawnBroadcast(r.ReadInt32()));
        GenericWriter<EatBroadcast>.SetWrite((w, m) =>
        {
            w.WriteInt32(m.CreatureId);
            w.WriteInt32(m.PlayerId);
            w.WriteString(m.Species);
            w.WriteSingle(m.Cookness);
            w.WriteBoolean(m.Drip);
        });
        GenericReader<EatBroadcast>.SetRead(r => new EatBroadcast(
            r.ReadInt32(), r.ReadInt32(), r.ReadStringAllocated(), r.ReadSingle(), r.ReadBoolean()));
        GenericWriter<HoldBroadcast>.SetWrite((w, m) => { w.WriteInt32(m.PlayerId); w.WriteInt32(m.ItemId); });
        GenericReader<HoldBroadcast>.SetRead(r => new HoldBroadcast(r.ReadInt32(), r.ReadInt32()));
    }

    internal static void RegisterServer()
    {
        var server = InstanceFinder.ServerManager;
        server.RegisterBroadcast<JoinBroadcast>(OnJoin);
        server.RegisterBroadcast<EatBroadcast>(OnEat);
        server.RegisterBroadcast<HoldBroadcast>(OnHoldRequest);
        server.ClientDisconnected += OnClientDisconnected;
    }

    internal static void RegisterClient()
    {
        var client = InstanceFinder.ClientManager;
        client.RegisterBroadcast<SpawnBroadcast>(OnSpawn);
        client.RegisterBroadcast<DespawnBroadcast>(OnDespawn);
        client.RegisterBroadcast<HoldBroadcast>(OnHold);
    }

    private static bool IsServer => InstanceFinder.IsServerStarted;

    // ---- building (every peer) ----

    internal static Player BuildPlayer(string name, ulong steamId, Vector3 position)
    {
        var root = new GameObject("Player " + name) { layer = GameInfo.PlayerLayerIndex };
        root.transform.position = position;
        var player = root.AddComponent<Player>();
        player.SteamName = name;
        player.SteamID = steamId;
        player.Vitals = root.AddComponent<PlayerVitals>();
        player.Vitals.Setup(player);
        player.Dying = root.AddComponent<PlayerDying>();
        player.Dying.Setup(player);
        player.Body = root.AddComponent<PlayerBody>();
        player.Holding = root.AddComponent<PlayerHolding>();
        player.Holding.Setup(player);
        player.Inventory = root.AddComponent<PlayerInventory>();
        player.Movement = root.AddComponent<PlayerMovement>();
        player.Movement.Setup(player);

        var lowerBody = Child("LowerBody", root.transform, Vector3.zero);
        var body = Child("Body", lowerBody, new Vector3(0f, 0.9f, 0f));
        body.gameObject.AddComponent<SkinnedMeshRenderer>();
        body.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
        Child("LegUpper_L", lowerBody, new Vector3(-0.12f, 0.8f, 0f));
        player.Body.LowerBody = lowerBody;

        var cam = Child("CamObject", root.transform, new Vector3(0f, 1.6f, 0f));
        player.CamObject = cam;
        player.CurCam = cam.gameObject.AddComponent<Camera>();
        player.CurCam.fieldOfView = 70f;
        return player;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    // A live copy of a model at a position ("Name(Clone)"), with its own sync state.
    internal static Item BuildItem(Item model, Vector3 position)
    {
        var copy = Object.Instantiate(model.gameObject);
        copy.transform.position = position;
        copy.SetActive(true);
        var item = copy.GetComponent<Item>();
        item.RigidbodySync = new RigidbodySync { Item = item };
        if (item is Creature creature)
            creature._syncedRandomWeight = new SyncVar<float>(CreatureUtils.MeanWeight);
        return item;
    }

    // Puts an item into a player's inventory slot: carried by the player, hidden until held.
    internal static void Stow(Item item, Player player, int slot)
    {
        item.Holder = player;
        player.Inventory._items[slot] = item;
        item.transform.SetParent(player.Transform, false);
        item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        item.gameObject.SetActive(false);
    }

    internal static NetworkBehaviour Find(int objectId)
    {
        if (ItemManager.Items.TryGetValue(objectId, out var item) && item)
            return item;
        foreach (var player in PlayerManager.Players)
        {
            if (player && player.ObjectId == objectId)
                return player;
        }
        return Server.Instance && Server.Instance.ObjectId == objectId ? Server.Instance : null;
    }

    internal static Player FindPlayer(int objectId) => Find(objectId) as Player;

    // ---- server ----

    internal static Server SpawnServer()
    {
        var server = new GameObject("Server").AddComponent<Server>();
        InstanceFinder.ServerManager.Spawn(server);
        server.InitializeClient(server.ObjectId, null);
        return server;
    }

    internal static Player SpawnPlayer(NetworkConnection owner, string name, ulong steamId)
    {
        var position = new Vector3(2f * PlayerManager.Players.Count, 0f, 0f);
        var player = BuildPlayer(name, steamId, position);
        InstanceFinder.ServerManager.Spawn(player, owner);
        player.InitializeClient(player.ObjectId, owner);
        InstanceFinder.ServerManager.Broadcast(PlayerMessage(player));
        return player;
    }

    // Spawns an item on every peer; with a holder it goes into that player's slot.
    internal static Item SpawnItem(Item model, Vector3 position, Player holder = null, int slot = -1,
        float cookness = 0f, bool drip = false)
    {
        var item = BuildItem(model, position);
        if (item is Creature creature)
        {
            creature.Cookness = cookness;
            creature.IsDrip = drip;
        }
        InstanceFinder.ServerManager.Spawn(item);
        ItemManager.Items[item.ObjectId] = item;
        if (holder)
            Stow(item, holder, slot);
        item.InitializeClient(item.ObjectId, null);
        InstanceFinder.ServerManager.Broadcast(ItemMessage(item, slot));
        return item;
    }

    internal static void Despawn(NetworkBehaviour nb)
    {
        if (!nb)
            return;
        InstanceFinder.ServerManager.Despawn(nb);
        var id = nb.ObjectId;
        Forget(nb);
        InstanceFinder.ServerManager.Broadcast(new DespawnBroadcast(id));
        Object.Destroy(nb.gameObject);
    }

    // Server: sets what a player holds and tells every peer.
    internal static void SetHeld(Player player, Item item)
    {
        player.Holding.SetHeldItem(item);
        InstanceFinder.ServerManager.Broadcast(new HoldBroadcast(player.ObjectId, item ? item.ObjectId : -1));
    }

    private static SpawnBroadcast PlayerMessage(Player player) => new(KindPlayer, player.ObjectId,
        player.Owner.ClientId, player.SteamName, player.SteamID, 0, false, 0f, false, player.Transform.position, -1, -1);

    private static SpawnBroadcast ItemMessage(Item item, int slot)
    {
        var creature = item.Creature;
        return new SpawnBroadcast(KindItem, item.ObjectId, -1, item.GetName(), 0, item.ID, creature,
            creature ? creature.Cookness : 0f, creature && creature.IsDrip, item.transform.position,
            item.Holder ? item.Holder.ObjectId : -1, slot);
    }

    // A joining client gets the world, then its own player is spawned on every peer.
    private static void OnJoin(NetworkConnection conn, JoinBroadcast message, Channel channel)
    {
        foreach (var existing in PlayerManager.Players)
        {
            if (existing && existing.Owner == conn)
                return;
        }
        var server = InstanceFinder.ServerManager;
        if (Server.Instance)
            server.Broadcast(conn, new SpawnBroadcast(KindServer, Server.Instance.ObjectId, -1, "Server", 0, 0, false, 0f, false, Vector3.zero, -1, -1));
        foreach (var player in PlayerManager.Players)
        {
            if (player)
                server.Broadcast(conn, PlayerMessage(player));
        }
        foreach (var item in ItemManager.Items.Values)
        {
            if (item)
                server.Broadcast(conn, ItemMessage(item, SlotOf(item)));
        }
        foreach (var player in PlayerManager.Players)
        {
            if (player && player.Holding.HeldItem)
                server.Broadcast(conn, new HoldBroadcast(player.ObjectId, player.Holding.HeldItem.ObjectId));
        }
        SpawnPlayer(conn, message.Name, message.SteamId);
    }

    private static int SlotOf(Item item)
    {
        if (!item.Holder)
            return -1;
        foreach (var entry in item.Holder.Inventory._items)
        {
            if (entry.Value == item)
                return entry.Key;
        }
        return -1;
    }

    // The eat request: the sender's own player eats the creature (spawned here first when it names only a species).
    private static void OnEat(NetworkConnection conn, EatBroadcast message, Channel channel)
    {
        var player = FindPlayer(message.PlayerId);
        if (!player || player.Owner != conn || !Server.Instance)
            return;
        var creature = message.CreatureId >= 0 ? Find(message.CreatureId) as Creature : null;
        if (!creature && message.CreatureId < 0)
        {
            creature = (Creature)SpawnItem(GameInfo.CreatureModel(message.Species), player.Transform.position,
                cookness: message.Cookness, drip: message.Drip);
        }
        if (creature)
            Server.Instance.RpcLogic___FinishEatingCreature___1039939981(creature, player);
    }

    private static void OnHoldRequest(NetworkConnection conn, HoldBroadcast message, Channel channel)
    {
        var player = FindPlayer(message.PlayerId);
        if (!player || player.Owner != conn)
            return;
        var item = message.ItemId >= 0 ? Find(message.ItemId) as Item : null;
        if (message.ItemId >= 0 && (!item || !player.Inventory._items.ContainsValue(item)))
            return;
        SetHeld(player, item);
    }

    private static void OnClientDisconnected(NetworkConnection conn)
    {
        foreach (var player in PlayerManager.Players.ToArray())
        {
            if (!player || player.Owner != conn)
                continue;
            foreach (var item in new List<Item>(player.Inventory._items.Values))
                Despawn(item);
            Despawn(player);
        }
    }

    // ---- pure client ----

    private static void OnSpawn(SpawnBroadcast message, Channel channel)
    {
        if (IsServer || Find(message.ObjectId))
            return;
        switch (message.Kind)
        {
            case KindServer:
                var server = new GameObject("Server").AddComponent<Server>();
                server.InitializeClient(message.ObjectId, null);
                break;
            case KindPlayer:
                var player = BuildPlayer(message.Name, message.SteamId, message.Position);
                player.InitializeClient(message.ObjectId, InstanceFinder.ClientManager.GetConnection(message.OwnerId));
                break;
            case KindItem:
                var model = GameInfo.EnsureModel(message.ItemId, message.Name, message.IsCreature);
                var item = BuildItem(model, message.Position);
                if (item is Creature creature)
                {
                    creature.Cookness = message.Cookness;
                    creature.IsDrip = message.Drip;
                }
                ItemManager.Items[message.ObjectId] = item;
                var holder = FindPlayer(message.HolderId);
                if (holder && message.Slot >= 0)
                    Stow(item, holder, message.Slot);
                item.InitializeClient(message.ObjectId, null);
                break;
        }
    }

    private static void OnDespawn(DespawnBroadcast message, Channel channel)
    {
        if (IsServer)
            return;
        var nb = Find(message.ObjectId);
        if (!nb)
            return;
        nb.DeinitializeClient();
        Forget(nb);
        Object.Destroy(nb.gameObject);
    }

    private static void OnHold(HoldBroadcast message, Channel channel)
    {
        if (IsServer)
            return;
        var player = FindPlayer(message.PlayerId);
        if (player)
            player.Holding.SetHeldItem(message.ItemId >= 0 ? Find(message.ItemId) as Item : null);
    }

    // Drops a despawned object from the registries and from its holder's inventory.
    private static void Forget(NetworkBehaviour nb)
    {
        if (nb is Item item)
        {
            ItemManager.Items.Remove(item.ObjectId);
            if (item.Holder)
            {
                var slot = SlotOf(item);
                if (slot >= 0)
                    item.Holder.Inventory._items.Remove(slot);
                if (item.Holder.Holding.HeldItem == item)
                    item.Holder.Holding.SetHeldItem(null);
            }
        }
        else if (nb is Player player)
        {
            PlayerManager.Players.Remove(player);
        }
    }
}
