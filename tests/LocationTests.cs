/*
 * Exercises the Location path helpers against a fresh temp folder. Check returns one problem key
 * per kind of bad input, or null together with the full folder. CheckWritable probes a target and
 * must leave nothing behind. FolderBytes sums file sizes, and WithAppFolder appends the app's
 * folder name only when it is missing.
 */
using System;
using System.IO;
using Solbevan.Setup.Install;
using Xunit;

namespace Solbevan.Tests;

public sealed class LocationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solbevan-location-" + Guid.NewGuid().ToString("N"));

    public LocationTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("   ", "loc_empty")]
    [InlineData("relative/folder", "loc_invalid")]
    [InlineData("{root}/a?b", "loc_invalid")]
    [InlineData("{root}/{long}", "loc_too_long")]
    [InlineData("{root}/file.txt", "loc_not_folder")]
    public void CheckNamesEachProblem(string input, string problem)
    {
        // This is the existing file that the loc_not_folder case offers as a folder.
        File.WriteAllText(Path.Combine(_root, "file.txt"), "x");
        // InlineData needs constants, so the temp root and the long name are put in here.
        // MaxLength letters after the root always exceed the limit.
        input = input.Replace("{root}", _root).Replace("{long}", new string('a', Location.MaxLength));

        Assert.Equal(problem, Location.Check(input, out _));
    }

    [Fact]
    public void CheckTrimsExpandsAndMakesTheFolderFull()
    {
        Environment.SetEnvironmentVariable("SOLBEVAN_TEST_ROOT", _root);

        // Spaces around the path, an environment variable and "x/.." together show that trimming,
        // expansion and normalisation all happen, giving root/Apps.
        string? problem = Location.Check("  " + Path.Combine("%SOLBEVAN_TEST_ROOT%", "x", "..", "Apps") + " ", out string? folder);

        Assert.Null(problem);
        Assert.Equal(Path.Combine(_root, "Apps"), folder);
    }

    [Fact]
    public void CheckWritableRefusesAFolderBelowAFile()
    {
        string file = Path.Combine(_root, "file.txt");
        File.WriteAllText(file, "x");

        Assert.Equal("loc_not_writable", Location.CheckWritable(Path.Combine(file, "Solbevan")));
        // The probe failed without replacing or deleting the file that was in its way.
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void CheckWritableLeavesNothingBehind()
    {
        Assert.Null(Location.CheckWritable(Path.Combine(_root, "new", "Solbevan")));

        // The "new" folder the probe had to create is removed as well, so the root ends up empty.
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void FolderBytesSumsNestedFiles()
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllBytes(Path.Combine(_root, "a.bin"), new byte[100]);
        File.WriteAllBytes(Path.Combine(_root, "sub", "b.bin"), new byte[23]);

        Assert.Equal(123, Location.FolderBytes(_root));
        // A folder that does not exist counts as 0 bytes instead of throwing.
        Assert.Equal(0, Location.FolderBytes(Path.Combine(_root, "missing")));
    }

    /// <summary>
    /// In the second case the picked path already ends in "solbevan" with a trailing separator and
    /// comes back unchanged. So the existing name is recognised regardless of case and with a
    /// trailing separator.
    /// </summary>
    [Theory]
    [InlineData("{root}", "{root}/Solbevan")]
    [InlineData("{root}/solbevan/", "{root}/solbevan/")]
    public void WithAppFolderAddsTheAppsFolderOnce(string picked, string expected)
    {
        picked = picked.Replace("{root}", _root).Replace('/', Path.DirectorySeparatorChar);
        expected = expected.Replace("{root}", _root).Replace('/', Path.DirectorySeparatorChar);

        Assert.Equal(expected, Location.WithAppFolder(picked));
    }
}
