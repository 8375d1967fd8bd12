using System.Globalization;

namespace Morph.Media;

/// <summary>How a file is to be split: "time" every Seconds, "size" under MaxBytes a part, or "chapters".</summary>
public sealed class SplitSpec
{
    public string Mode = "time";
    public double Seconds;
    public long MaxBytes;
}

/// <summary>
/// Cuts one file into parts without re-encoding, each part starting where the picture can be cut cleanly.
/// A FLAC file's sound is made again as FLAC, which loses nothing.
/// </summary>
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
    /// the part's number), every stream copied but a FLAC file's sound.
    /// </summary>
    public static List<string> Build(MediaFile f, SplitSpec s, string template, double aim)
    {
        var spec = SpecFor(f);
        List<string> args =
        [
            "-hide_banner", "-y", "-v", "warning", "-stats_period", "0.5", "-progress", "pipe:1", "-nostats",
            "-protocol_whitelist", "file,pipe", "-i", f.Path,
        ];
        var every = s.Mode == "size" ? SecondsForSize(f, s.MaxBytes, aim) : s.Seconds;
        if (spec.Key == "flac")
        {
            // A FLAC file's header holds its length, and through the segment output every part keeps
            // a wrong one; so each part is an output of its own, with its sound made again.
            List<double> starts = s.Mode == "chapters"
                ? [0, .. f.Chapters.Skip(1).Select(c => c.Start)]
                : [.. Enumerable.Range(0, (int)Math.Ceiling(f.Duration / every)).Select(i => i * every)];
            // A plain output reads no %03d, so the part's number goes in its place and a doubled % is undone.
            var at = template.LastIndexOf("%03d", StringComparison.Ordinal);
            for (var i = 0; i < starts.Count; i++)
            {
                args.AddRange(["-map", "0", "-ss", starts[i].ToString("0.###", CultureInfo.InvariantCulture)]);
                if (i + 1 < starts.Count) args.AddRange(["-t", (starts[i + 1] - starts[i]).ToString("0.###", CultureInfo.InvariantCulture)]);
                args.AddRange(["-c", "copy", "-c:a", "flac", "-f", spec.Muxer,
                    template[..at].Replace("%%", "%") + i.ToString("000", CultureInfo.InvariantCulture) + template[(at + 4)..]]);
            }
            return args;
        }
        args.AddRange(["-map", "0", "-c", "copy", "-f", "segment", "-segment_format", spec.Muxer, "-reset_timestamps", "1"]);
        if (s.Mode == "chapters")
            args.AddRange(["-segment_times", string.Join(",", f.Chapters.Skip(1).Select(c => c.Start.ToString("0.###", CultureInfo.InvariantCulture)))]);
        else
            args.AddRange(["-segment_time", every.ToString("0.###", CultureInfo.InvariantCulture)]);
        args.Add(template);
        return args;
    }
}
