/*
 * Checks that the six plugins sharing the id prefix load, that status UI and status core come
 * before the plugins that depend on them, and that the catalogs get filled. The counts are 7
 * statuses including Bleeding, 10 exotic upgrades, and 6 "is loaded" log lines.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace Tests;

public class LoadingTests
{
    [Fact]
    public void SixPluginsLoadInDependencyOrderAndFillTheCatalogs()
    {
        Hosted.Start();
        var order = Chainloader.PluginInfos.Keys.ToList();
        Assert.Equal(6, order.Count(id => id.StartsWith("LanvoRo.")));
        Assert.True(order.IndexOf("LanvoRo.NativeStatusUI") < order.IndexOf("LanvoRo.StatusCore"));
        Assert.True(order.IndexOf("LanvoRo.StatusCore") < order.IndexOf("LanvoRo.FishEffects"));
        Assert.True(order.IndexOf("LanvoRo.UpgradeCore") < order.IndexOf("LanvoRo.ExoticUpgrades"));
        Assert.True(order.IndexOf("LanvoRo.StatusCore") < order.IndexOf("LanvoRo.ExoticUpgrades"));
        // Statuses whose id starts with Tests. are registered by other tests, so they are left out
        // of the count.
        Assert.Equal(7, StatusCore.StatusApi.Catalog.Count(status => !status.Id.StartsWith("Tests.")));
        Assert.Contains(StatusCore.StatusApi.Catalog, status => status.DisplayName == "Bleeding");
        Assert.Equal(10, UpgradeCore.UpgradeApi.Catalog.All.Count(upgrade => upgrade.Id.StartsWith("LanvoRo.ExoticUpgrades/")));
        Assert.Equal(6, Hosted.Log.Count(line => line.Contains("is loaded")));
    }
}
