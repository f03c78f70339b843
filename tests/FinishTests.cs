/*
 * Tests Finish.Apply against a temporary config folder and desktop. Apply rewrites the config's
 * language line and can start the installed app. It reports the keys of the parts that failed
 * instead of throwing. The constructor makes a fresh folder for each test, and Dispose puts the
 * variables back and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Solbevan.Setup.Install;
using Xunit;

namespace Solbevan.Tests;

// Mono takes the app's config folder and the desktop from these variables, read on each call, so
// the tests point them at a temp folder and never touch the real user's files.
public sealed class FinishTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "FinishTests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Saved so Dispose can restore the previous values; null removes a variable that was unset.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    private readonly string? _oldDesktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");

    public FinishTests()
    {
        Directory.CreateDirectory(_temp);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_temp, "config"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(_temp, "desktop"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _oldDesktop);
        Directory.Delete(_temp, true);
    }

    [Fact]
    public void LanguageReplacesItsLineAndKeepsTheOthers()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config.FilePath));
        // The language key is indented and capitalised here, so the match must ignore both while
        // keeping the other lines and their order.
        File.WriteAllLines(Config.FilePath, new[] { "theme = Classic", " Language = zh-CN", "hotkey = Alt+Q" });

        Assert.Empty(Finish.Apply(_temp, false, false, "en", false));
        Assert.Equal(new[] { "theme = Classic", "language = en", "hotkey = Alt+Q" }, File.ReadAllLines(Config.FilePath));
    }

    [Theory]
    [InlineData(true, "--first-run")]
    [InlineData(false, "")]
    public void LaunchStartsTheInstalledApp(bool firstRun, string arguments)
    {
        string installed = Path.Combine(_temp, "installed");
        Directory.CreateDirectory(installed);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "Solbevan.exe"), Path.Combine(installed, "Solbevan.exe"));

        Assert.Empty(Finish.Apply(installed, true, firstRun, null, false));
        // --first-run is passed only when firstRun is true; with no arguments the recorded line is
        // just the newline.
        Assert.Equal(arguments + Environment.NewLine, WaitForLaunch(installed));
    }

    [Fact]
    public void FailuresAreReportedNotThrown()
    {
        // Under Mono there is no COM, so the shortcut fails too; the language part still works.
        Assert.Equal(new[] { "finish_shortcut", "finish_launch" }, Finish.Apply(Path.Combine(_temp, "none"), true, true, "en", true));
        // There was no config file before this call, so the file holds only the new line.
        Assert.Equal(new[] { "language = en" }, File.ReadAllLines(Config.FilePath));
    }

    private static string? WaitForLaunch(string folder)
    {
        string file = Path.Combine(folder, "launches.txt");
        var watch = Stopwatch.StartNew();
        // The process starts asynchronously, so this polls every 100 ms for up to 15 seconds and
        // returns null if nothing appears.
        while (watch.Elapsed < TimeSpan.FromSeconds(15))
        {
            // The file may still be open for writing, so a read error just waits and retries.
            try
            {
                // The line is complete once its newline is there.
                if (File.Exists(file) && File.ReadAllText(file) is { } text && text.EndsWith(Environment.NewLine))
                    return text;
            }
            catch (IOException)
            {
            }

            Thread.Sleep(100);
        }

        return null;
    }
}
