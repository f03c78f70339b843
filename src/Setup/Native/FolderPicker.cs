using System;
using System.IO;
using System.Runtime.InteropServices;
using Solbevan.Setup.Install;

namespace Solbevan.Setup.Native;

/// <summary>
/// The Windows folder dialog (the common file dialog in folder mode), by COM interop, since WPF
/// on .NET Framework has no folder picker of its own.
/// </summary>
internal static class FolderPicker
{
    private const uint FosPickFolders = 0x20;

    private const uint FosForceFileSystem = 0x40;

    private const uint SigdnFileSysPath = 0x80058000;

    /// <summary>HRESULT_FROM_WIN32(ERROR_CANCELLED): the user closed the dialog without a pick.</summary>
    private const int Cancelled = unchecked((int)0x800704C7);

    private static readonly Guid ShellItemId = typeof(IShellItem).GUID;

    /// <summary>The picked folder, or null when the dialog was cancelled.</summary>
    public static string? Pick(IntPtr owner, string title, string? initial)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        IShellItem? start = null;
        IShellItem? result = null;
        try
        {
            dialog.GetOptions(out uint options);
            dialog.SetOptions(options | FosPickFolders | FosForceFileSystem);
            dialog.SetTitle(title);
            // The dialog opens where the typed folder is, or at its nearest parent that exists yet.
            if (NearestExisting(initial) is { } folder
                && SHCreateItemFromParsingName(folder, IntPtr.Zero, ShellItemId, out start) == 0)
                dialog.SetFolder(start);
            int shown = dialog.Show(owner);
            if (shown == Cancelled)
                return null;
            Marshal.ThrowExceptionForHR(shown);
            dialog.GetResult(out result);
            result.GetDisplayName(SigdnFileSysPath, out string path);
            SetupLog.Write("browse", "picked " + path);
            return path;
        }
        finally
        {
            if (result != null)
                Marshal.ReleaseComObject(result);
            if (start != null)
                Marshal.ReleaseComObject(start);
            Marshal.ReleaseComObject(dialog);
        }
    }

    private static string? NearestExisting(string? typed)
    {
        // The typed text is read as the folder check reads it; text that is no path leaves the
        // dialog at its own default folder.
        Location.Check(typed, out string? folder);
        while (folder != null && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        return folder;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    /// <summary>
    /// IModalWindow's Show, then IFileDialog's methods in vtable order up to GetResult, the last one
    /// called; the ones before it that go unused only hold their slots.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig]
        int Show(IntPtr parent);

        void SetFileTypes(uint count, IntPtr filterSpecs);

        void SetFileTypeIndex(uint index);

        void GetFileTypeIndex(out uint index);

        void Advise(IntPtr events, out uint cookie);

        void Unadvise(uint cookie);

        void SetOptions(uint options);

        void GetOptions(out uint options);

        void SetDefaultFolder(IShellItem item);

        void SetFolder(IShellItem item);

        void GetFolder(out IShellItem item);

        void GetCurrentSelection(out IShellItem item);

        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);

        void GetFileName(out IntPtr name);

        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);

        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);

        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);

        void GetResult(out IShellItem item);
    }

    /// <summary>IShellItem up to GetDisplayName, in vtable order.</summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);

        void GetParent(out IShellItem parent);

        void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }
}
