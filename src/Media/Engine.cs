using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Morph.Media;

/// <summary>
/// The FFmpeg engine: ffmpeg.exe and ffprobe.exe, installed as separate programs in the
/// "engine" folder beside Morph so that they can be replaced with a build of one's own.
/// </summary>
public static class Engine
{
    public sealed record Result(int Code, string Output, string Error);

    public static string Dir => Path.Combine(AppContext.BaseDirectory, "engine");
    public static string Ffmpeg => Path.Combine(Dir, "ffmpeg.exe");
    public static string Ffprobe => Path.Combine(Dir, "ffprobe.exe");
    public static bool Present => File.Exists(Ffmpeg) && File.Exists(Ffprobe);

    /// <summary>Starts a program of the engine with its three streams redirected and no window.</summary>
    public static Process Start(string exe, IEnumerable<string> args, string? workDir = null)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workDir ?? "",
        };
        // Passed as a list, so a path with spaces or quotes reaches the engine as it is.
        foreach (var a in args) info.ArgumentList.Add(a);
        return Process.Start(info) ?? throw new InvalidOperationException("The media engine did not start.");
    }

    public static Result RunFfmpeg(IEnumerable<string> args) => Run(Ffmpeg, args, default, Timeout.Infinite);

    public static Result RunProbe(IEnumerable<string> args, CancellationToken stop = default, int timeoutMs = Timeout.Infinite) =>
        Run(Ffprobe, args, stop, timeoutMs);

    /// <summary>Runs to the end with both outputs read; killed when the time is up or it is called off.</summary>
    private static Result Run(string exe, IEnumerable<string> args, CancellationToken stop, int timeoutMs)
    {
        Process p;
        try { p = Start(exe, args); }
        catch (Win32Exception e) { return new Result(-1, "", "The media engine could not be started: " + e.Message); }
        using (p)
        {
            p.StandardInput.Close();
            // Both streams are read at once, or a full error pipe would stall the engine.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            using (stop.Register(() => Kill(p)))
                if (!p.WaitForExit(timeoutMs)) Kill(p);
            p.WaitForExit();
            return new Result(stop.IsCancellationRequested ? -1 : p.ExitCode, output.Result, error.Result);
        }
    }

    private static void Kill(Process p)
    {
        try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }

    /// <summary>The first line of ffmpeg -version, which says which build it is.</summary>
    public static string VersionLine()
    {
        var run = RunFfmpeg(["-version"]);
        return run.Output.Split('\n').FirstOrDefault()?.Trim() ?? "";
    }

    /// <summary>Freezes a running process where it is.</summary>
    public static void Suspend(Process p) => NtSuspendProcess(p.Handle);

    /// <summary>Lets a frozen process carry on.</summary>
    public static void Resume(Process p) => NtResumeProcess(p.Handle);

    [DllImport("ntdll.dll")] private static extern int NtSuspendProcess(IntPtr process);
    [DllImport("ntdll.dll")] private static extern int NtResumeProcess(IntPtr process);
}
