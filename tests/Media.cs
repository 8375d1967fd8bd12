using System.Runtime.CompilerServices;
using Morph.Media;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Morph.Tests;

/// <summary>Files made for the tests with the engine's own made-up sources, in a fresh data folder.</summary>
public static class Media
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "morph-tests-" + Guid.NewGuid().ToString("N")[..8]);

    // Runs before any test, so nothing reads Paths before the data folder is pointed here.
    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("MORPH_DATA_DIR", Path.Combine(Dir, "data"));
        // The trial's start is also kept for the user, where no data folder moves it; here that is a fresh user's too.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "user"));
    }

    /// <summary>Makes name in a fresh folder from the ffmpeg arguments given between the inputs and the output.</summary>
    public static string Make(string name, params string[] args)
    {
        var folder = Path.Combine(Dir, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var run = Engine.RunFfmpeg(["-hide_banner", "-nostdin", "-v", "error", "-y", .. args, path]);
        Assert.True(run.Code == 0, run.Error);
        return path;
    }

    public static string[] Picture(double seconds, string size = "320x240") =>
        ["-f", "lavfi", "-i", $"testsrc2=s={size}:r=25:d={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}"];

    public static string[] Sound(double seconds) =>
        ["-f", "lavfi", "-i", $"sine=f=440:r=48000:d={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}"];

    /// <summary>A video file: picture, then sound, with the codecs given.</summary>
    public static string Video(string name, string video, string audio, double seconds = 2, string size = "320x240") =>
        Make(name, [.. Picture(seconds, size), .. Sound(seconds), "-c:v", video, "-c:a", audio, "-ac", "2"]);

    public static MediaFile Read(string path) => Probe.Read(path);
}
