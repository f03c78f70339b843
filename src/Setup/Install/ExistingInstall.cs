using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Solbevan.Setup.Install;

/// <summary>
/// The app as it is already installed, if it is: its uninstall entry for this user, the desktop
/// shortcut, and an install for all users under the same entry name in HKLM.
/// </summary>
internal sealed class ExistingInstall
{
    /// <summary>The uninstall entry the engine writes, under HKCU for this user's install.</summary>
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Solbevan";

    private ExistingInstall(string? folder, string version, bool hasDesktopShortcut, string? machineWideFolder)
    {
        Folder = folder;
        Version = version;
        HasDesktopShortcut = hasDesktopShortcut;
        MachineWideFolder = machineWideFolder;
    }

    /// <summary>An entry whose folder is gone is left over from a removed install and does not count.</summary>
    public bool IsInstalled => Folder != null;

    /// <summary>The install folder; null when not installed.</summary>
    public string? Folder { get; }

    /// <summary>The installed version; "" when not installed or the entry has none.</summary>
    public string Version { get; }

    public bool HasDesktopShortcut { get; }

    /// <summary>The folder of an install for all users; null when there is none.</summary>
    public string? MachineWideFolder { get; }

    public static ExistingInstall Find()
    {
        var (location, version) = Entry(Registry.CurrentUser);
        bool installed = location != null && Directory.Exists(location);
        string shortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solbevan.lnk");
        var found = new ExistingInstall(installed ? location : null, installed ? version ?? "" : "",
            File.Exists(shortcut), Entry(Registry.LocalMachine).Location);
        SetupLog.Write("existing", found.IsInstalled
            ? "installed in " + found.Folder + ", version " + found.Version
            : "not installed" + (location != null ? " (entry names a missing folder: " + location + ")" : ""));
        if (found.MachineWideFolder != null)
            SetupLog.Write("existing", "installed for all users in " + found.MachineWideFolder);
        return found;
    }

    /// <summary>
    /// The entry's InstallLocation and DisplayVersion, null for each that is missing or empty. A
    /// registry that can't be read counts as no entry, so the setup still starts.
    /// </summary>
    private static (string? Location, string? Version) Entry(RegistryKey hive)
    {
        try
        {
            using var key = hive.OpenSubKey(UninstallKey);
            return (NonEmpty(key?.GetValue("InstallLocation")), NonEmpty(key?.GetValue("DisplayVersion")));
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            SetupLog.Write("existing", hive.Name + " entry not read: " + error.Message);
            return (null, null);
        }
    }

    private static string? NonEmpty(object? value) =>
        value is string text && text.Trim().Length > 0 ? text.Trim() : null;
}
