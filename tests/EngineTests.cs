/*
 * Runs the engine laid beside the test binaries in a fresh temp folder and checks both outcomes.
 * In a successful install the app folder is copied, the estimator's last poll counts exactly that
 * folder's bytes, and the HKCU uninstall entry reads back with the target folder and the payload's
 * version. In a failed one, a target below a file makes the engine exit with its failure code and
 * keep its log. Dispose deletes the uninstall entry and the temp root and calls
 * Workspace.DeleteCurrent after every test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Solbevan.Setup.Install;
using Xunit;

namespace Solbevan.Tests;

/// <summary>
/// Runs the engine stand-in laid beside the tests as the window does: estimator on the engine's
/// log, snapshot, run, last poll.
/// </summary>
[Collection("UninstallEntry")]
public sealed class EngineTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solbevan-engine-" + Guid.NewGuid().ToString("N"));

    public EngineTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // With false, DeleteSubKeyTree does not throw when the key is absent, so disposing after
        // the failing test, which never registers, still succeeds.
        Registry.CurrentUser.DeleteSubKeyTree(ExistingInstall.UninstallKey, false);
        Workspace.DeleteCurrent();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void InstallCopiesTheAppReportsProgressAndRegisters()
    {
        string folder = Path.Combine(_root, "Solbevan");
        // This is measured from the same app folder the engine copies from, so a complete copy
        // should make the estimator report exactly this many bytes.
        long appBytes = Location.FolderBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"));

        var (result, polled) = Run(folder, appBytes);

        Assert.Equal(Outcome.Succeeded, result.Outcome);
        Assert.Null(result.MessageKey);
        Assert.True(File.Exists(Path.Combine(folder, "Solbevan.exe")));
        Assert.True(appBytes > 0);
        Assert.Equal(appBytes, polled.Bytes);
        Assert.True(polled.Phase > 0);
        var existing = ExistingInstall.Find();
        Assert.True(existing.IsInstalled);
        Assert.Equal(folder, existing.Folder);
        Assert.Equal(Payload.Read(AppDomain.CurrentDomain.BaseDirectory).Version, existing.Version);
    }

    [Fact]
    public void FolderThatCannotBeWrittenFailsWithTheEngineCodeAndKeepsItsLog()
    {
        string file = Path.Combine(_root, "file.txt");
        File.WriteAllText(file, "x");

        // No folder can be created under an existing file, so the engine's first CreateDirectory
        // throws and the run ends with 1603.
        var (result, _) = Run(Path.Combine(file, "Solbevan"), 1);

        Assert.Equal(Outcome.Failed, result.Outcome);
        Assert.Equal("fail_code", result.MessageKey);
        // Unix passes on only an exit code's low byte, so 1603 arrives there as 67.
        Assert.Equal(1603 & 0xFF, result.ExitCode & 0xFF);
        Assert.True(File.Exists(result.LogPath));
    }

    private static (EngineResult Result, (long Bytes, int Phase) Polled) Run(string folder, long payloadBytes)
    {
        var engine = new Engine(folder, "en");
        var estimator = new ProgressEstimator(folder, payloadBytes);
        estimator.SetLog(engine.LogPath);
        estimator.Snapshot();
        // Blocking on the task means Poll runs only after the engine has exited and written its
        // whole log.
        var result = engine.RunAsync(null).GetAwaiter().GetResult();
        return (result, estimator.Poll());
    }
}
