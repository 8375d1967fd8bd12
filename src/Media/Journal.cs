using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Morph.Core;

namespace Morph.Media;

/// <summary>
/// A note of the conversion in flight: who, and the exact moment they started, so "Morph
/// is running" is a fact rather than a file left over from a crash.
/// </summary>
public static class Journal
{
    /// <summary>How a conversion writes to its real name before it is given it.</summary>
    public const string PartSuffix = ".morph-part";

    private static string Dir => Path.Combine(Paths.DataDir, "InFlight");

    /// <summary>Writes the note for <paramref name="partFile"/>.</summary>
    public static string Open(string partFile)
    {
        Directory.CreateDirectory(Dir);
        var note = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".txt");
        using var me = Process.GetCurrentProcess();
        // Three lines, in the order the clean-up reads them: the working file, this process's id,
        // and its start time as UTC ticks.
        File.WriteAllLines(note, [partFile, me.Id.ToString(CultureInfo.InvariantCulture),
            me.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)], new UTF8Encoding(false));
        return note;
    }

    /// <summary>Removes the note once the conversion has ended, however it ended.</summary>
    public static void Close(string note)
    {
        try { File.Delete(note); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes what a conversion cut off in mid-stream left behind. The note names the
    /// process that was writing it, and the time that process started, which is the same
    /// only while it is still running: so a conversion that is still going is left
    /// entirely alone, and one that vanished without its clean-up is removed, unfinished
    /// file and all.
    /// </summary>
    /// <returns>How many unfinished files went.</returns>
    public static int CleanUp()
    {
        int went = 0;
        try
        {
            if (!Directory.Exists(Dir))
                return 0;
            foreach (var note in Directory.GetFiles(Dir, "*.txt"))
            {
                try
                {
                    var lines = File.ReadAllLines(note);
                    // A note with fewer than three lines or unparseable numbers is treated as
                    // abandoned, so its unfinished file is removed and the note goes with it.
                    if (lines.Length >= 3 && int.TryParse(lines[1], out var pid)
                            && long.TryParse(lines[2], out var started) && Alive(pid, started))
                        continue;                       // that conversion is still running

                    // A working name holding '*' is used as a search pattern, so every piece
                    // matching it is deleted; pieces already renamed no longer end in the working
                    // suffix and so do not match.
                    if (lines.Length >= 1 && lines[0].EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase)
                            && lines[0].Contains('*'))
                    {
                        // a split that never finished: its pieces share one name and a
                        // run of digits in the note, and a piece that made it to its
                        // final name is a finished conversion, which is kept
                        var dir = Path.GetDirectoryName(lines[0]) ?? "";
                        if (Directory.Exists(dir))
                            foreach (var piece in Directory.GetFiles(dir, Path.GetFileName(lines[0])))
                            {
                                File.Delete(piece);
                                went++;
                                Log.Write("Removed an unfinished file left by a split that did not end properly: " + piece);
                            }
                    }
                    else if (lines.Length >= 1 && lines[0].EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase) && File.Exists(lines[0]))
                    {
                        File.Delete(lines[0]);
                        went++;
                        Log.Write("Removed an unfinished file left by a conversion that did not end properly: " + lines[0]);
                    }
                    // The note is deleted only after its unfinished files are gone; if a delete
                    // throws, the note stays and the next clean-up tries again.
                    File.Delete(note);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Write("Clean-up: " + e.Message);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return went;
    }

    private static bool Alive(int pid, long startTicks)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // The start time is compared as well as the id because ids are reused; a different
            // process that took the same id started at another moment. The window is 50,000,000
            // ticks, five seconds, to absorb rounding between the time written and the time read
            // back.
            return !p.HasExited && Math.Abs(p.StartTime.ToUniversalTime().Ticks - startTicks) < 50_000_000;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Ending up here means no live process with that id can be inspected, which counts as
            // gone.
            return false;   // it is not there
        }
    }
}
