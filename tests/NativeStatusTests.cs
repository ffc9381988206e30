/*
 * Checks the status icons added beside the game's vitals UI. There is one icon per catalog status,
 * hidden until that status is active, with a Percent image whose fill shows the time left. Active
 * icons are packed so that a later icon moves into the place of an earlier one that expires. View
 * reads an icon's alpha, fill and x position. The second test covers the percent and spacing
 * helpers directly.
 */
using System.Linq;
using NativeStatusUI;
using StatusCore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class NativeStatusTests
{
    private const string Regeneration = "LanvoRo.FishEffects.Regeneration";
    private const string Luck = "LanvoRo.FishEffects.Luck";

    private static (float Alpha, float Fill, float X) View(string id)
    {
        var icon = StatusTests.Icon(id);
        var percent = icon.GetComponentsInChildren<Image>(true).Single(image => image.name == "Percent");
        return (icon.GetComponent<CanvasGroup>().alpha, percent.fillAmount, ((RectTransform)icon).anchoredPosition.x);
    }

    [Fact]
    public void ActiveStatusesShowTheirIconsPackedWithRemainingFillAndHideAtExpiry()
    {
        Hosted.Start();
        var fire = GameHost.VitalsUI.FireGroup.transform;
        // The fire indicator's parent holds its two existing children plus one icon per catalog
        // status.
        Assert.Equal(2 + StatusApi.Catalog.Count, fire.parent.childCount);
        Assert.All(StatusApi.Catalog, status => Assert.Equal(0f, View(status.Id).Alpha));
        Assert.NotNull(StatusTests.Icon(Luck).GetComponentsInChildren<Image>(true).Single(image => image.name == "Icon").sprite);

        GameHost.Eat("Goldfish", 0.5f, drip: true);
        var eaten = Time.time;
        GameHost.Wait(5f);
        var elapsed = Time.time - eaten;
        // Regeneration is first at x = 160 and Luck is next at 240. After about 5 s the fills are
        // (20 - 5) / 20 = 0.75 and (60 - 5) / 60, about 0.92.
        Assert.Equal((1f, (20f - elapsed) / 20f, 160f), View(Regeneration), new Near());
        Assert.Equal((1f, (60f - elapsed) / 60f, 240f), View(Luck), new Near());
        Assert.Equal(2, StatusApi.Catalog.Count(status => View(status.Id).Alpha > 0f));

        GameHost.Wait(15.1f);
        Assert.Equal(0f, View(Regeneration).Alpha);
        // Once Regeneration expires at about 20 s, Luck moves into its place at 160 while still
        // showing.
        Assert.Equal(160f, View(Luck).X, 0.01f);
        GameHost.Wait(40f);
        Assert.Equal(0f, View(Luck).Alpha);
    }

    [Fact]
    public void PercentIsRemainingOverDurationClampedAndSpacingFallsBackToIconWidth()
    {
        var png = StatusTests.Png();
        float Percent(float duration, float expiresAt, float now) =>
            NativeStatus.GetPercent(new NativeStatusUI.StatusDefinition("x", png, Color.white) { Duration = duration, ExpiresAt = expiresAt }, now);
        // The percent is remaining time over duration. 30 s left of 60 gives 0.5, and 30 s left of
        // a 10 s duration is clamped to 1. An expired status gives 0, and a zero duration gives 0.
        Assert.Equal(0.5f, Percent(60f, 60f, 30f));
        Assert.Equal(1f, Percent(10f, 60f, 30f));
        Assert.Equal(0f, Percent(60f, 30f, 60f));
        Assert.Equal(0f, Percent(0f, 60f, 30f));
        // A non-zero spacing is used as given. A zero spacing falls back to the icon width along
        // x, but never below 1, so a 0.2-wide icon gives 1.
        Assert.Equal(new Vector2(-10f, 5f), NativeStatusHost.ResolveSpacing(new Vector2(-10f, 5f), new Vector2(80f, 80f)));
        Assert.Equal(new Vector2(80f, 0f), NativeStatusHost.ResolveSpacing(Vector2.zero, new Vector2(80f, 80f)));
        Assert.Equal(new Vector2(1f, 0f), NativeStatusHost.ResolveSpacing(Vector2.zero, new Vector2(0.2f, 0.2f)));
    }

    private sealed class Near : System.Collections.Generic.IEqualityComparer<(float, float, float)>
    {
        public bool Equals((float, float, float) a, (float, float, float) b) =>
            Mathf.Abs(a.Item1 - b.Item1) < 0.01f && Mathf.Abs(a.Item2 - b.Item2) < 0.01f && Mathf.Abs(a.Item3 - b.Item3) < 0.01f;

        /// <summary>
        /// Every tuple hashes to 0, so each comparison is left to the tolerant Equals.
        /// </summary>
        public int GetHashCode((float, float, float) value) => 0;
    }
}
