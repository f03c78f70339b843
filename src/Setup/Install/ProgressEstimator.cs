using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;

namespace Solbevan.Setup.Install;

/// <summary>
/// Guesses the engine's progress from outside: the bytes it has written into the install folder
/// and the phase it has logged. The engine's log lines read `phase N ...`.
/// </summary>
internal sealed class ProgressEstimator
{
    private readonly string _folder;

    private readonly Dictionary<string, (long Size, DateTime Written)> _before = new(StringComparer.OrdinalIgnoreCase);

    private string? _log;

    private int _phase;

    /// <summary>The window compares the polled bytes with the payload's size itself, so only the folder is kept.</summary>
    public ProgressEstimator(string folder, long payloadBytes)
    {
        _folder = folder;
    }

    /// <summary>Records the files already there, so an update counts only what the engine rewrites.</summary>
    public void Snapshot()
    {
        _before.Clear();
        foreach (var file in Location.Files(_folder))
            _before[file.FullName] = (file.Length, file.LastWriteTimeUtc);
    }

    public void SetLog(string path) => _log = path;

    /// <summary>The bytes in files new or changed since the snapshot, and the highest phase logged so far.</summary>
    public (long Bytes, int Phase) Poll()
    {
        long bytes = 0;
        foreach (var file in Location.Files(_folder))
        {
            if (!_before.TryGetValue(file.FullName, out var old) || old.Size != file.Length || old.Written != file.LastWriteTimeUtc)
                bytes += file.Length;
        }
        return (bytes, ReadPhase());
    }

    /// <summary>A log not there yet, or one that can't be read this time, keeps the last phase read.</summary>
    private int ReadPhase()
    {
        if (_log == null)
            return _phase;
        try
        {
            // The engine holds the log open for writing while it runs.
            using var reader = new StreamReader(new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                if (words.Length > 1 && words[0] == "phase"
                    && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out int phase)
                    && phase > _phase)
                    _phase = phase;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
        return _phase;
    }
}
