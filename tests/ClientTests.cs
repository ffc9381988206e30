/*
 * Tests the pure-client side against a host in another process. Each test starts a HostProcess and
 * joins it as Bob, then drives the local player through GameHost. It then polls with host.Until
 * until the replicated state shows up, and only then asserts. The upgrade test starts the host
 * with the provider context active and reads the host's save sidecar. It resets the save-game
 * state and the legacy context in finally, so tests that run later in this process start clean.
 */
using System.IO;
using System.Linq;
using StatusCore;
using UpgradeCore;
using Xunit;

namespace Tests;

/// <summary>The pure-client side of the jobs: the host runs in another process and this process joins it.</summary>
public class ClientTests
{
    private const string Slowness = "LanvoRo.FishEffects.Slowness";

    [Fact]
    public void StatusQueriesOnTheOwningPureClient()
    {
        using var host = new HostProcess();
        var bob = host.Join();
        GameHost.Eat("Blobfish", 0.9f);
        host.Until(_ => StatusApi.IsActive(bob, Slowness), "Slowness on the client");

        Assert.True(StatusApi.TryGet(bob, Slowness, out var snapshot));
        // Bob is the target and no source object is recorded (-1). The 30-second duration is
        // asserted exactly.
        Assert.Equal((bob.ObjectId, -1, 30f), (snapshot.TargetObjectId, snapshot.SourceObjectId, snapshot.Duration));
        // Remaining is checked as a range because time passes while waiting for replication.
        Assert.InRange(snapshot.Remaining, 25f, 30f);
        var alice = PlayerManager.Players.First(player => player != bob);
        // Alice is the host's player. The effect stays on the player who ate.
        Assert.False(StatusApi.IsActive(alice, Slowness));
    }

    [Fact]
    public void AgilityAndSlownessScaleTheClientsOwnMovement()
    {
        using var host = new HostProcess();
        var bob = host.Join();
        // This is the baseline, taken before any effect.
        var (walk, sprint) = GameHost.Walk();
        GameHost.Eat("Tuna", 0.8f);
        host.Until(_ => StatusApi.IsActive(bob, "LanvoRo.FishEffects.Agility"), "Agility on the client");
        var agile = GameHost.Walk();
        GameHost.Eat("Blobfish", 0.9f);
        host.Until(_ => StatusApi.IsActive(bob, Slowness), "Slowness on the client");
        var both = GameHost.Walk();

        // The precision of one decimal place absorbs per-frame noise in the measured speeds.
        Assert.Equal(walk * 1.15f, agile.Walk, 1);
        Assert.Equal(sprint * 1.15f, agile.Sprint, 1);
        // Both effects are active here, so the expected factor is their combined 0.92, not
        // Slowness alone.
        Assert.Equal(walk * 0.92f, both.Walk, 1);
        Assert.Equal(sprint * 0.92f, both.Sprint, 1);
    }

    [Fact]
    public void SnapshotRecordsReachThePureClientAndItsToggleReachesTheHostsSave()
    {
        using var host = new HostProcess(activateProvider: true);
        try
        {
            var bob = host.Join();
            var target = UpgradeTarget.ForPlayer(bob);
            // Waits for the host's start grant, made by the provider's Postfix, to reach the
            // client.
            host.Until(_ => UpgradeApi.State.IsOwned(target, Provider.ProviderPlugin.UpgradeId), "the client's record");

            Assert.Equal(Provider.ProviderPlugin.ContextId, UpgradeApi.Contexts.ActiveId);
            var record = Assert.Single(UpgradeApi.State.SaveGameSnapshot());
            // Stacks is 2 because the provider adds two stacks on start.
            Assert.Equal((bob.SteamID.ToString(), 2, true), (record.PlayerId, record.Stacks, record.Enabled));

            // The client's copy follows the server's answer, not its own request.
            Assert.True(UpgradeApi.State.SetEnabled(target, Provider.ProviderPlugin.UpgradeId, false));
            // Right after the request, the local copy is still enabled.
            Assert.True(UpgradeApi.State.IsEnabled(target, Provider.ProviderPlugin.UpgradeId));
            host.Until(_ => !UpgradeApi.State.IsEnabled(target, Provider.ProviderPlugin.UpgradeId), "the server's answer");

            // The host's first save holds its own player's start grant and the client's toggle.
            var save = host.Command("save").Single(line => line.StartsWith("saved "))["saved ".Length..];
            // The sidecar sits next to the save, with the extension swapped for .upgradecore.json.
            var saved = UpgradeSidecarCodec.Deserialize(File.ReadAllText(Path.ChangeExtension(save, ".upgradecore.json"))).Upgrades
                .ToDictionary(each => each.PlayerId, each => (each.Stacks, each.Enabled));
            // The host's own player received the same start grant.
            Assert.Equal((2, true), saved[Hosted.HostSteamId.ToString()]);
            Assert.Equal((2, false), saved[bob.SteamID.ToString()]);
        }
        finally
        {
            // Runs even when an assertion fails, so no later test inherits this save or context.
            UpgradeApi.State.ClearSaveGame();
            UpgradeApi.Contexts.Activate(UpgradeContexts.LegacyContextId);
        }
    }

    [Fact]
    public void ClientShotCarriesItsProfileToTheHost()
    {
        using var host = new HostProcess();
        var bob = host.Join();
        host.Command("give Bob Pistol");
        // The `item &&` guard skips destroyed or null entries.
        host.Until(_ => bob.Inventory._items.Values.Any(item => item && item.GetName() == "Pistol"), "the pistol");
        GameHost.Hold("Pistol");
        host.Until(_ => bob.Holding.HeldItem, "the held pistol");
        var pistol = bob.Inventory._items.Values.First(item => item && item.GetName() == "Pistol");
        UpgradeApi.State.Grant(UpgradeTarget.ForItemModel(bob, pistol), "LanvoRo.ExoticUpgrades/slow-mo-bullets");
        GameHost.Shoot();

        var line = "";
        // Polls the host's projectile listing until a remote bullet owned by Bob appears, and
        // keeps that line.
        host.Until(_ => (line = host.Command("projectiles").FirstOrDefault(l => l.Contains("Bob Bullet remote"))) != null,
            "the shot on the host");
        // Only the z velocity, 12.00, is pinned, since the x and y components are free.
        Assert.Matches(@"vel \([-\d.]+, [-\d.]+, 12\.00\)", line);
    }
}
