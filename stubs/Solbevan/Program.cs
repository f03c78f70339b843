using System;
using System.IO;

namespace Solbevan;

/// <summary>
/// A STAND-IN for the installed Solbevan app, which is not part of this project: it only records
/// how it was started, appending its arguments as one line (joined by spaces, empty for none) to
/// launches.txt beside itself, and exits 0.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launches.txt"),
            string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
