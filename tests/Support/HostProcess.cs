using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// <summary>
/// The start as a host in another process (the example, with the provider plug-in put into its plug-in folder);
/// this test process then joins it as a pure client. Waiting pumps this process's frames.
/// </summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    public int Port { get; }

    public HostProcess(bool activateProvider = false)
    {
        var folder = Path.Combine(Hosted.DataDir, "host-" + Guid.NewGuid().ToString("N"));
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin", configuration, "net10.0"));
        var plugins = Path.Combine(folder, "plugins");
        Directory.CreateDirectory(plugins);
        foreach (var file in Directory.GetFiles(build))
            File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Provider.dll"), Path.Combine(plugins, "Provider.dll"));
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", "Tests.Provider.cfg"),
            $"[Provider]\nActivateOnStart = {activateProvider.ToString().ToLowerInvariant()}\n");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(plugins, "Example.dll")}\" host --port {Port} --data \"{folder}\" --name Alice")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, line) => { if (line.Data != null) lock (_lines) _lines.Add(line.Data); };
        _process.BeginOutputReadLine();
        Until(lines => lines.Any(line => line.StartsWith("Hosting")), "the host to start");
    }

    /// <summary>Joins the host from this process and waits until the local player has arrived.</summary>
    public Player Join()
    {
        Hosted.Load();
        GameHost.StartClient(new GameOptions { Port = Port, DataDir = Hosted.DataDir, Name = "Bob", SteamId = 76561190000000002UL });
        Until(_ => Player.LocalPlayer, "the client's player");
        GameHost.Wait(0.5f);
        return Player.LocalPlayer;
    }

    /// <summary>Sends a command to the host and returns the lines it prints until the host has answered a marker.</summary>
    public List<string> Command(string command)
    {
        var marker = "unknown command mark" + Guid.NewGuid().ToString("N");
        int from;
        lock (_lines) from = _lines.Count;
        _process.StandardInput.WriteLine(command);
        _process.StandardInput.WriteLine(marker["unknown command ".Length..]);
        Until(lines => lines.Skip(from).Any(line => line.Contains(marker)), command);
        lock (_lines) return _lines.Skip(from).TakeWhile(line => !line.Contains(marker)).ToList();
    }

    public void Until(Func<List<string>, bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            List<string> lines;
            lock (_lines)
                lines = _lines.ToList();
            if (done(lines))
                return;
            if (clock.Elapsed > TimeSpan.FromSeconds(30) || _process.HasExited)
                throw new TimeoutException($"Waiting for {what}; host printed:\n{string.Join("\n", lines)}");
            // Frames here keep pace with the host's real time.
            System.Threading.Thread.Sleep(20);
            if (GameHost.IsRunning)
                GameHost.Wait(0.02f);
        }
    }

    public void Dispose()
    {
        GameHost.Stop();
        if (!_process.HasExited)
        {
            _process.StandardInput.WriteLine("quit");
            if (!_process.WaitForExit(5000))
                _process.Kill();
        }
        _process.Dispose();
    }
}
