/*
 * Checks that SaveGame upgrade state lives in a JSON sidecar beside the game's save, named after
 * the save, with a .backup copy after a later save. Start hosts a new save, registers an upgrade,
 * creates a SaveGame context and grants the upgrade to the host. It returns the sidecar path,
 * which the tests inspect or corrupt.
 */
using System;
using System.IO;
using UpgradeCore;
using Xunit;

namespace Tests;

public class UpgradePersistenceTests : UpgradeFixture
{
    /// <summary>A hosted game on a new save with one owned SaveGame upgrade of the host; returns the sidecar's path.</summary>
    private static string Start(string save, out UpgradeTarget target, out UpgradeDefinition upgrade)
    {
        target = UpgradeTarget.ForPlayer(Hosted.Start(save));
        upgrade = Upgrade("saved");
        Context(UpgradeLifetime.SaveGame);
        Assert.True(UpgradeApi.State.Grant(target, upgrade.Id));
        return Path.Combine(SaveSystem.SaveFolder, save + ".upgradecore.json");
    }

    [Fact]
    public void SaveWritesTheSidecarBesideTheSaveLoadReadsItNewStartsCleanDeleteRemovesIt()
    {
        var save = NewId("save").Replace('/', '-').Replace(':', '-');
        var sidecar = Start(save, out var target, out var upgrade);

        // GameHost.Save returns the save's path, and the sidecar sits in the same directory.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(GameHost.Save()), save + ".upgradecore.json"), sidecar);
        Assert.True(File.Exists(sidecar));
        GameHost.New(save + "-new");
        Assert.False(UpgradeApi.State.IsOwned(target, upgrade.Id));
        Assert.True(GameHost.Load(save));
        Assert.True(UpgradeApi.State.IsOwned(target, upgrade.Id));
        GameHost.Save();
        // Saving a second time keeps the previous sidecar as .backup.
        Assert.True(File.Exists(sidecar + ".backup"));
        // Starting a new game under the same name removes both files and the state.
        GameHost.New(save);
        Assert.False(File.Exists(sidecar) || File.Exists(sidecar + ".backup"));
        Assert.False(UpgradeApi.State.IsOwned(target, upgrade.Id));
        UpgradeApi.State.Grant(target, upgrade.Id);
        GameHost.Save();
        // Delete returns the deleted save's name and also removes the sidecar and the in-memory
        // state.
        Assert.Equal(save, GameHost.Delete());
        Assert.False(File.Exists(sidecar));
        Assert.False(UpgradeApi.State.IsOwned(target, upgrade.Id));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("schema 4")]
    [InlineData("no save name")]
    public void LoadFallsBackToTheBackupWhenTheSidecarIsUnreadableOfAnotherSchemaOrNamesNoSave(string fault)
    {
        var save = NewId("save").Replace('/', '-').Replace(':', '-');
        var sidecar = Start(save, out var target, out var upgrade);
        // After two saves the backup holds the upgrade enabled and the sidecar holds it disabled,
        // so the loaded values show which file was read.
        GameHost.Save();
        UpgradeApi.State.SetEnabled(target, upgrade.Id, false);
        GameHost.Save();
        void Break(string path)
        {
            var data = UpgradeSidecarCodec.Deserialize(File.ReadAllText(path));
            data.SchemaVersion = fault == "schema 0" ? 0 : fault == "schema 4" ? 4 : data.SchemaVersion;
            data.SaveName = fault == "no save name" ? " " : data.SaveName;
            File.WriteAllText(path, fault == "not json" ? "{ not json" : UpgradeSidecarCodec.Serialize(data));
        }

        // With only the sidecar broken, load falls back to the backup, where the upgrade is
        // enabled.
        Break(sidecar);
        Assert.True(GameHost.Load(save));
        Assert.True(UpgradeApi.State.IsEnabled(target, upgrade.Id));
        // With both files broken, load still succeeds but restores no upgrade.
        Break(sidecar + ".backup");
        Assert.True(GameHost.Load(save));
        Assert.False(UpgradeApi.State.IsOwned(target, upgrade.Id));
    }
}
