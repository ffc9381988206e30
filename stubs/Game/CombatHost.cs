// Stand-in for the game: the combat part of a game's start (projectile manager, slot machine, dynamite, a level wall), the weapons' combat data and the host's combat commands, plain; only what the plug-ins and the start call.
using System;
using System.Collections.Generic;
using System.Text;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class GameInfo
{
    // Ranged weapons: what they fire; melee: reach, cooldown and edge.
    static partial void AddCombatData(Item model)
    {
        switch (model)
        {
            case Weapon weapon:
                var info = weapon.name switch
                {
                    "Pistol" => new WeaponInfo { ProjectileType = ProjectileType.Bullet, Damage = 20, Speed = 80f },
                    "Shotgun" => new WeaponInfo { ProjectileType = ProjectileType.Pellet, Damage = 8, Speed = 60f, Pellets = 6, SpreadDegrees = 6f },
                    "Sniper" => new WeaponInfo { ProjectileType = ProjectileType.SniperRound, Damage = 60, Speed = 300f },
                    "Harpoon Gun" => new WeaponInfo { ProjectileType = ProjectileType.Harpoon, Damage = 35, Speed = 40f },
                    _ => null
                };
                if (info != null)
                    weapon.SetWeaponInfo(info);
                break;
            case Melee melee when melee.name == "Knife":
                melee.SetCombatData(2f, 0.4f, new Sharpness { Damage = 15, Knockback = 2f });
                break;
            case Melee melee when melee.name == "Knuckles":
                melee.SetCombatData(2f, 0.3f, new Sharpness { Damage = 10, Knockback = 5f });
                break;
        }
    }
}

public partial class GameHost
{
    public const float WallDistance = 60f;

    private static Collider _wall;

    // The combat objects of a game (every peer): projectile manager, slot machine and its manager, the dynamite,
    // a level wall ahead of the players; shots and rolls are replicated from here on.
    static partial void StartCombat()
    {
        CombatNet.SetSerializers();
        if (InstanceFinder.IsServerStarted)
            CombatNet.RegisterServer();
        CombatNet.RegisterClient();

        Owned.Add(new GameObject("ProjectileManager", typeof(ProjectileManager)));
        Owned.Add(new GameObject("SlotMachineManager", typeof(SlotMachineManager)));

        var machine = new GameObject("SlotMachine", typeof(RectTransform));
        machine.AddComponent<Canvas>();
        var rollerText = new GameObject("RollerText", typeof(RectTransform));
        rollerText.transform.SetParent(machine.transform, false);
        var slots = new MachineSlot[SlotMachine.SlotCount];
        for (var i = 0; i < slots.Length; i++)
            slots[i] = MachineSlot.Create(machine.transform, i);
        var slotMachine = machine.AddComponent<SlotMachine>();
        slotMachine.Setup(slots, rollerText.AddComponent<TextMeshProUGUI>());
        Owned.Add(machine);

        var dynamite = new GameObject("Dynamite");
        dynamite.SetActive(false);
        dynamite.AddComponent<Explosive>().Setup(new ExplosionInfo { Name = "Dynamite" });
        Owned.Add(dynamite);

        var wall = new GameObject("Wall") { layer = GameInfo.LevelLayerIndex, tag = "Level" };
        wall.transform.position = new Vector3(0f, 0f, WallDistance);
        _wall = wall.AddComponent<BoxCollider>();
        _wall.size = new Vector3(200f, 60f, 1f);
        Owned.Add(wall);
    }

    // Server: the slot machine rolls for the player (null = local); winner: a forced slot, or -1 for a random one.
    // On the host frames run until its machine has shown the roll. Returns the winning slot.
    public static int Roll(Player player = null, int winner = -1)
    {
        RequireServer();
        player ??= Player.LocalPlayer;
        var machine = SlotMachine.Instance;
        var rolls = machine ? machine.Rolls : 0;
        int rolled = SlotMachineManager.Instance.ServerRoll(player, winner);
        for (var time = 0f; machine && machine.Rolls == rolls && time < 2f * SlotMachine.SpinSeconds + 1f; time += 1f / 60f)
            EngineLoop.Frame();
        return rolled;
    }

    // Change-skin input (+1 next, -1 previous) on the held item with the inspect action held.
    public static string Select(bool next)
    {
        var player = RequireLocalPlayer();
        var held = player.Holding.HeldItem ?? throw new InvalidOperationException("Nothing held.");
        WithInspectHeld(() => player.Holding.PressChangeSkin(next ? 1f : -1f));
        return $"{held.GetName()} skin {held.CurSkin + 1}/{held.SkinCount}";
    }

    // Reload input on the held item with the inspect action held.
    public static string Toggle()
    {
        var player = RequireLocalPlayer();
        var held = player.Holding.HeldItem ?? throw new InvalidOperationException("Nothing held.");
        WithInspectHeld(() => player.Holding.PressReload());
        return held is Weapon weapon ? $"{held.GetName()} reloads {weapon.Reloads}" : held.GetName();
    }

    private static void WithInspectHeld(Action action)
    {
        var inspect = GameInfo.Input.actions["WeaponInspect"];
        inspect.SetValue(1f);
        try
        {
            action();
        }
        finally
        {
            inspect.SetValue(0f);
        }
    }

    // The held ranged weapon fires from the camera (along the direction, else where the camera looks).
    // Returns the projectiles made, one a line.
    public static string Shoot(Vector3? direction = null)
    {
        var player = RequireLocalPlayer();
        var weapon = player.Holding.HeldItem as Weapon ?? throw new InvalidOperationException("No ranged weapon held.");
        var made = weapon.Shoot(direction ?? player.CamObject.forward);
        if (made.Count == 0)
            return "No shot.";
        var text = new StringBuilder();
        foreach (var projectile in made)
            text.Append(Describe(projectile)).Append('\n');
        return text.ToString().TrimEnd('\n');
    }

    // Live projectiles on this peer, one a line: id, owner, type, local/remote, position, velocity, damage.
    public static string Projectiles()
    {
        var text = new StringBuilder();
        foreach (var projectile in LiveProjectiles())
            text.Append(Describe(projectile)).Append('\n');
        return text.Length == 0 ? "No projectiles." : text.ToString().TrimEnd('\n');
    }

    public static List<Projectile> LiveProjectiles()
    {
        var live = new List<Projectile>();
        if (ProjectileManager.Instance)
        {
            foreach (var type in ProjectileManager.Instance.Types)
                live.AddRange(type.Projectiles);
        }
        return live;
    }

    private static string Describe(Projectile projectile) =>
        $"#{projectile.Id} {(projectile.Owner ? projectile.Owner.SteamName : "?")} {projectile.TypeId} " +
        $"{(projectile.IsLocal ? "local" : "remote")} pos {projectile.Position} vel {projectile.Velocity} damage {projectile.Damage}";

    // The first live projectile hits the level wall ("wall") or the object with that ObjectId (its collider's centre).
    public static string Impact(string target)
    {
        var live = LiveProjectiles();
        if (live.Count == 0)
            throw new InvalidOperationException("No projectiles.");
        var projectile = live[0];
        Collider collider;
        Vector3 point;
        var facing = projectile.Velocity.sqrMagnitude > 0f ? -projectile.Velocity.normalized : Vector3.up;
        Vector3 normal;
        if (string.Equals(target, "wall", StringComparison.OrdinalIgnoreCase))
        {
            collider = _wall;
            point = projectile.Position;
            normal = facing;
        }
        else
        {
            var found = int.TryParse(target, out var id) ? GameNet.Find(id) : null;
            collider = found ? found.GetComponentInChildren<Collider>() : null;
            if (!collider)
                throw new ArgumentException($"No object #{target} to hit.");
            point = collider.bounds.center;
            var away = projectile.Position - point;
            normal = away.sqrMagnitude > 0f ? away.normalized : facing;
        }
        var hit = new RaycastHit
        {
            point = point,
            normal = normal,
            distance = Vector3.Distance(projectile.Position, point),
            collider = collider
        };
        ProjectileManager.Instance.Hit(projectile, hit);
        return $"#{projectile.Id} hit {collider.name} at {point}";
    }

    // Primary input on the held melee; returns what the swing did.
    public static string Swing()
    {
        var melee = HeldMelee();
        melee.LastSwing = "no swing of its own";
        melee.PressPrimary();
        return melee.LastSwing;
    }

    // Primary input released on the held melee.
    public static string Release()
    {
        HeldMelee().ReleasePrimary();
        return "Released.";
    }

    private static Melee HeldMelee() =>
        RequireLocalPlayer().Holding.HeldItem as Melee ?? throw new InvalidOperationException("No melee weapon held.");
}
