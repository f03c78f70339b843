using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace Solbevan.Setup.Install;

/// <summary>
/// The install folder as typed or picked: its checks, its drive's free space and its size.
/// </summary>
internal static class Location
{
    /// <summary>The longest full path accepted; the window's loc_too_long message names it.</summary>
    public const int MaxLength = 150;

    private static readonly char[] BadChars = MakeBadChars();

    /// <summary>
    /// Trims the input, expands %variables% and makes the path full. Returns the problem's string
    /// key, or null when the folder can be used. <paramref name="folder"/> is the full path, null
    /// when the input can't be made one.
    /// </summary>
    public static string? Check(string? input, out string? folder)
    {
        folder = null;
        if (string.IsNullOrWhiteSpace(input))
            return "loc_empty";
        string path = Environment.ExpandEnvironmentVariables(input.Trim());
        if (path.IndexOfAny(BadChars) >= 0 || !Path.IsPathRooted(path))
            return "loc_invalid";
        try
        {
            folder = Path.GetFullPath(path);
        }
        catch (PathTooLongException)
        {
            return "loc_too_long";
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or SecurityException)
        {
            return "loc_invalid";
        }
        if (folder.Length > MaxLength)
            return "loc_too_long";
        if (File.Exists(folder))
            return "loc_not_folder";
        return null;
    }

    /// <summary>The free space on the folder's drive for this user; -1 when unknown.</summary>
    public static long FreeBytes(string folder)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException
            or SecurityException)
        {
            return -1;
        }
    }

    /// <summary>The size of all files below the folder; 0 when it is missing. Parts that can't be read are left out.</summary>
    public static long FolderBytes(string folder)
    {
        long total = 0;
        foreach (var file in Files(folder))
            total += file.Length;
        return total;
    }

    /// <summary>The files below the folder; none when it is missing. Parts that can't be read are left out.</summary>
    public static List<FileInfo> Files(string folder)
    {
        var found = new List<FileInfo>();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            try
            {
                found.AddRange(directory.GetFiles());
                // A junction's target belongs elsewhere, and one pointing upwards would loop.
                foreach (var child in directory.GetDirectories())
                {
                    if ((child.Attributes & FileAttributes.ReparsePoint) == 0)
                        pending.Push(child);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
            {
            }
        }
        return found;
    }

    /// <summary>
    /// Whether this account can create the folder and write into it: creates it if needed, writes
    /// and deletes a probe file, then removes the folders it made, so nothing is left behind.
    /// Returns "loc_not_writable" or null.
    /// </summary>
    public static string? CheckWritable(string folder)
    {
        // The folders missing now, deepest first, are the ones this check may remove again.
        var created = new List<string>();
        try
        {
            for (string? missing = Path.GetFullPath(folder);
                missing != null && !Directory.Exists(missing);
                missing = Path.GetDirectoryName(missing))
                created.Add(missing);
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, "solbevan-write-check-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException
            or ArgumentException or NotSupportedException)
        {
            SetupLog.Write("location", "write check failed in " + folder + ": " + error.Message);
            return "loc_not_writable";
        }
        finally
        {
            foreach (string directory in created)
            {
                try
                {
                    // Not recursive: only an empty folder goes, so nothing put there meanwhile is lost.
                    Directory.Delete(directory);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or SecurityException)
                {
                }
            }
        }
    }

    /// <summary>The picked folder with the app's own folder inside it, unless it already is one named Solbevan.</summary>
    public static string WithAppFolder(string picked)
    {
        string last = Path.GetFileName(picked.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.Equals(last, "Solbevan", StringComparison.OrdinalIgnoreCase)
            ? picked
            : Path.Combine(picked, "Solbevan");
    }

    private static char[] MakeBadChars()
    {
        // Windows refuses these in names, though .NET's own list leaves some of them out.
        var chars = new List<char>(Path.GetInvalidPathChars());
        chars.AddRange(new[] { '<', '>', '"', '|', '?', '*' });
        return chars.ToArray();
    }
}
