using System.Globalization;

namespace Morph.Media;

/// <summary>How a file is to be split: "time" every Seconds, "size" under MaxBytes a part, or "chapters".</summary>
public sealed class SplitSpec
{
    public string Mode = "time";
    public double Seconds;
    public long MaxBytes;
}

/// <summary>Cuts one file into parts without re-encoding, each part starting where the picture can be cut cleanly.</summary>
public static class Splitter
{
    /// <summary>The parts keep the file's own format.</summary>
    public static ContainerSpec SpecFor(MediaFile file) => Joiner.SpecFor(file);

    /// <summary>Null when the split can run; else why not, in plain words.</summary>
    public static string? Check(MediaFile f, SplitSpec s)
    {
        if (f.Drm != null) return Drm.Refusal;
        if (f.Error != null) return f.Error;
        if (f.Duration <= 0) return "The length of this file is not known, so there is no telling where to cut it.";
        return s.Mode switch
        {
            "time" when s.Seconds <= 0 => "Give the length of each part.",
            "time" when s.Seconds >= f.Duration => "Each part would be as long as the whole file.",
            "size" when s.MaxBytes <= 0 => "Give the largest size of a part, for example 700 MB.",
            "size" when f.Size <= s.MaxBytes => "The file is already smaller than that.",
            "chapters" when f.Chapters.Count < 2 => "This file has no chapters to split at.",
            _ => null,
        };
    }

    /// <summary>How many seconds of the file fit in maxBytes × aim, at its average rate.</summary>
    public static double SecondsForSize(MediaFile f, long maxBytes, double aim) => maxBytes * aim / (f.Size / f.Duration);

    /// <summary>
    /// The engine's arguments that cut the whole file into parts named by the template (%03d is
    /// the part's number), every stream copied.
    /// </summary>
    public static List<string> Build(MediaFile f, SplitSpec s, string template, double aim)
    {
        List<string> args =
        [
            "-hide_banner", "-y", "-v", "warning", "-stats_period", "0.5", "-progress", "pipe:1", "-nostats",
            "-protocol_whitelist", "file,pipe", "-i", f.Path, "-map", "0", "-c", "copy",
            "-f", "segment", "-segment_format", SpecFor(f).Muxer, "-reset_timestamps", "1",
        ];
        if (s.Mode == "chapters")
            args.AddRange(["-segment_times", string.Join(",", f.Chapters.Skip(1).Select(c => c.Start.ToString("0.###", CultureInfo.InvariantCulture)))]);
        else
            args.AddRange(["-segment_time", (s.Mode == "size" ? SecondsForSize(f, s.MaxBytes, aim) : s.Seconds).ToString("0.###", CultureInfo.InvariantCulture)]);
        args.Add(template);
        return args;
    }
}
