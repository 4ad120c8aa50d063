using System.IO;
using System.Runtime.InteropServices;

namespace Veil.Core;

/// <summary>
/// Sends a file to the Windows Recycle Bin so it leaves the Share folder but can be
/// restored.
/// </summary>
public static partial class RecycleBin
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string root, ref SHQUERYRBINFO info);

    /// <summary>Null on success, otherwise what went wrong.</summary>
    public static string? Send(string path)
    {
        if (!File.Exists(path)) return "The file is no longer there.";
        // A file on a drive with no Recycle Bin would be deleted outright.
        if (!Covers(path)) return "The drive it is on has no Recycle Bin.";

        // pFrom is a list ended by a double null; this one holds a single full path. The flags add
        // up as 0x40 + 0x10 + 0x4 + 0x400 + 0x4000 = 17492.
        var op = new SHFILEOPSTRUCT
        {
            wFunc  = 0x0003,                    // FO_DELETE
            pFrom  = Path.GetFullPath(path) + "\0\0",
            // FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING
            fFlags = 17492,
        };
        int rc = SHFileOperationW(ref op);
        if (rc != 0) return $"Windows could not move it to the Recycle Bin (error {rc}).";
        // A zero return is not enough: an aborted operation, or a file still present, also counts
        // as not recycled.
        if (op.fAnyOperationsAborted || File.Exists(path)) return "It was not moved to the Recycle Bin.";
        return null;
    }

    /// <summary>Whether the drive the path is on has a Recycle Bin.</summary>
    public static bool Covers(string path)
    {
        // cbSize must be the marshalled struct size, which Pack = 8 fixes around the 64-bit
        // fields.
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        // Zero means the drive has a Recycle Bin. Any error counts as not covered, so Send refuses
        // the file.
        return SHQueryRecycleBinW(Path.GetPathRoot(Path.GetFullPath(path))!, ref info) == 0;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Field order and widths must match the shell's struct. fFlags is 16-bit, so the flags must
    /// fit in a ushort.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }
}
