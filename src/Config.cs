using System;
using System.Collections.Generic;
using System.IO;

namespace Solbevan;

/// <summary>
/// The app's settings file, %APPDATA%\Solbevan\config.ini, as `key = value` lines. The setup only
/// reads it, once; a missing or unreadable file gives a Config with no values.
/// </summary>
internal sealed class Config
{
    private static readonly Lazy<Config> Loaded = new(() => new Config(FilePath));

    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    private Config(string path)
    {
        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                if (KeyOf(line) is { } key)
                    _values[key] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or NotSupportedException)
        {
        }
    }

    public static Config Current => Loaded.Value;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solbevan", "config.ini");

    /// <summary>The `theme =` line's value, null when the file has none.</summary>
    public string? Theme => _values.TryGetValue("theme", out var theme) ? theme : null;

    /// <summary>The trimmed key of a `key = value` line; null for a line without one.</summary>
    public static string? KeyOf(string line)
    {
        int equals = line.IndexOf('=');
        return equals > 0 && line.Substring(0, equals).Trim() is { Length: > 0 } key ? key : null;
    }
}
