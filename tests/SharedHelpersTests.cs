/*
 * Tests small helpers shared by the app's windows. They cover the shortcut search filter, the
 * layout arithmetic in SettingsStructure, window insets kept per handle, rounded-corner radii and
 * paths drawn with System.Drawing, and theme parsing. Each is a pure call checked against fixed
 * numbers or pixels. The exception is the last test, which points XDG_CONFIG_HOME at a temp folder
 * so that Config reads a file written there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Solbevan.Tests;

public class SharedHelpersTests
{
    [Theory]
    [InlineData("Copy text", "Ctrl + C", "COPY te", true)]    // by name, spaces and case ignored
    [InlineData("Save", "Ctrl + Shift + S", "s", true)]       // one whole key
    [InlineData("Paste", "Ctrl + V", "ctr", true)]            // prefix of three characters
    [InlineData("Paste", "A + B", "a+", true)]                // short prefix with a '+'
    [InlineData("Paste", "Ctrl + V", "c", false)]             // too short to prefix-match
    [InlineData("Don't save", null, "don’t", true)]           // curly quote folded
    [InlineData("Zoom-in", null, "zoom—in", true)]            // dash folded
    [InlineData("Paste", "Ctrl + V", " ", true)]              // empty search matches all
    [InlineData("Paste", "Ctrl + V", null, true)]
    public void ShortcutSearchMatches(string name, string? keys, string? search, bool expected) =>
        Assert.Equal(expected, ShortcutSearch.Matches(name, keys, search));

    [Fact]
    public void GroupIsVisibleWhenAnyRowIs()
    {
        // An empty list of rows leaves the group hidden.
        Assert.False(ShortcutSearch.GroupVisible([]));
        Assert.False(ShortcutSearch.GroupVisible([false, false]));
        Assert.True(ShortcutSearch.GroupVisible([false, true]));
    }

    [Fact]
    public void ArrangeSortsItemsIntoThePageGroups()
    {
        var items = new Dictionary<string, string>();
        // Every item of the General page gets a value, so Arrange finds nothing missing or extra.
        // Upper-casing each key makes the values in each group show which keys landed there.
        foreach (var key in SettingsStructure.General.Items)
            items[key] = key.ToUpperInvariant();

        var groups = SettingsStructure.Arrange(SettingsStructure.General, items);

        Assert.Equal(3, groups.Count);
        Assert.Equal(["STARTUP", "LANGUAGE"], groups[0]);
        Assert.Equal(["LOG"], groups[2]);
    }

    [Fact]
    public void ArrangeRefusesRepeatedMissingAndOutsideItems()
    {
        // "twice" puts key "a" in two groups, and "single" is a page with one group holding only
        // "a".
        var twice = new SettingsStructure.Page("p",
            [new SettingsStructure.Group("g", null, true, ["a"]), new SettingsStructure.Group("h", null, true, ["a"])]);
        var single = new SettingsStructure.Page("p", [new SettingsStructure.Group("g", null, true, ["a"])]);

        Assert.Contains("repeated", Refusal(twice, new() { ["a"] = "A" }));
        Assert.Contains("missing", Refusal(single, new()));
        // A null value is refused the same way as an absent key.
        Assert.Contains("missing", Refusal(single, new() { ["a"] = null }));
        // Extra keys are named in the message, joined by ", ".
        Assert.Contains("outside the page structure: b, c", Refusal(single, new() { ["a"] = "A", ["b"] = "B", ["c"] = "C" }));
    }

    private static string Refusal(SettingsStructure.Page page, Dictionary<string, string> items) =>
        Assert.Throws<InvalidOperationException>(() => SettingsStructure.Arrange(page, items)).Message;

    /// <summary>
    /// Forward from 0 of 3 gives 1 and from 2 wraps to 0. Back from 1 gives 0 and from 0 wraps to
    /// 2. A count of 0 gives -1.
    /// </summary>
    [Theory]
    [InlineData(0, 3, false, 1)]
    [InlineData(2, 3, false, 0)]
    [InlineData(1, 3, true, 0)]
    [InlineData(0, 3, true, 2)]
    [InlineData(0, 0, false, -1)]
    public void CycleWrapsBothWays(int current, int count, bool back, int expected) =>
        Assert.Equal(expected, SettingsStructure.Cycle(current, count, back));

    /// <summary>
    /// Indexes 0 to 4 become two-digit numbers counted from one; -1 and 5 get no label.
    /// </summary>
    [Theory]
    [InlineData(0, "01")]
    [InlineData(4, "05")]
    [InlineData(-1, null)]
    [InlineData(5, null)]
    public void NavNumberLabelsPages(int index, string? expected) =>
        Assert.Equal(expected, SettingsStructure.NavNumber(index));

    [Fact]
    public void HeadingTopsGiveTheFirstShownGroupNoGap()
    {
        // The first shown group, index 1, gets a top of 0; the hidden group before it and every
        // later group keep 40.
        Assert.Equal([40d, 0d, 40d], SettingsStructure.HeadingTops([false, true, true]));
        Assert.Empty(SettingsStructure.HeadingTops([]));
    }

    /// <summary>
    /// A page that fits keeps its content height. One that scrolls gets 40 more, so 500 becomes
    /// 540, and only then is the last rule shown.
    /// </summary>
    [Theory]
    [InlineData(300, 400, 300, false)]
    [InlineData(400, 400, 400, false)]
    [InlineData(500, 400, 540, true)]
    public void ScrollingPageGetsEndSpaceAndLastRule(double content, double visible, double height, bool rule)
    {
        Assert.Equal(height, SettingsStructure.PageHeight(content, visible));
        Assert.Equal(rule, SettingsStructure.LastRuleShown(content, visible));
    }

    /// <summary>
    /// With 80 beside it and 200 available, an overshoot of 0.004 still shows the description while
    /// 0.02 hides it, so the tolerance lies between the two.
    /// </summary>
    [Theory]
    [InlineData(120.004, 80, 200, true)]
    [InlineData(120.02, 80, 200, false)]
    public void CardDescriptionFitsWithinTolerance(double description, double about, double available, bool shown) =>
        Assert.Equal(shown, SettingsStructure.CardShowsDescription(description, about, available));

    [Fact]
    public void WindowInsetsShrinkOnlyRegisteredWindows()
    {
        // These are arbitrary handle values; no real window is needed, because insets are looked
        // up by handle value alone.
        var window = new IntPtr(0x5F01);
        var rect = new Rectangle(0, 0, 100, 50);
        WindowInsets.Set(window, 8, 6, 4, 2);
        WindowInsets.Apply(window, ref rect);
        // Left 8 and top 6 move the near edges in, right 4 and bottom 2 the far ones, so 100×50
        // becomes the span from 8,6 to 96,48.
        Assert.Equal(Rectangle.FromLTRB(8, 6, 96, 48), rect);

        WindowInsets.Remove(window);
        // After Remove, and for a handle never registered, Apply leaves the rectangle exactly as
        // it was.
        WindowInsets.Apply(window, ref rect);
        Assert.Equal(Rectangle.FromLTRB(8, 6, 96, 48), rect);

        WindowInsets.Apply(new IntPtr(0x5F02), ref rect);
        Assert.Equal(Rectangle.FromLTRB(8, 6, 96, 48), rect);
    }

    /// <summary>
    /// In the second case the left side sums to 80 on a height of 40, giving a factor of 0.5 and
    /// radii of 20. In the third, -5 becomes 0 and no side exceeds 40, so nothing shrinks.
    /// </summary>
    [Theory]
    [InlineData(100, 40, 30, 30, 30, 30, 20, 20, 20, 20)]   // each side fits at 40/60
    [InlineData(100, 40, 40, 0, 0, 40, 20, 0, 0, 20)]       // one tall side sets the factor
    [InlineData(100, 40, -5, 10, 10, 10, 0, 10, 10, 10)]    // negative counts as 0
    public void RoundedCornersShrinkToFit(float width, float height, float tl, float tr, float br, float bl,
        float etl, float etr, float ebr, float ebl)
    {
        var c = RoundedCorners.For(width, height, tl, tr, br, bl);
        Assert.True(c.Drawable);
        Assert.Equal([etl, etr, ebr, ebl], new[] { c.TopLeft, c.TopRight, c.BottomRight, c.BottomLeft },
            (a, b) => Math.Abs(a - b) < 0.001f);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(8)]
    [InlineData(30)]
    public void RoundedPathBoundsAreTheRectangle(float radius)
    {
        var rect = new RectangleF(10, 20, 100, 40);
        // Even a radius of 30, more than half the height of 40, keeps the bounds on the rectangle,
        // so the corners are limited rather than bulging out.
        using var path = CardTheme.Rounded(rect, radius);
        var bounds = path.GetBounds();
        Assert.Equal(rect.X, bounds.X, 3);
        Assert.Equal(rect.Y, bounds.Y, 3);
        Assert.Equal(rect.Width, bounds.Width, 3);
        Assert.Equal(rect.Height, bounds.Height, 3);
    }

    [Fact]
    public void EmptySizeIsNotDrawn()
    {
        Assert.False(RoundedCorners.For(0, 40, 4, 4, 4, 4).Drawable);
        Assert.False(RoundedCorners.For(100, -1, 4, 4, 4, 4).Drawable);
        // A zero-width rectangle gives a path with no points at all.
        using var path = CardTheme.Rounded(new RectangleF(0, 0, 0, 40), 4);
        Assert.Equal(0, path.PointCount);
    }

    [Fact]
    public void OutlineColoursTheEdgeOnly()
    {
        // A new Bitmap starts fully transparent, so any pixel the outline does not touch keeps an
        // alpha of 0.
        using var bitmap = new Bitmap(40, 40);
        using (var g = Graphics.FromImage(bitmap))
            CardTheme.Outline(g, new RectangleF(0, 0, 40, 40), 8, Color.Red, 2);

        // Pixel 20,1 lies inside the 2-pixel top edge, while the centre stays unfilled.
        Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(20, 1).ToArgb());
        Assert.Equal(0, bitmap.GetPixel(20, 20).A);
        Assert.Equal(0, bitmap.GetPixel(0, 0).A);   // outside the rounded corner
    }

    /// <summary>
    /// Only "classic" maps to Classic, after trimming and ignoring case; every other value,
    /// including null and empty, gives Warm.
    /// </summary>
    [Theory]
    [InlineData(" Classic ", true)]
    [InlineData("classic", true)]
    [InlineData(null, false)]   // also the config without a theme line
    [InlineData("", false)]
    [InlineData("other", false)]
    public void ParseReadsOnlyClassicAsClassic(string? setting, bool classic) =>
        Assert.Equal(classic ? UiThemeKind.Classic : UiThemeKind.Warm, UiPalette.Parse(setting));

    [Fact]
    public void FormatRoundTrips()
    {
        Assert.Equal("classic", UiPalette.Format(UiThemeKind.Classic));
        Assert.Equal(UiThemeKind.Warm, UiPalette.Parse(UiPalette.Format(UiThemeKind.Warm)));
        Assert.Equal(UiThemeKind.Classic, UiPalette.Parse(UiPalette.Format(UiThemeKind.Classic)));
    }

    // The only test that reads Config.Current: Config reads its file once per process. Mono puts
    // ApplicationData under XDG_CONFIG_HOME, so the file goes in a temp folder, not the user's.
    [Fact]
    public void CurrentFollowsTheAppsThemeLine()
    {
        // The previous value is restored in finally, so later tests in the same process see the
        // real setting again.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Path.Combine(Path.GetTempPath(), "solbevan-config-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            // Checking the path before writing guarantees the test never overwrites the user's own
            // config file.
            Assert.StartsWith(home, Config.FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(Config.FilePath));
            File.WriteAllLines(Config.FilePath, ["language = en", "theme = classic"]);

            Assert.Equal(UiThemeKind.Classic, UiPalette.Current);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(home))
                Directory.Delete(home, true);
        }
    }
}
