using System;
using System.Runtime.InteropServices;

namespace DaltaNex.Services;

/// Move a path to the Windows Recycle Bin (SHFileOperation) — elsewhere to the desktop's trash
/// (`gio trash`) — instead of deleting it outright: a recoverable delete for completed videos and covers.
public static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    // Allow undo (recycle), no confirm dialog, no progress UI, no error dialog.
    private const ushort FOF_ALLOWUNDO = 0x0040, FOF_NOCONFIRMATION = 0x0010, FOF_SILENT = 0x0004, FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string? pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// Best-effort — a path that's already gone or can't be moved
    /// simply reports `false` rather than throwing.
    public static bool Delete(string path)
    {
        // Returns false early for an empty or non-existent path, so the shell call never gets a
        // nonexistent source.
        if (string.IsNullOrEmpty(path)
            || (!System.IO.Directory.Exists(path) && !System.IO.File.Exists(path))) return false;
        if (!OperatingSystem.IsWindows()) return Trash(path);
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // pFrom/pTo are double-null-terminated lists — "path\0\0" is the whole list here.
            pFrom = path + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        // A zero return alone is not enough: fAnyOperationsAborted is non-zero when part of the
        // operation was cancelled, which also reports false.
        return SHFileOperation(ref op) == 0 && op.fAnyOperationsAborted == 0;
    }

    /// GLib's `gio trash`; true only when the path has left its place.
    private static bool Trash(string path)
    {
        try
        {
            using var gio = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gio")
                { ArgumentList = { "trash", "--", path }, RedirectStandardError = true });
            gio!.StandardError.ReadToEnd();
            gio.WaitForExit();
            return gio.ExitCode == 0 && !System.IO.Directory.Exists(path) && !System.IO.File.Exists(path);
        }
        catch (System.ComponentModel.Win32Exception) { return false; }   // no gio on this machine
    }
}
