using System.IO;
using System.Runtime.InteropServices;

namespace Morph.Core;

/// <summary>Talks to the Windows shell: the Recycle Bin.</summary>
public static class Shell
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    // The shell's delete, so the file goes to the Recycle Bin rather than away for good.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <returns>False if the file is still where it was: bin full, file locked, or the user said no.</returns>
    public static bool Recycle(string path)
    {
        // A missing file counts as not recycled, so callers never report a deletion that did not
        // happen.
        if (!File.Exists(path)) return false;
        try
        {
            // pFrom must end in a double NUL, as the shell reads it as a list. The flags ask for
            // undo (Recycle Bin) and silence the shell's own prompts and progress.
            var op = new SHFILEOPSTRUCT { wFunc = 0x0003 /*FO_DELETE*/, pFrom = Path.GetFullPath(path) + "\0\0", fFlags = 0x40 | 0x10 | 0x4 | 0x400 | 0x4000 /*FILEOP_FLAGS*/ };
            // Checked against the disk, not just the return code: the call can report success
            // while the file is still sitting where it was.
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !File.Exists(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Write($"Recycle: {e.Message}");
            return false;
        }
    }

}
