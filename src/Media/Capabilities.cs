using Microsoft.Win32;
using Morph.Core;

namespace Morph.Media;

/// <summary>
/// Which encoders work on this PC. Each is tried on a split second of a made-up picture or sound,
/// since an encoder the engine lists may still have no graphics card or Windows part behind it.
/// </summary>
public sealed class Capabilities
{
    /// <summary>Each family and the encoders that make it, in the order they are preferred.</summary>
    public static readonly Dictionary<string, string[]> Families = new()
    {
        ["h264"] = ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf"],
        ["hevc"] = ["hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_mf"],
        ["av1"] = ["av1_nvenc", "av1_qsv", "av1_amf", "libsvtav1"],
        ["vp9"] = ["libvpx-vp9"],
        ["vp8"] = ["libvpx"],
        ["mpeg4"] = ["mpeg4"],
        ["dnxhr"] = ["dnxhd"],
        ["prores"] = ["prores_ks"],
        ["mjpeg"] = ["mjpeg"],
        ["gif"] = ["gif"],
        ["webp"] = ["libwebp_anim"],
        ["aac"] = ["aac_mf"],
        ["mp3"] = ["libmp3lame"],
        ["opus"] = ["libopus"],
        ["vorbis"] = ["libvorbis"],
        ["flac"] = ["flac"],
        ["alac"] = ["alac"],
        ["pcm"] = ["pcm_s16le"],
    };

    private static readonly HashSet<string> Audio = ["aac_mf", "libmp3lame", "libopus", "libvorbis", "flac", "alac", "pcm_s16le"];
    private static readonly object Gate = new();
    private static Capabilities? _current;

    /// <summary>What it was kept as: the encoders that worked, and what the PC was when they did.</summary>
    private sealed record Kept(List<string> Working, bool AacSurround, DateTime CheckedAt, string Machine);

    private readonly HashSet<string> _working;

    public bool AacSurround { get; }
    public DateTime CheckedAt { get; }

    private Capabilities(IEnumerable<string> working, bool aacSurround, DateTime checkedAt)
    {
        _working = [.. working];
        AacSurround = aacSurround;
        CheckedAt = checkedAt;
    }

    public bool Works(string encoder) => _working.Contains(encoder);

    public bool Can(string family) => Families.TryGetValue(family, out var encoders) && encoders.Any(Works);

    /// <summary>
    /// The encoders that work, tried again when asked, or when Windows, the graphics drivers or
    /// the engine have changed since they were kept. One check runs at a time.
    /// </summary>
    public static Capabilities Get(bool recheck = false)
    {
        lock (Gate)
        {
            if (_current != null && !recheck) return _current;
            var machine = Machine();
            var kept = recheck ? null : Session.Data.GetState<Kept>("encoders");
            if (kept == null || kept.Machine != machine)
            {
                var working = Families.Values.SelectMany(e => e).Where(e => Try(e, false)).ToList();
                kept = new Kept(working, working.Contains("aac_mf") && Try("aac_mf", true), DateTime.Now, machine);
                Session.Data.SetState("encoders", kept);
            }
            return _current = new Capabilities(kept.Working, kept.AacSurround, kept.CheckedAt);
        }
    }

    private static bool Try(string encoder, bool surround)
    {
        List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-f", "lavfi"];
        if (Audio.Contains(encoder))
            args.AddRange(["-i", $"anullsrc=r=48000:cl={(surround ? "5.1" : "stereo")}", "-t", "0.2"]);
        else
            args.AddRange(["-i", "color=c=gray:s=320x240:r=25:d=0.2"]);
        args.AddRange(["-c:" + (Audio.Contains(encoder) ? "a" : "v"), encoder]);
        // DNxHR needs a profile to know what to make.
        if (encoder == "dnxhd") args.AddRange(["-profile:v", "dnxhr_sq"]);
        args.AddRange(["-f", "null", "-"]);
        return Engine.RunFfmpeg(args).Code == 0;
    }

    /// <summary>What the kept answer depends on: the Windows version, the graphics drivers and the engine.</summary>
    private static string Machine()
    {
        var drivers = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // The display adapters' driver versions, from their class key.
            using var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var name in display?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var adapter = display!.OpenSubKey(name);
                    if (adapter?.GetValue("DriverVersion") is string v) drivers.Add($"{adapter.GetValue("DriverDesc")} {v}");
                }
                catch (System.Security.SecurityException) { }
            }
        }
        return string.Join(" | ", [Environment.OSVersion.VersionString, .. drivers, Engine.VersionLine()]);
    }
}
