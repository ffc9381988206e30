using System;
using UnityEngine;
using UpgradeCore;

namespace Tests;

/// <summary>
/// Base of the UpgradeCore tests, which play the caller plug-in: the catalog and contexts are process-wide and
/// cannot be undone, so each test makes its own ids; the plug-ins are loaded first; afterwards the legacy context is active again.
/// </summary>
public abstract class UpgradeFixture : IDisposable
{
    protected UpgradeFixture() => Hosted.Load();

    protected static string NewId(string name) => $"Tests/{name}:{Guid.NewGuid():N}";

    protected static UpgradeDefinition Upgrade(string name, Func<UpgradeTarget, bool> compatible = null,
        params UpgradeScope[] scopes)
    {
        var definition = new UpgradeDefinition(NewId(name), name, scopes.Length == 0 ? [UpgradeScope.Player] : scopes,
            [1], Color.white, compatible, [name]);
        UpgradeApi.Register(definition);
        return definition;
    }

    /// <summary>Registers a context (optionally with MaxStacks for one upgrade) and activates it.</summary>
    protected static string Context(UpgradeLifetime lifetime, UpgradeDefinition upgrade = null, int maxStacks = 1)
    {
        var id = NewId("context");
        UpgradeApi.Contexts.Register(new UpgradeContextDefinition(id, lifetime));
        if (upgrade != null)
            UpgradeApi.Contexts.Configure(id, upgrade.Id, new UpgradeRules(maxStacks));
        UpgradeApi.Contexts.Activate(id);
        return id;
    }

    public void Dispose() => UpgradeApi.Contexts.Activate(UpgradeContexts.LegacyContextId);
}
