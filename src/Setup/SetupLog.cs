using System;
using System.Globalization;
using System.IO;

namespace Solbevan.Setup;

/// <summary>
/// The setup's own log, %TEMP%\SolbevanSetup.log, one timestamped line per entry.
/// </summary>
internal static class SetupLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(Path.GetTempPath(), "SolbevanSetup.log");

    /// <summary>Never throws: a log that can't be written must not stop the setup.</summary>
    public static void Write(string area, string text)
    {
        try
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + area + "] " + text + Environment.NewLine;
            lock (Gate)
                File.AppendAllText(FilePath, line);
        }
        catch (Exception)
        {
        }
    }
}
