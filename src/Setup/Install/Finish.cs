using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Solbevan.Setup.Native;

namespace Solbevan.Setup.Install;

/// <summary>
/// The done page's options, applied once the app is installed.
/// </summary>
internal static class Finish
{
    /// <summary>
    /// Applies the options and returns the problem keys (finish_shortcut, finish_language,
    /// finish_launch) of the parts that failed. Never throws: the install itself has succeeded, so a
    /// failed option is only reported.
    /// </summary>
    public static IReadOnlyList<string> Apply(string folder, bool launch, bool firstRun, string? language, bool shortcut)
    {
        var problems = new List<string>();
        try
        {
            SetShortcut(folder, shortcut);
        }
        catch (Exception error)
        {
            SetupLog.Write("finish", "shortcut failed: " + error.GetType().Name + ": " + error.Message);
            problems.Add("finish_shortcut");
        }

        if (language != null)
        {
            // Written before the launch, so the app starts in the language picked in the setup.
            try
            {
                WriteLanguage(language);
            }
            catch (Exception error)
            {
                SetupLog.Write("finish", "language failed: " + error.GetType().Name + ": " + error.Message);
                problems.Add("finish_language");
            }
        }

        if (launch)
        {
            try
            {
                Launch(folder, firstRun);
            }
            catch (Exception error)
            {
                SetupLog.Write("finish", "launch failed: " + error.GetType().Name + ": " + error.Message);
                problems.Add("finish_launch");
            }
        }

        return problems;
    }

    private static void SetShortcut(string folder, bool shortcut)
    {
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solbevan.lnk");
        if (shortcut)
            ShellLink.Create(link, Path.Combine(folder, "Solbevan.exe"), folder);
        else if (File.Exists(link))
            File.Delete(link);
    }

    // The app's other settings stay as they are; only the language line is replaced or added.
    private static void WriteLanguage(string language)
    {
        string path = Config.FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        string line = "language = " + language;
        int index = lines.FindIndex(l => string.Equals(Config.KeyOf(l), "language", StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            lines[index] = line;
        else
            lines.Add(line);
        File.WriteAllLines(path, lines);
    }

    private static void Launch(string folder, bool firstRun)
    {
        var start = new ProcessStartInfo(Path.Combine(folder, "Solbevan.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
            Arguments = firstRun ? "--first-run" : "",
        };
        // The setup closes right after, so it doesn't wait for the app.
        Process.Start(start)?.Dispose();
    }
}
