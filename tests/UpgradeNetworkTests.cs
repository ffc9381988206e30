/*
 * Drives upgrade networking in a hosted game whose local client also receives the server's
 * broadcasts. It covers records sent on change, snapshot replies, and toggle and legacy-import
 * requests checked by the server. Each request helper broadcasts and then waits 0.1 s so the
 * server handles it before the next assertion. The received list keeps arrival order, so the final
 * assertion fixes the exact sequence of snapshot starts and record updates.
 */
using System.Collections.Generic;
using FishNet;
using UpgradeCore;
using Xunit;

namespace Tests;

public class UpgradeNetworkTests : UpgradeFixture
{
    [Fact]
    public void ServerSendsRecordChangesToTheOwnerAnswersSnapshotsAndChecksToggleRequests()
    {
        var player = Hosted.Start();
        GameHost.Wait(0.1f);
        var upgrade = Upgrade("networked");
        var stale = Context(UpgradeLifetime.SaveGame);
        var context = Context(UpgradeLifetime.SaveGame, upgrade, 2);
        var target = UpgradeTarget.ForPlayer(player);
        var received = new List<string>();
        var client = InstanceFinder.ClientManager;
        client.RegisterBroadcast<UpgradeSnapshotStartBroadcast>((message, _) => received.Add(message.ActiveContextId));
        client.RegisterBroadcast<UpgradeRecordBroadcast>((message, _) =>
        {
            var record = message.Record;
            // Player 5's records would show as other. None appear in the expected list, so records
            // reach only their owner.
            var owner = record.PlayerId != player.SteamID.ToString() ? "other" : record.ContextId == stale ? "stale" : "active";
            if (record.UpgradeId == upgrade.Id)
                received.Add($"{owner} {record.Stacks} {record.Enabled}");
        });
        void Request(int objectId, string contextId, UpgradeScope scope, string subject, bool enabled)
        {
            client.Broadcast(new SetUpgradeEnabledBroadcast(objectId, contextId, (byte)scope, subject, upgrade.Id, enabled));
            GameHost.Wait(0.1f);
        }

        // The stale context also gets a record, and both contexts' records reach the client on
        // change and again in the snapshot.
        UpgradeApi.State.AddStacks(stale, target, upgrade.Id, 1);
        UpgradeApi.State.AddStacks(context, target, upgrade.Id, 1);
        UpgradeApi.State.AddStacks(context, UpgradeTarget.ForPlayer(5), upgrade.Id, 1);
        GameHost.Wait(0.1f);
        // The snapshot start carries the active context id, which is why context appears between
        // the two pairs of records.
        UpgradeNetwork.RequestSnapshot();
        GameHost.Wait(0.1f);
        // A wrong object id, a non-active context, and ItemModel scope with an unknown subject are
        // each refused. Enabled stays true and no record arrives.
        Request(player.ObjectId + 100, context, UpgradeScope.Player, "self", false);
        Request(player.ObjectId, stale, UpgradeScope.Player, "self", false);
        Request(player.ObjectId, context, UpgradeScope.ItemModel, "none", false);
        Assert.True(UpgradeApi.State.IsEnabled(target, upgrade.Id));
        // The one valid request disables the upgrade and sends the owner "active 1 False".
        Request(player.ObjectId, context, UpgradeScope.Player, "self", false);
        Assert.False(UpgradeApi.State.IsEnabled(target, upgrade.Id));
        // Toggling player 5's upgrade through this player is refused, so it stays enabled below.
        // The request after it re-enables the host's own upgrade.
        UpgradeNetwork.RequestSetEnabled(context, player, UpgradeTarget.ForPlayer(5), upgrade.Id, false);
        UpgradeNetwork.RequestSetEnabled(context, player, target, upgrade.Id, true);
        GameHost.Wait(0.1f);
        Assert.True(UpgradeApi.State.IsEnabled(UpgradeTarget.ForPlayer(5), upgrade.Id));
        Assert.Equal(["stale 1 True", "active 1 True", context, "stale 1 True", "active 1 True", "active 1 False", "active 1 True"],
            received);
    }

    [Fact]
    public void LegacyImportIsAppliedOnlyForPlayersInTheLoadedSaveAndOnlyOnce()
    {
        // Slashes and colons are replaced so the id can name a save file.
        var save = NewId("legacy").Replace('/', '-').Replace(':', '-');
        var player = Hosted.Start(save);
        GameHost.Wait(0.1f);
        var pistolOnly = Upgrade("legacy", t => t.Item.name == "Pistol", UpgradeScope.ItemModel);
        var later = Upgrade("later", null, UpgradeScope.ItemModel);
        Context(UpgradeLifetime.SaveGame);
        var pistol = UpgradeTarget.ForItemModel(player, GameInfo.IDToItem(1));
        void Import(LegacyUpgrade[] upgrades)
        {
            UpgradeNetwork.RequestLegacyImport(player, upgrades);
            GameHost.Wait(0.1f);
        }

        // In this first save an import changes nothing, even after a save and reload.
        Import([new(1, later.Id, true)]);
        Assert.False(UpgradeApi.State.IsOwned(pistol, later.Id));
        GameHost.Save();
        Assert.True(GameHost.Load(save));
        Import([new(1, later.Id, true)]);
        Assert.False(UpgradeApi.State.IsOwned(pistol, later.Id));

        // A save created through GameHost.New, saved and loaded, does accept the import.
        GameHost.New(save + "-listed");
        GameHost.Save();
        Assert.True(GameHost.Load(save + "-listed"));
        // Of the four entries only the first yields a record. Item 2 fails the Pistol check,
        // Tests/none is unknown, and item 200 produces nothing.
        Import([new(1, pistolOnly.Id, false), new(2, pistolOnly.Id, true), new(1, "Tests/none", true), new(200, later.Id, true)]);
        var record = Assert.Single(UpgradeApi.State.SaveGameSnapshot());
        Assert.Equal((pistolOnly.Id, "1", 1, false), (record.UpgradeId, record.SubjectId, record.Stacks, record.Enabled));
        // A second import into the same save is refused.
        Import([new(1, later.Id, true)]);
        Assert.False(UpgradeApi.State.IsOwned(pistol, later.Id));
    }
}
