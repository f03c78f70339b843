/*
 * Checks how the setup reads its payload folder and an earlier install. Payload.Read runs over
 * payload.ini, terms.txt and an empty engine file written into a fresh temp folder.
 * ExistingInstall.Find runs over an uninstall entry written straight into HKCU. Dispose deletes
 * that entry and the temp root.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Solbevan.Setup.Install;
using Xunit;

namespace Solbevan.Tests;

/// <summary>Shares a collection with every test that writes the HKCU uninstall entry, so none run at once.</summary>
[Collection("UninstallEntry")]
public sealed class InstallInfoTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solbevan-info-" + Guid.NewGuid().ToString("N"));

    public InstallInfoTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(ExistingInstall.UninstallKey, false);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void PayloadReadsItsThreeFiles()
    {
        // The ';' comment line and the spaces around '=' must be skipped and trimmed to give
        // "2.1.0" and 4096.
        WritePayload("; comment\nversion = 2.1.0\nbytes = 4096\n", engine: true);

        var payload = Payload.Read(_root);

        Assert.True(payload.IsComplete);
        Assert.Equal("2.1.0", payload.Version);
        Assert.Equal(4096, payload.Bytes);
        Assert.Equal("Terms – 条款\n\nSecond.", payload.Terms);
    }

    /// <summary>
    /// The first case has both values but no engine file, and the second has the engine but no
    /// bytes line; either one alone makes the payload incomplete.
    /// </summary>
    [Theory]
    [InlineData("version = 2.1.0\nbytes = 4096\n", false)]
    [InlineData("version = 2.1.0\n", true)]
    public void PayloadIsIncompleteWithoutTheEngineOrAValue(string ini, bool engine)
    {
        WritePayload(ini, engine);

        Assert.False(Payload.Read(_root).IsComplete);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ExistingInstallComesFromTheUninstallEntry(bool folderExists)
    {
        // "removed" is never created, so in that case the entry names a folder that does not
        // exist.
        string folder = folderExists ? _root : Path.Combine(_root, "removed");
        using (var key = Registry.CurrentUser.CreateSubKey(ExistingInstall.UninstallKey))
        {
            key.SetValue("InstallLocation", folder);
            key.SetValue("DisplayVersion", "1.2.3");
        }

        var existing = ExistingInstall.Find();

        Assert.Equal(folderExists, existing.IsInstalled);
        Assert.Equal(folderExists ? folder : null, existing.Folder);
        // An entry whose folder is gone counts as no install at all: its folder is null and its
        // version empty, even though the entry holds one.
        Assert.Equal(folderExists ? "1.2.3" : "", existing.Version);
    }

    private void WritePayload(string ini, bool engine)
    {
        File.WriteAllText(Path.Combine(_root, "payload.ini"), ini);
        // The dash and the Chinese text make the equality check in PayloadReadsItsThreeFiles also
        // confirm that non-ASCII text is read back intact.
        File.WriteAllText(Path.Combine(_root, "terms.txt"), "Terms – 条款\n\nSecond.");
        if (engine)
            File.WriteAllText(Path.Combine(_root, "SolbevanEngine.exe"), "");
    }
}
