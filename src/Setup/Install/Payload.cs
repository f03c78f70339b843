using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace Solbevan.Setup.Install;

/// <summary>
/// What this setup carries, read from the program's folder: payload.ini (`version`, `bytes` = the
/// installed size), terms.txt and SolbevanEngine.exe.
/// </summary>
internal sealed class Payload
{
    private Payload(string version, long bytes, string terms, bool isComplete)
    {
        Version = version;
        Bytes = bytes;
        Terms = terms;
        IsComplete = isComplete;
    }

    /// <summary>The version being installed; "" when payload.ini has none.</summary>
    public string Version { get; }

    /// <summary>The installed size in bytes; 0 when payload.ini has none.</summary>
    public long Bytes { get; }

    /// <summary>The licence terms; "" when terms.txt is missing.</summary>
    public string Terms { get; }

    /// <summary>False when a file is missing or payload.ini lacks a value: nothing can be installed then.</summary>
    public bool IsComplete { get; }

    /// <summary>Never throws: a broken setup folder shows as incomplete on the welcome page.</summary>
    public static Payload Read(string folder)
    {
        string? version = null;
        long? bytes = null;
        string? terms = null;
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(folder, "payload.ini")))
            {
                string? key = Config.KeyOf(line);
                string value = key == null ? "" : line.Substring(line.IndexOf('=') + 1).Trim();
                if (string.Equals(key, "version", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    version = value;
                else if (string.Equals(key, "bytes", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long size))
                    bytes = size;
            }
        }
        catch (Exception error) when (IsFileError(error))
        {
            SetupLog.Write("payload", "payload.ini not read: " + error.Message);
        }
        try
        {
            terms = File.ReadAllText(Path.Combine(folder, "terms.txt"), Encoding.UTF8);
        }
        catch (Exception error) when (IsFileError(error))
        {
            SetupLog.Write("payload", "terms.txt not read: " + error.Message);
        }
        // File.Exists answers false rather than throwing.
        bool engine = File.Exists(Path.Combine(folder, "SolbevanEngine.exe"));

        bool complete = version != null && bytes != null && terms != null && engine;
        SetupLog.Write("payload", complete
            ? "version " + version + ", " + bytes + " bytes"
            : "incomplete: version " + (version ?? "missing") + ", bytes " + (bytes?.ToString(CultureInfo.InvariantCulture) ?? "missing")
                + ", terms " + (terms != null ? "found" : "missing") + ", engine " + (engine ? "found" : "missing"));
        return new Payload(version ?? "", bytes ?? 0, terms ?? "", complete);
    }

    private static bool IsFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or SecurityException or NotSupportedException
            or ArgumentException;
}
