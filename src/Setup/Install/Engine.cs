using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Solbevan.Setup.Install;

internal enum Outcome
{
    Succeeded,
    RestartNeeded,
    Cancelled,
    Failed,
}

/// <summary>How an engine run ended, as the window shows it.</summary>
internal sealed class EngineResult
{
    public Outcome Outcome { get; set; }

    public int ExitCode { get; set; }

    /// <summary>The string key of the page's message; null when the run succeeded.</summary>
    public string? MessageKey { get; set; }

    /// <summary>More about the failure for the page; null when there is nothing beyond the message.</summary>
    public string? Detail { get; set; }

    /// <summary>The engine's log, kept after a failure so it can be opened.</summary>
    public string? LogPath { get; set; }
}

/// <summary>
/// Runs the installer engine, SolbevanEngine.exe, silently into one folder and maps its exit code.
/// </summary>
internal sealed class Engine
{
    private const string ExeName = "SolbevanEngine.exe";

    private readonly string _folder;

    private readonly string _language;

    public Engine(string folder, string language)
    {
        _folder = folder;
        _language = language;
        LogPath = Path.Combine(Workspace.Folder, "engine.log");
    }

    public string LogPath { get; }

    public string Arguments() =>
        "/quiet /folder " + Quote(_folder) + " /lang " + Quote(_language) + " /log " + Quote(LogPath);

    /// <summary>
    /// Starts the engine from <paramref name="engineFolder"/>, the program's own folder when null,
    /// and completes when it exits. A start failure throws.
    /// </summary>
    public Task<EngineResult> RunAsync(string? engineFolder)
    {
        string folder = engineFolder ?? AppDomain.CurrentDomain.BaseDirectory;
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(folder, ExeName), Arguments())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = folder,
            },
            EnableRaisingEvents = true,
        };
        // Continuations run off the thread raising Exited, so the caller's code never runs on it.
        var done = new TaskCompletionSource<EngineResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (s, e) =>
        {
            int code = process.ExitCode;
            process.Dispose();
            done.TrySetResult(Map(code));
        };
        try
        {
            process.Start();
        }
        catch
        {
            process.Dispose();
            throw;
        }
        return done.Task;
    }

    private EngineResult Map(int code)
    {
        // 3010 and 1641 are Windows Installer's restart codes, 1602 and 1223 its and the shell's
        // cancel codes; the engine uses the same.
        Outcome outcome = code switch
        {
            0 => Outcome.Succeeded,
            3010 or 1641 => Outcome.RestartNeeded,
            1602 or 1223 => Outcome.Cancelled,
            _ => Outcome.Failed,
        };
        return new EngineResult
        {
            Outcome = outcome,
            ExitCode = code,
            // The failure page shows the key's text; only fail_code takes the exit code.
            MessageKey = outcome switch
            {
                Outcome.Failed => "fail_code",
                Outcome.RestartNeeded => "engine_restart",
                Outcome.Cancelled => "engine_cancelled",
                _ => null,
            },
            LogPath = LogPath,
        };
    }

    /// <summary>
    /// Quotes one argument. Backslashes before the closing quote are doubled, so a folder such as
    /// D:\ doesn't escape the quote.
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
}
