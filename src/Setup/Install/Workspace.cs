using System;
using System.Diagnostics;
using System.IO;

namespace Solbevan.Setup.Install;

/// <summary>
/// This run's working folder under %TEMP%, holding the engine log. It is made on first use, so a
/// run that never installs leaves nothing behind.
/// </summary>
internal static class Workspace
{
    private static readonly object Gate = new();

    private static string? _folder;

    public static string Folder
    {
        get
        {
            lock (Gate)
            {
                if (_folder == null)
                {
                    // The process id keeps two setups running at once apart.
                    string folder = Path.Combine(Path.GetTempPath(), "SolbevanSetup-" + Process.GetCurrentProcess().Id);
                    Directory.CreateDirectory(folder);
                    _folder = folder;
                }
                return _folder;
            }
        }
    }

    /// <summary>Removes the folder if this run made it. A file still held open only leaves it behind, so failures are ignored.</summary>
    public static void DeleteCurrent()
    {
        lock (Gate)
        {
            if (_folder == null)
                return;
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                SetupLog.Write("workspace", "not removed: " + error.Message);
            }
            _folder = null;
        }
    }
}
