using System.IO;

namespace Morph.Core;

/// <summary>Where Morph keeps its own files.</summary>
public static class Paths
{
    /// <summary>LocalApplicationData, not RoamingApplicationData: presets and history reference
    /// paths on this machine and mean nothing on the next one a profile syncs to.</summary>
    private static string? _override;

    public static string DataDir
    {
        // Checked on every read, so the environment variable counts wherever it is read first.
        get => _override ?? (Environment.GetEnvironmentVariable("MORPH_DATA_DIR") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Morph"));
    }

    /// <summary>Whether the data folder was moved somewhere else.</summary>
    public static bool Overridden => _override is not null || Environment.GetEnvironmentVariable("MORPH_DATA_DIR") is { Length: > 0 };

    /// <summary>A --data argument moves the data folder.</summary>
    public static void Init(string[] args)
    {
        int i = Array.IndexOf(args, "--data");
        // "--data" as the last argument, or followed by an empty string, is ignored.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0) _override = args[i + 1];
    }

    public static string DbFile => Path.Combine(DataDir, "morph.db");
    public static string LogFile => Path.Combine(DataDir, "morph.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");
    public static string InboxDir => Path.Combine(DataDir, "Inbox");
    // Scratch files and folders that live only as long as the job that made them.
    public static string TempDir => Path.Combine(DataDir, "Temp");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>Empties Temp as far as it can; a file still in use stays where it is.</summary>
    public static void EmptyTemp()
    {
        try
        {
            // Files go first, then each subfolder; a locked file or folder is skipped and the rest
            // still cleared.
            if (Directory.Exists(TempDir))
            {
                foreach (var f in Directory.GetFiles(TempDir))
                {
                    try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            if (Directory.Exists(TempDir))
                foreach (var d in Directory.GetDirectories(TempDir)) RemoveDir(d);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A folder of one's own under Temp.</summary>
    public static string NewTempDir()
    {
        // A GUID name keeps concurrent jobs from sharing a folder.
        string d = Path.Combine(TempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static void RemoveDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static string NewTemp(string extension)
    {
        // Created on each call, since EmptyTemp or the user may have removed the folder since.
        Directory.CreateDirectory(TempDir);
        return Path.Combine(TempDir, Guid.NewGuid().ToString("N") + extension);
    }
}
