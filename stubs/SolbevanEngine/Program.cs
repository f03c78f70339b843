using System;
using System.IO;
using Microsoft.Win32;

namespace SolbevanEngine;

/// <summary>
/// A STAND-IN for the installer engine, a separate Windows installer build that is not part of
/// this project. It does what the setup relies on and no more: copies the files of app\ beside
/// itself into the install folder, writes the uninstall entry for this user, and exits 0, or 1603
/// (Windows Installer's "fatal error") when something cannot be written.
///
/// Arguments: /quiet /folder "FOLDER" /lang "CODE" /log "LOG". The log is written as it goes, one
/// line per step, which the setup's ProgressEstimator reads:
///   phase 1 prepare FOLDER
///   phase 2 copy RELATIVE\PATH
///   phase 3 register
///   phase 4 done
///   error TYPE: MESSAGE
/// </summary>
internal static class Program
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Solbevan";

    private static StreamWriter log;

    public static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            // Shared for reading, so the setup can follow the log while it grows.
            log = new StreamWriter(new FileStream(Arg(args, "/log"), FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
            string folder = Arg(args, "/folder");
            log.WriteLine("phase 1 prepare " + folder);
            Directory.CreateDirectory(folder);

            string source = Path.Combine(here, "app");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
                string target = Path.Combine(folder, relative);
                log.WriteLine("phase 2 copy " + relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            log.WriteLine("phase 3 register");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Solbevan");
                key.SetValue("DisplayVersion", Version(Path.Combine(here, "payload.ini")));
                key.SetValue("InstallLocation", folder);
            }
            log.WriteLine("phase 4 done");
            return 0;
        }
        catch (Exception error)
        {
            log?.WriteLine("error " + error.GetType().Name + ": " + error.Message);
            return 1603;
        }
        finally
        {
            log?.Dispose();
        }
    }

    /// <summary>The value after a switch; a missing one throws, which ends the run as a failure.</summary>
    private static string Arg(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        if (at < 0 || at + 1 >= args.Length)
            throw new ArgumentException("missing " + name);
        return args[at + 1];
    }

    private static string Version(string ini)
    {
        foreach (string line in File.ReadAllLines(ini))
        {
            int equals = line.IndexOf('=');
            if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), "version", StringComparison.OrdinalIgnoreCase))
                return line.Substring(equals + 1).Trim();
        }
        return "";
    }
}
