/*
 * Exercises the status system in a hosted game. Each test starts a player, applies statuses,
 * advances game time with GameHost.Wait, and then checks three things: the callback log, the
 * icon's CanvasGroup alpha, and StatusApi queries. The two probe statuses stay registered for the
 * whole process. Their callbacks append to the shared Calls list, and Start clears that list so
 * each test reads only its own callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StatusCore;
using UnityEngine;
using Xunit;

namespace Tests;

public class StatusTests
{
    private const string Probe = "Tests.Probe";
    private const string KeepProbe = "Tests.KeepOnDeath";
    /// <summary>
    /// Shared by both probes' callbacks. Entries are "Applied", "tick", or the removal reason's
    /// ToString text.
    /// </summary>
    private static readonly List<string> Calls = new();
    /// <summary>
    /// Set before registering so later tests skip it; the last test shows that a second Register
    /// with the same id throws.
    /// </summary>
    private static bool _registered;

    // Two test statuses (1 s ticks) that record their callbacks; registered once per process.
    private static Player Start()
    {
        var player = Hosted.Start();
        if (!_registered)
        {
            _registered = true;
            // The boolean picks removal on death: Probe is removed when the player dies, KeepProbe
            // is not, as the death theory checks.
            foreach (var (id, removeOnDeath) in new[] { (Probe, true), (KeepProbe, false) })
                StatusApi.Register(new StatusDefinition(id, id, Png(), Color.white, 1f, _ => Calls.Add("Applied"),
                    _ => Calls.Add("tick"), (_, reason) => Calls.Add(reason.ToString()), removeOnDeath));
        }
        // Cleared after registration, so Calls holds only this test's callbacks.
        Calls.Clear();
        return player;
    }

    /// <summary>
    /// Reads an embedded PNG from the FishEffects assembly to use as the icon bytes of test
    /// statuses.
    /// </summary>
    internal static byte[] Png()
    {
        using var stream = typeof(FishEffects.Plugin).Assembly.GetManifestResourceStream("FishEffects.clover.png");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static Transform Icon(string id)
    {
        var parent = GameHost.VitalsUI.FireGroup.transform.parent;
        // Single throws if the icon is missing or appears twice under the fire group's parent, so
        // every lookup also checks for exactly one icon per id.
        return Enumerable.Range(0, parent.childCount).Select(parent.GetChild).Single(t => t.name == id);
    }

    private static float IconAlpha(string id) => Icon(id).GetComponent<CanvasGroup>().alpha;

    [Fact]
    public void AppliedStatusTicksEverySecondRestartsOnReapplyAndNotifiesTheOwnerAtExpiryAndRemoval()
    {
        var player = Start();
        // Three seconds with 1 s ticks: at 2.5 s the log holds Applied plus ticks at 1 s and 2 s,
        // and the icon is shown (alpha 1).
        StatusApi.Apply(player, Probe, 3f);
        GameHost.Wait(2.5f);
        Assert.Equal(["Applied", "tick", "tick"], Calls);
        Assert.Equal(1f, IconAlpha(Probe));

        // Reapplying restarts the timer and fires Applied again. It is still active at 2.2 s, and
        // by 3.2 s it has ticked twice more and expired, hiding the icon.
        StatusApi.Apply(player, Probe, 2.9f);
        GameHost.Wait(2.2f);
        Assert.True(StatusApi.IsActive(player, Probe));
        Assert.Equal(1f, IconAlpha(Probe));
        GameHost.Wait(1f);
        Assert.Equal(["Applied", "tick", "tick", "Applied", "tick", "tick", "Expired"], Calls);
        Assert.Equal(0f, IconAlpha(Probe));

        StatusApi.Apply(player, Probe, 10f);
        GameHost.Wait(0.1f);
        // Remove returns true only while the status is active; the final Remove returns false
        // because it is already gone.
        Assert.True(StatusApi.Remove(player, Probe));
        GameHost.Wait(0.1f);
        Assert.Equal("Removed", Calls.Last());
        Assert.Equal(0f, IconAlpha(Probe));
        Assert.False(StatusApi.Remove(player, Probe));
    }

    /// <summary>
    /// Death and despawn report TargetUnavailable and stopping the host reports SessionEnded; the
    /// kept probe survives death, so Applied stays its last callback.
    /// </summary>
    [Theory]
    [InlineData(Probe, "die", "TargetUnavailable")]
    [InlineData(Probe, "despawn", "TargetUnavailable")]
    [InlineData(Probe, "stop", "SessionEnded")]
    [InlineData(KeepProbe, "die", null)]
    public void StatusEndsWithItsRemovalReasonOrSurvivesDeathWhenKept(string id, string end, string reason)
    {
        var player = Start();
        StatusApi.Apply(player, id, 10f);
        if (end == "die")
            GameHost.Die(player);
        else if (end == "despawn")
            GameNet.Despawn(player);
        else
            GameHost.Stop();
        // After Stop no time can pass; in the other cases one short wait lets the removal be
        // processed.
        if (GameHost.IsRunning)
            GameHost.Wait(0.1f);
        if (end == "die")
            Assert.Equal(reason == null ? 1f : 0f, IconAlpha(id));
        Assert.Equal(reason ?? "Applied", Calls.Last());
        Assert.Equal(reason == null, StatusApi.IsActive(player, id));
    }

    [Fact]
    public void ServerQueriesReportTheActiveStatusAndDropOneWhoseTargetDied()
    {
        var player = Start();
        var resistance = FishEffects.EffectNetwork.StatusId(FishEffects.TimedEffect.Resistance);
        Assert.False(StatusApi.IsActive(player, resistance));
        // Eating the pufferfish grants Resistance with a 50 s duration, so after 10 s about 40 s
        // remain.
        GameHost.Eat("Pufferfish", 0.8f);
        GameHost.Wait(10f);
        Assert.True(StatusApi.TryGet(player, resistance, out var snapshot));
        // A status from eating carries source -1, while one applied with source: player records
        // that player's object id.
        Assert.Equal((player.ObjectId, -1, 50f), (snapshot.TargetObjectId, snapshot.SourceObjectId, snapshot.Duration));
        Assert.InRange(snapshot.Remaining, 39.95f, 40.05f);
        StatusApi.Apply(player, Probe, 5f, source: player);
        Assert.True(StatusApi.TryGet(player, Probe, out snapshot));
        Assert.Equal(player.ObjectId, snapshot.SourceObjectId);
        // An unregistered id reports inactive instead of throwing, unlike Apply below.
        Assert.False(StatusApi.IsActive(player, "Tests.Unregistered"));

        // Resistance is checked right after death, while Probe is checked only after a short wait.
        GameHost.Die(player);
        Assert.False(StatusApi.IsActive(player, resistance));
        GameHost.Wait(0.05f);
        Assert.False(StatusApi.TryGet(player, Probe, out _));
    }

    [Fact]
    public void RegisterAndApplyRefuseFaultsWithoutChangingTheCatalog()
    {
        var player = Start();
        var count = StatusApi.Catalog.Count;
        // A duplicate id throws and leaves the catalog count unchanged.
        Assert.Throws<InvalidOperationException>(() => StatusApi.Register(new StatusDefinition(Probe, "Again", Png(), Color.white)));
        Assert.Equal(count, StatusApi.Catalog.Count);
        Assert.Throws<KeyNotFoundException>(() => StatusApi.Apply(player, "Tests.Unregistered", 5f));
        // A zero duration is out of range. The wait that follows confirms neither failed call
        // applied anything or ran a callback.
        Assert.Throws<ArgumentOutOfRangeException>(() => StatusApi.Apply(player, Probe, 0f));
        GameHost.Wait(0.1f);
        Assert.False(StatusApi.IsActive(player, Probe));
        Assert.Empty(Calls);
    }
}
