/*
 * Writes a .lnk file from a ShellLink COM object. Its IShellLinkW view takes the target and
 * working folder, and its IPersistFile view saves the file to linkPath. Only SetPath and
 * SetWorkingDirectory are called, and the object is released even when a call or the save throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Solbevan.Setup.Native;

/// <summary>
/// Creates a Windows shortcut (.lnk) through the shell's ShellLink object.
/// </summary>
internal static class ShellLink
{
    /// <summary>Throws when the shortcut can't be made (also where there is no COM, as under Mono).</summary>
    public static void Create(string linkPath, string target, string workingFolder)
    {
        // One object backs both interface casts, so the paths set through IShellLinkW are the ones
        // IPersistFile.Save writes.
        object link = new ShellLinkObject();
        try
        {
            var shellLink = (IShellLinkW)link;
            shellLink.SetPath(target);
            shellLink.SetWorkingDirectory(workingFolder);
            ((IPersistFile)link).Save(linkPath, true);
        }
        finally
        {
            // This drops the runtime's whole reference on the object at once, so the shell object
            // is freed now rather than at a later garbage collection.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// A ComImport class with this CLSID makes new create the shell's object through COM; the empty
    /// body is all the runtime needs.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }

    // The whole vtable up to SetPath is declared, in order, because COM calls go by slot.
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);

        void GetIDList(out IntPtr idList);

        void SetIDList(IntPtr idList);

        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);

        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);

        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);

        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);

        void GetHotkey(out short hotkey);

        void SetHotkey(short hotkey);

        void GetShowCmd(out int showCmd);

        void SetShowCmd(int showCmd);

        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int iconIndex);

        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);

        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);

        void Resolve(IntPtr hwnd, uint flags);

        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
