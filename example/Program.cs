// The start: plays the plug-in loader's and the game's part on this machine, as a host or as a client that
// joins one; frames run in real time and each stdin line is one game event (see README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

public static class Program
{
    /// <summary>
    /// Returns 2 for bad usage or an unknown option, and 0 once the input ends or quit is read.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("host" or "client"))
        {
            Console.Error.WriteLine("usage: Example host|client [--port N] [--data DIR] [--name NAME] [--steam ID]");
            return 2;
        }
        var host = args[0] == "host";
        // Each role gets its own fixed default SteamID and name, so a host and a client started on
        // one machine differ without options.
        var options = new GameOptions
        {
            Port = 7777, DataDir = "data", Name = host ? "Host" : "Client", SteamId = host ? 76561190000000001UL : 76561190000000002UL
        };
        // Options are read as flag and value pairs, and a trailing flag without a value is
        // ignored: "host --port" keeps 7777. A non-numeric port or SteamID throws from Parse.
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--data": options.DataDir = args[i + 1]; break;
                case "--name": options.Name = args[i + 1]; break;
                case "--steam": options.SteamId = ulong.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
            }
        }
        // Set before the plug-ins load, so they see the data folder's config path.
        Paths.ConfigPath = Path.Combine(options.DataDir, "config");
        // Plug-ins are loaded from the executable's own folder before the host or client starts.
        Chainloader.Start(AppContext.BaseDirectory);
        if (host)
        {
            GameHost.StartHost(options);
            Console.WriteLine(GameHost.ListenPort > 0 ? $"Hosting on 127.0.0.1:{GameHost.ListenPort} as {options.Name}." : $"Hosting as {options.Name}.");
        }
        else
        {
            GameHost.StartClient(options);
            Console.WriteLine($"Joining 127.0.0.1:{options.Port} as {options.Name}.");
        }
        // Blocks until quit or the end of input, then stops the game.
        Run();
        GameHost.Stop();
        return 0;
    }

    // Commands arrive on a reader thread and run between frames; at the end of the input, the rest runs and the game quits.
    private static void Run()
    {
        // Reading stdin on a background thread keeps a blocking ReadLine from stalling frames.
        // CompleteAdding at end of input lets the loop notice it, and IsBackground keeps the
        // thread from holding the process open.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed.TotalSeconds;
        while (true)
        {
            // Waits at most 15 ms for a command, so frames keep running about every 15 ms while
            // idle.
            if (lines.TryTake(out var line, 15))
            {
                // Text after '#' is dropped, so "wait 2 # settle" runs "wait 2".
                var command = line.Split('#')[0].Trim();
                if (command == "quit")
                    return;
                if (command.Length > 0)
                    Execute(command);
                // Resetting the clock after a command keeps the time the command took out of the
                // next frame's delta.
                last = clock.Elapsed.TotalSeconds;
            }
            else if (lines.IsCompleted)
                return;
            var now = clock.Elapsed.TotalSeconds;
            // The delta is capped at 0.1 s, so a 0.5 s stall advances the game by only 0.1 s; a
            // zero delta runs no frame.
            if (now - last > 0)
                EngineLoop.Frame((float)Math.Min(now - last, 0.1));
            last = now;
        }
    }

    private static void Execute(string command)
    {
        // Only non-empty commands reach here, so words[0] always exists.
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = words.Skip(1).ToArray();
        try
        {
            var output = Command(words[0], rest);
            if (!string.IsNullOrEmpty(output))
                Console.WriteLine(output);
        }
        catch (Exception error)
        {
            Console.WriteLine($"{words[0]}: {error.Message}");
        }
    }

    /// <summary>
    /// Each command maps to one GameHost call and returns the text to print; null or empty prints
    /// nothing. Arguments are positional, and a missing one throws, which Execute reports.
    /// </summary>
    private static string Command(string name, string[] args) => name switch
    {
        "wait" => Wait(F(args[0])),
        "players" => GameHost.Players(),
        "hud" => Hud(),
        "spawn" => Describe(GameHost.Spawn(args[0], new Vector3(F(args[1]), F(args[2]), F(args[3])),
            args.Length > 4 ? F(args[4]) : 0f, args.Contains("drip"))),
        "give" => Describe(GameHost.Give(PlayerAndRest(args, out var item), item)),
        "hold" => Describe(GameHost.Hold(string.Join(' ', args))),
        "eat" => Eat(args),
        "inspect" => GameHost.Inspect(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : null),
        "hurt" => $"HP {GameHost.Hurt(Named(string.Join(' ', args[..^1])), int.Parse(args[^1], CultureInfo.InvariantCulture))}",
        "die" => Die(args),
        "turn" => Done(() => GameHost.Turn(F(args[0])), $"heading {args[0]}"),
        "walk" => GameHost.Walk() is var (walk, sprint) ? $"walk {walk:0.00} m/s, sprint {sprint:0.00} m/s" : null,
        "bite" => $"time under water {GameHost.Bite(F(args[0])):0.00} s",
        "hook" => Hooked(GameHost.Hook(args[0])),
        "roll" => Roll(args),
        "select" => GameHost.Select(args[0] == "next"),
        "toggle" => GameHost.Toggle(),
        "shoot" => GameHost.Shoot(args.Length == 3 ? new Vector3(F(args[0]), F(args[1]), F(args[2])) : null),
        "projectiles" => GameHost.Projectiles(),
        "impact" => GameHost.Impact(args[0]),
        "swing" => GameHost.Swing(),
        "release" => GameHost.Release(),
        "friendlyfire" => Switch(args[0], GameHost.FriendlyFire, "friendly fire"),
        "oldmodel" => Switch(args[0], GameHost.OldModel, "old model"),
        "save" => GameHost.Save() is { } path ? $"saved {path}" : "no save selected",
        "new" => Done(() => GameHost.New(args[0]), $"new save {args[0]}"),
        "load" => GameHost.Load(args[0]) ? $"loaded {args[0]}" : $"no save {args[0]}",
        "delete" => GameHost.Delete() is { } deleted ? $"deleted {deleted}" : "no save selected",
        _ => $"unknown command {name}",
    };

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in every locale.
    /// </summary>
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Wait(float seconds)
    {
        GameHost.Wait(seconds);
        return null;
    }

    private static string Done(Action action, string text)
    {
        action();
        return text;
    }

    /// <summary>
    /// Only the exact word "on" enables. Anything else, "yes" for example, turns the setting off
    /// and reports off.
    /// </summary>
    private static string Switch(string value, Action<bool> set, string what)
    {
        set(value == "on");
        return $"{what} {(value == "on" ? "on" : "off")}";
    }

    // A leading word that names a player picks that player; the rest is the item name.
    private static Player PlayerAndRest(string[] args, out string rest)
    {
        // A single word is always the item name. With more words, the first is tried as a player:
        // "give Host apple" goes to Host, while "give red apple" falls back to FindPlayer(null)
        // with the item "red apple".
        var player = args.Length > 1 ? GameHost.FindPlayer(args[0]) : null;
        rest = string.Join(' ', player ? args[1..] : args);
        return player ? player : GameHost.FindPlayer(null);
    }

    private static string Eat(string[] args)
    {
        GameHost.Eat(args[0], F(args[1]), args.Contains("drip"));
        return $"ate {args[0]}";
    }

    private static string Die(string[] args)
    {
        // The name is rejoined from all words, so it may contain spaces.
        var player = Named(string.Join(' ', args));
        GameHost.Die(player);
        return $"{player.SteamName} died";
    }

    // A lone number is the winning slot; a player comes first.
    private static string Roll(string[] args)
    {
        // "roll 3" rolls with no player and slot 3, "roll Host" rolls for Host with -1, "roll Host
        // 3" rolls for Host with 3, and no arguments passes null and -1.
        var named = args.Length > 1 || args.Length == 1 && !int.TryParse(args[0], out _);
        var winner = args.Length > (named ? 1 : 0) ? int.Parse(args[^1], CultureInfo.InvariantCulture) : -1;
        return $"winning slot {GameHost.Roll(named ? Named(args[0]) : null, winner)}";
    }

    // The player by name, SteamID or ObjectId (none given: the local player); an unknown one is an error.
    private static Player Named(string key)
    {
        var player = GameHost.FindPlayer(key);
        return player ? player : throw new ArgumentException($"no player {key}");
    }

    private static string Describe(Item item) =>
        item ? $"#{item.ObjectId} {item.GetName()}" : "nothing";

    private static string Hooked(Creature creature) =>
        $"hooked #{creature.ObjectId} {creature.GetName()} weight roll {creature._syncedRandomWeight.Value:0.###}";

    // What the player sees: vitals, status icons, the held item, and the weapons shown on each body.
    private static string Hud()
    {
        var text = new StringBuilder();
        var player = Player.LocalPlayer;
        var vitals = player.Vitals;
        text.AppendLine($"HP {vitals.HP}/{vitals.MaxHP}  poison {(vitals.IsPoisoned ? "on" : "off")}  fire {(vitals.IsBurning ? "on" : "off")}");
        var ui = GameHost.VitalsUI;
        var hidden = 0;
        // Status icons are the siblings of the fire group under its parent. The fire and poison
        // groups themselves are skipped, and an icon whose alpha is 0 counts as hidden.
        foreach (Transform icon in Children(ui.FireGroup.transform.parent))
        {
            if (icon == ui.FireGroup.transform || icon == ui.PoisonGroup.transform)
                continue;
            var group = icon.GetComponent<CanvasGroup>();
            if (group.alpha <= 0f)
            {
                hidden++;
                continue;
            }
            // First throws if a shown icon has no child named "Percent", and Execute reports it.
            var fill = Children(icon).First(child => child.name == "Percent").GetComponent<Image>().fillAmount;
            text.AppendLine($"status {icon.name} shown fill {fill:0.00} x {((RectTransform)icon).anchoredPosition.x:0}");
        }
        text.AppendLine($"({hidden} status icons hidden)");
        text.AppendLine($"held {(player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing")}");
        foreach (var each in PlayerManager.Players.Where(each => each))
        {
            // The search includes inactive transforms, but only active "Visual" transforms with a
            // child are kept. The display name is cleaned, so "Sword Body Display(Clone)" becomes
            // "Sword".
            var shown = each.Body.LowerBody.GetComponentsInChildren<Transform>(true)
                .Where(root => root.name == "Visual" && root.gameObject.activeInHierarchy && root.childCount > 0)
                .Select(visual => $"{visual.GetChild(0).name.Replace(" Body Display", "").Replace("(Clone)", "")} as {visual.parent.name} on {visual.parent.parent.name}");
            // DefaultIfEmpty turns an empty list into "no weapons shown".
            text.AppendLine($"{each.SteamName}: {string.Join("; ", shown.DefaultIfEmpty("no weapons shown"))}");
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Copies the direct children into an array, in sibling order.
    /// </summary>
    private static Transform[] Children(Transform parent) =>
        Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToArray();
}
