/*
 * Checks the upgrade catalog and per-context rules: registering definitions, filtering them with
 * CompatibleWith, and configuring a context's parameter values and triggers. Tunable builds a
 * pistol-only ItemModel upgrade whose description prints its damage parameter, so the description
 * text shows which value the given context supplies. Contexts come from the fixture's Context
 * helper, which also makes the new context active, as the first test asserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UpgradeCore;
using Xunit;

namespace Tests;

public class UpgradeCatalogTests : UpgradeFixture
{
    /// <summary>
    /// Damage defaults to 2 and, per the bounds test, accepts 0 through 10. The upgrade is tagged
    /// Shop, declares the OnHit trigger, and accepts only items named Pistol.
    /// </summary>
    private static UpgradeDefinition Tunable(string name) => Register(new UpgradeDefinition(NewId(name), name,
        UpgradeScope.ItemModel, [1], Color.white, "abstract", values => $"damage {values["damage"]}",
        target => target.Item.name == "Pistol", ["Shop"], ["OnHit"], [new UpgradeParameterDefinition("damage", 2, 0, 10)]));

    /// <summary>
    /// Returns the definition so callers can register and keep it in one expression.
    /// </summary>
    private static UpgradeDefinition Register(UpgradeDefinition definition)
    {
        UpgradeApi.Register(definition);
        return definition;
    }

    [Fact]
    public void CallerRegistersUpgradeAndContextAndTheCatalogAndDescriptionFollowTheContextRules()
    {
        var player = Hosted.Start();
        var upgrade = Tunable("tunable");
        var context = Context(UpgradeLifetime.SaveGame);
        // The rule sets damage to 7 and names the trigger in lower case, which Configure accepts.
        UpgradeApi.Contexts.Configure(context, upgrade.Id, new UpgradeRules(2, [new("damage", 7f)], ["onhit"]));

        var pistol = UpgradeTarget.ForItemModel(player, GameInfo.IDToItem(1));
        // The tag query ignores case, since Shop matches shop. Item 1 passes the Pistol check and
        // item 2 does not.
        Assert.Contains(upgrade, UpgradeApi.Catalog.CompatibleWith(pistol, "shop"));
        Assert.DoesNotContain(upgrade, UpgradeApi.Catalog.CompatibleWith(UpgradeTarget.ForItemModel(player, GameInfo.IDToItem(2))));
        Assert.Equal(context, UpgradeApi.Contexts.ActiveId);
        // The active context's rule gives damage 7, while the legacy context falls back to the
        // default of 2.
        Assert.Equal("damage 7", upgrade.GetDetailedDescription(context));
        Assert.Equal("damage 2", upgrade.GetDetailedDescription(UpgradeContexts.LegacyContextId));
        Assert.Throws<InvalidOperationException>(() => UpgradeApi.Register(upgrade));
        // The failed second Register leaves exactly one catalog entry with this id.
        Assert.Single(UpgradeApi.Catalog.All, definition => definition.Id == upgrade.Id);
    }

    [Fact]
    public void CompatibleWithFiltersByScopeTagAndCallbackLazilyInRegistrationOrder()
    {
        var target = UpgradeTarget.ForPlayer(7);
        var tag = NewId("tag");
        // Both queries are built before any of the five definitions exist, yet see them later, so
        // CompatibleWith is evaluated when enumerated. The upper-cased tag also shows that tag
        // matching ignores case.
        var byTag = UpgradeApi.Catalog.CompatibleWith(target, tag.ToUpperInvariant());
        var any = UpgradeApi.Catalog.CompatibleWith(target);
        UpgradeDefinition Add(string name, UpgradeScope scope, Func<UpgradeTarget, bool> compatible = null, string tagged = null)
            => Register(new UpgradeDefinition(NewId(name), name, scope, [1], Color.white, compatible, [tagged ?? tag]));

        var second = Add("second", UpgradeScope.Player);
        var item = Add("item", UpgradeScope.ItemModel);
        var refused = Add("refused", UpgradeScope.Player, t => t.PlayerId != 7);
        var untagged = Add("untagged", UpgradeScope.Player, t => t.PlayerId == 7, "other");
        var third = Add("third", UpgradeScope.Player, t => t.PlayerId == 7);

        UpgradeDefinition[] mine = [second, item, refused, untagged, third];
        // Only Player-scope definitions with the tag whose callback accepts player 7 pass, and a
        // null callback counts as accepting. The results come in registration order.
        Assert.Equal([second, third], byTag.ToList());
        // Without a tag, untagged also passes. Filtering by mine drops definitions registered by
        // other tests.
        Assert.Equal([second, untagged, third], any.Where(mine.Contains).ToList());
    }

    [Fact]
    public void ConfigureRejectsUnknownIdsParametersOutOfBoundsAndUnsupportedTriggers()
    {
        var upgrade = Tunable("bounded");
        var context = Context(UpgradeLifetime.Global);
        void Rules(string contextId, string upgradeId, float damage = 5, string trigger = "OnHit", string parameter = "damage")
            => UpgradeApi.Contexts.Configure(contextId, upgradeId, new UpgradeRules(1, [new(parameter, damage)], [trigger]));

        Assert.Throws<KeyNotFoundException>(() => Rules("Tests/none", upgrade.Id));
        Assert.Throws<KeyNotFoundException>(() => Rules(context, "Tests/none"));
        // Parameter names are case-sensitive, so Damage is unknown.
        Assert.Throws<KeyNotFoundException>(() => Rules(context, upgrade.Id, parameter: "Damage"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules(context, upgrade.Id, 10.5f));
        // 10.5 is above the upper bound of 10, and NaN fails the range check too.
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules(context, upgrade.Id, float.NaN));
        // OnKill is not among the definition's triggers.
        Assert.Throws<InvalidOperationException>(() => Rules(context, upgrade.Id, trigger: "OnKill"));
        // None of the refused calls changed the context, so the default still shows.
        Assert.Equal("damage 2", upgrade.GetDetailedDescription(context));
        Rules(context, upgrade.Id, 10);
        // Both bounds are inclusive, and trigger names ignore case (ONHIT). The last accepted call
        // wins, giving damage 0.
        Rules(context, upgrade.Id, 0, "ONHIT");
        Assert.Equal("damage 0", upgrade.GetDetailedDescription(context));
        // Activating an unknown context throws and keeps the current one active.
        Assert.Throws<KeyNotFoundException>(() => UpgradeApi.Contexts.Activate("Tests/none"));
        Assert.Equal(context, UpgradeApi.Contexts.ActiveId);
    }
}
