using System;
using System.Diagnostics;
using System.IO;

namespace Solbevan.Setup;

/// <summary>
/// What the setup knows of the app it installs.
/// </summary>
internal static class SolbevanApp
{
    /// <summary>The app installs for the current user, so its default home is the user's own programs folder.</summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Solbevan");

    public static bool IsRunning()
    {
        var running = Process.GetProcessesByName("Solbevan");
        foreach (var process in running)
            process.Dispose();
        return running.Length > 0;
    }

    /// <summary>Windows 10 or later; the manifest's supportedOS entry makes the version read true.</summary>
    public static bool WindowsSupported(out Version version)
    {
        version = Environment.OSVersion.Version;
        return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major >= 10;
    }
}
