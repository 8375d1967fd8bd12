/*
 * Appends timestamped lines to the log file in the data folder, one writer at a time under a
 * shared lock.
 */
using System.IO;

namespace Morph.Core;

public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past 2,000,000 bytes the whole file is deleted, so the next line starts a fresh
                // log instead of growing it.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never be what breaks a convert.
        }
    }
}
