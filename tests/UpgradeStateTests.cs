/*
 * Checks UpgradeState: where ownership and enabled flags are kept, how stacks grow and cap, when
 * events fire, and how SaveGame records are replaced or cleared. State not in a SaveGame context
 * goes to the plugin's BepInEx config file under a section per player, scope and subject. SaveGame
 * state becomes UpgradeStateRecord entries read through SaveGameSnapshot. Tests subscribe to
 * Granted or EnabledChanged and unsubscribe in finally, because State is the shared UpgradeApi
 * instance and a leftover handler would record later tests' events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UpgradeCore;
using Xunit;

namespace Tests;

public class UpgradeStateTests : UpgradeFixture
{
    private static readonly UpgradeState State = UpgradeApi.State;

    /// <summary>
    /// Single with a predicate throws unless exactly one record has this upgrade id, so each lookup
    /// also rules out duplicates.
    /// </summary>
    private static UpgradeStateRecord Record(UpgradeDefinition upgrade) =>
        Assert.Single(State.SaveGameSnapshot(), record => record.UpgradeId == upgrade.Id);

    [Fact]
    public void GlobalStateLivesInTheConfigFileAndSaveGameStateInRecordsOfTheActiveContext()
    {
        var player = Hosted.Start();
        var upgrade = Upgrade("state");
        var target = UpgradeTarget.ForPlayer(player);
        var events = new List<string>();
        Action<UpgradeTarget, UpgradeDefinition> granted = (_, d) => events.Add(d == upgrade ? "granted" : "other");
        Action<UpgradeTarget, UpgradeDefinition, bool> changed = (_, d, on) => events.Add(d == upgrade ? $"{on}" : "other");
        State.Granted += granted;
        State.EnabledChanged += changed;
        try
        {
            // With no SaveGame context yet, the grant and toggle are written to the config file.
            // Toggle returns true because it flips enabled from true to false.
            Assert.True(State.Grant(target, upgrade.Id));
            Assert.True(State.Toggle(target, upgrade.Id));
            // A separate view of the file, not saving back, reads what State wrote.
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), false) { SaveOnConfigSet = false };
            var section = $"Player.{player.SteamID}.Player.self";
            Assert.True(config.Bind(section, UpgradeState.ConfigKey(upgrade.Id) + ".Owned", false).Value);
            Assert.False(config.Bind(section, UpgradeState.ConfigKey(upgrade.Id) + ".Enabled", true).Value);

            // Inside the new SaveGame context, the ownership kept in the config is not visible.
            var context = Context(UpgradeLifetime.SaveGame, upgrade, 3);
            Assert.False(State.IsOwned(target, upgrade.Id));
            Assert.True(State.Grant(target, upgrade.Id));
            // The upgrade is already owned, and adding 5 to the 1 stack is capped at the context's
            // maximum of 3, as the record shows.
            Assert.True(State.AddStacks(context, target, upgrade.Id, 5));
            Assert.True(State.Toggle(target, upgrade.Id));
            var record = Record(upgrade);
            // Player scope is stored as byte 0, and the player is recorded by SteamID text.
            Assert.Equal((context, player.SteamID.ToString(), (byte)0, "self", 3, false),
                (record.ContextId, record.PlayerId, record.Scope, record.SubjectId, record.Stacks, record.Enabled));

            // Back in the legacy context, the config state is visible again: owned and disabled.
            UpgradeApi.Contexts.Activate(UpgradeContexts.LegacyContextId);
            Assert.True(State.IsOwned(target, upgrade.Id));
            Assert.False(State.IsEnabled(target, upgrade.Id));
            // The order is grant, toggle, SaveGame grant, AddStacks (which also raises Granted),
            // then the SaveGame toggle.
            Assert.Equal(["granted", "False", "granted", "granted", "False"], events);
        }
        finally
        {
            State.Granted -= granted;
            State.EnabledChanged -= changed;
        }
    }

    [Fact]
    public void AddStacksGrowsUpToMaxStacksAndThrowsForUnknownContextUpgradeOrIncompatibleTarget()
    {
        var capped = Upgrade("capped");
        var single = Upgrade("single");
        var itemOnly = Upgrade("item", null, UpgradeScope.ItemModel);
        var refused = Upgrade("refused", t => t.PlayerId != 7);
        var context = Context(UpgradeLifetime.SaveGame, capped, 3);
        var target = UpgradeTarget.ForPlayer(7);
        int grants = 0;
        Action<UpgradeTarget, UpgradeDefinition> granted = (_, d) => grants += d == capped ? 1 : 0;
        State.Granted += granted;
        try
        {
            // With a maximum of 3, adding 2 and then 5 ends at 3, and any further add returns
            // false.
            Assert.True(State.AddStacks(context, target, capped.Id, 2));
            Assert.True(State.AddStacks(context, target, capped.Id, 5));
            Assert.False(State.AddStacks(context, target, capped.Id, 1));
            Assert.Equal(3, Record(capped).Stacks);
            // Zero stacks are refused. Single has no rule in this context, so 4 is capped at 1.
            Assert.False(State.AddStacks(context, target, single.Id, 0));
            Assert.True(State.AddStacks(context, target, single.Id, 4));
            Assert.Equal(1, Record(single).Stacks);

            var global = Context(UpgradeLifetime.Global);
            // In the global context 3 stacks are accepted and a further one is refused.
            Assert.True(State.AddStacks(global, target, capped.Id, 3));
            Assert.False(State.AddStacks(global, target, capped.Id, 1));
            Assert.True(State.IsOwned(target, capped.Id));
            // Granted fired once per successful AddStacks call (2, 5 and the global 3), not per
            // stack and not for refused calls.
            Assert.Equal(3, grants);
        }
        finally
        {
            State.Granted -= granted;
        }
        // Unknown context and unknown upgrade throw KeyNotFoundException. A scope mismatch and a
        // callback rejecting player 7 throw InvalidOperationException.
        Assert.Throws<KeyNotFoundException>(() => State.AddStacks("Tests/none", target, capped.Id, 1));
        Assert.Throws<KeyNotFoundException>(() => State.AddStacks(context, target, "Tests/none", 1));
        Assert.Throws<InvalidOperationException>(() => State.AddStacks(context, target, itemOnly.Id, 1));
        Assert.Throws<InvalidOperationException>(() => State.AddStacks(context, target, refused.Id, 1));
    }

    [Theory]
    [InlineData(UpgradeLifetime.Global)]
    [InlineData(UpgradeLifetime.SaveGame)]
    public void OnlyAnOwnedUpgradeChangesEnabledAndOnlyToANewValue(UpgradeLifetime lifetime)
    {
        var upgrade = Upgrade("enabled");
        var context = Context(lifetime);
        var target = UpgradeTarget.ForPlayer(8);
        var changes = new List<bool>();
        Action<UpgradeTarget, UpgradeDefinition, bool> changed = (_, d, on) => { if (d == upgrade) changes.Add(on); };
        State.EnabledChanged += changed;
        try
        {
            // Before ownership, SetEnabled and Toggle both return false and the upgrade reads as
            // disabled.
            Assert.False(State.SetEnabled(target, upgrade.Id, false));
            Assert.False(State.Toggle(target, upgrade.Id));
            Assert.False(State.IsEnabled(target, upgrade.Id));
            // Grant succeeds only once, and a new grant starts enabled.
            Assert.True(State.Grant(target, upgrade.Id));
            Assert.False(State.Grant(target, upgrade.Id));
            Assert.True(State.IsEnabled(target, upgrade.Id));
            // Setting the current value returns false and raises no event, with or without the
            // explicit context.
            Assert.False(State.SetEnabled(context, target, upgrade.Id, true));
            Assert.True(State.SetEnabled(context, target, upgrade.Id, false));
            Assert.False(State.SetEnabled(target, upgrade.Id, false));
            Assert.True(State.Toggle(target, upgrade.Id));
            Assert.True(State.IsEnabled(target, upgrade.Id));
            // Only the two real changes (off, then back on by Toggle) raised EnabledChanged.
            Assert.Equal([false, true], changes);
        }
        finally
        {
            State.EnabledChanged -= changed;
        }
    }

    [Fact]
    public void ApplyRemoteStoresAsSentLoadReplacesAndClearDrops()
    {
        var upgrade = Upgrade("records");
        var context = Context(UpgradeLifetime.SaveGame, upgrade, 2);
        var target = UpgradeTarget.ForPlayer(9);
        State.Grant(target, upgrade.Id);
        // This snapshot record keeps the values read here (1 stack, set to disabled below). It
        // does not pick up the 5 stacks ApplyRemote writes next.
        var copy = Record(upgrade);
        copy.Enabled = false;

        var remote = new UpgradeStateRecord
        {
            ContextId = context, PlayerId = "9", SubjectId = "self", UpgradeId = upgrade.Id, Stacks = 5, Enabled = true
        };
        // ApplyRemote stores 5 stacks as sent, above the context maximum of 2.
        State.ApplyRemote(remote);
        Assert.Equal(5, Record(upgrade).Stacks);

        // LoadSaveGame replaces every record with the given list, bringing back 1 stack and
        // disabled.
        State.LoadSaveGame([copy]);
        var loaded = Assert.Single(State.SaveGameSnapshot());
        Assert.Equal((1, false), (loaded.Stacks, loaded.Enabled));
        Assert.True(State.IsOwned(target, upgrade.Id));
        Assert.False(State.IsEnabled(target, upgrade.Id));
        // ClearSaveGame drops all records, so ownership is gone too.
        State.ClearSaveGame();
        Assert.Empty(State.SaveGameSnapshot());
        Assert.False(State.IsOwned(target, upgrade.Id));
    }
}
