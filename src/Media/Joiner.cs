using System.Globalization;

namespace Morph.Media;

/// <summary>
/// Puts files end to end. Files that share every setting are joined as they are; files that do
/// not are made again to match the first, and the reason is said.
/// </summary>
public static class Joiner
{
    /// <summary>The format of the file's own kind, by its extension; MKV where Morph makes none of that kind.</summary>
    public static ContainerSpec SpecFor(MediaFile file) =>
        Containers.All.FirstOrDefault(c => c.Ext.Equals(Path.GetExtension(file.Path), StringComparison.OrdinalIgnoreCase))
        ?? Containers.Get("mkv");

    static readonly string[] Nth = ["first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth"];

    /// <summary>
    /// Null when the files can be put end to end without re-encoding; else why not, as a clause
    /// that reads after "because".
    /// </summary>
    public static string? Differences(IReadOnlyList<MediaFile> files)
    {
        var first = files[0];
        for (var i = 1; i < files.Count; i++)
        {
            var f = files[i];
            var nth = i < Nth.Length ? $"the {Nth[i]} file" : $"file {i + 1}";
            if (f.Container != first.Container || f.Format != first.Format)
                return $"{nth} is {f.Container} where the first is {first.Container}";
            if ((f.Video == null) != (first.Video == null))
                return first.Video != null ? $"{nth} has no picture where the first has one" : $"{nth} has a picture where the first has none";
            if (f.Video is { } v && first.Video is { } w)
            {
                if (v.Codec != w.Codec)
                    return $"{nth}'s picture is {Names.Codec(v.Codec)} where the first's is {Names.Codec(w.Codec)}";
                if (v.Width != w.Width || v.Height != w.Height)
                    return $"{nth}'s picture is {v.Width}×{v.Height} where the first's is {w.Width}×{w.Height}";
                if (v.PixFmt != w.PixFmt)
                    return $"{nth}'s picture is stored as {v.PixFmt} where the first's is {w.PixFmt}";
                if (Math.Abs(v.Fps - w.Fps) > 0.01)
                    return string.Create(CultureInfo.InvariantCulture, $"{nth} runs at {v.Fps:0.###} frames a second where the first runs at {w.Fps:0.###}");
            }
            var sound = f.Of(Kind.Audio).ToList();
            var firstSound = first.Of(Kind.Audio).ToList();
            if (sound.Count != firstSound.Count)
                return $"{nth} has {Core.Fmt.Count(sound.Count, "soundtrack", "soundtracks")} where the first has {firstSound.Count}";
            for (var n = 0; n < sound.Count; n++)
                if (sound[n].Codec != firstSound[n].Codec || sound[n].Channels != firstSound[n].Channels || sound[n].SampleRate != firstSound[n].SampleRate)
                    return $"{nth}'s sound is {Sound(sound[n])} where the first's is {Sound(firstSound[n])}";
        }
        return null;
    }

    static string Sound(StreamInfo a) =>
        string.Create(CultureInfo.InvariantCulture, $"{Names.Codec(a.Codec)} {Names.Channels(a.Channels, a.Layout)}, {a.SampleRate / 1000.0:0.#} kHz");

    /// <summary>
    /// The engine's arguments for the join. With <paramref name="stitched"/> null every stream is
    /// copied through the concat demuxer; otherwise the files are made again to match the first.
    /// </summary>
    public static (List<string> Argv, ContainerSpec Spec, string? Error) Build(
        IReadOnlyList<MediaFile> files, string output, string tmpDir, string? stitched, Capabilities caps)
    {
        var first = files[0];
        var spec = SpecFor(first);
        List<string> args = ["-hide_banner", "-y", "-v", "warning", "-stats_period", "0.5", "-progress", "pipe:1", "-nostats"];
        if (stitched == null)
        {
            // The list names every file; a quote in a name is closed, escaped and opened again.
            var list = Path.Combine(tmpDir, "join.txt");
            File.WriteAllLines(list, files.Select(f => "file '" + Path.GetFullPath(f.Path).Replace("'", @"'\''") + "'"));
            args.AddRange(["-protocol_whitelist", "file,pipe", "-f", "concat", "-safe", "0", "-i", list, "-map", "0", "-c", "copy", "-ignore_unknown"]);
        }
        else
        {
            // A format that cannot hold a made picture gives way to MP4, as the Join page says.
            if (first.HasVideo && (spec.AudioOnly || spec.Animated)) spec = Containers.Get("mp4");
            var target = Target.ForFormat(spec.Key);
            target.Hardware = Core.Session.Data.LoadSettings().Hardware;
            args.AddRange(["-protocol_whitelist", "file,pipe"]);
            foreach (var f in files) args.AddRange(["-i", f.Path]);

            var v = first.Video;
            var a = first.Of(Kind.Audio).FirstOrDefault();
            StreamPlan? video = null, sound = null;
            if (v != null)
            {
                var family = Planner.Family("auto", spec.VideoPrefer, [], caps, target.Hardware);
                var encoder = Planner.Encoder(family, caps, target.Hardware);
                if (encoder == null) return (args, spec, Planner.CannotMake(family));
                video = new StreamPlan { Src = v, Act = Act.Encode, Family = family, Encoder = encoder };
            }
            if (a != null)
            {
                var family = Planner.Family("auto", spec.AudioPrefer, [], caps, target.Hardware);
                var encoder = Planner.Encoder(family, caps, target.Hardware);
                if (encoder == null) return (args, spec, Planner.CannotMake(family));
                sound = new StreamPlan { Src = a, Act = Act.Encode, Family = family, Encoder = encoder, Channels = Planner.Channels(a.Channels, family, encoder, caps) };
            }

            // Each file's picture is fitted into the first's size and rate, and its sound into the
            // first's; a file without one of them gets black or silence for its length.
            var graph = new List<string>();
            var inputs = "";
            var fps = v != null && v.Fps > 0 ? v.Fps : 25;
            // The engine turns a sideways picture upright as it decodes it, so the size is the one shown.
            var (w, h) = v == null ? (0, 0) : (Planner.ShownWidth(v), Planner.ShownHeight(v));
            var layout = a == null ? "" : a.Layout.Length > 0 ? a.Layout : a.Channels == 1 ? "mono" : "stereo";
            // Opus takes no "(side)" layout, as in Builder.AudioFilter.
            if (sound?.Family == "opus") layout = layout.Replace("(side)", "");
            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                var length = f.Duration.ToString("0.###", CultureInfo.InvariantCulture);
                if (video != null)
                {
                    var fit = string.Create(CultureInfo.InvariantCulture,
                        $"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={fps:0.###},format={Builder.PixFmt(video)}");
                    graph.Add(f.HasVideo ? $"[{i}:v:0]{fit}[v{i}]"
                        : string.Create(CultureInfo.InvariantCulture, $"color=c=black:s={w}x{h}:r={fps:0.###}:d={length},{fit}[v{i}]"));
                    inputs += $"[v{i}]";
                }
                if (sound != null)
                {
                    var fit = $"aresample={a!.SampleRate},aformat=sample_rates={a.SampleRate}:channel_layouts={layout}";
                    graph.Add(f.HasAudio ? $"[{i}:a:0]{fit}[a{i}]" : $"anullsrc=r={a.SampleRate}:cl={layout},atrim=duration={length},{fit}[a{i}]");
                    inputs += $"[a{i}]";
                }
            }
            graph.Add($"{inputs}concat=n={files.Count}:v={(video != null ? 1 : 0)}:a={(sound != null ? 1 : 0)}" +
                      (video != null ? "[vout]" : "") + (sound != null ? "[aout]" : ""));
            args.AddRange(["-filter_complex", string.Join(";", graph)]);
            if (video != null) args.AddRange(["-map", "[vout]", .. Builder.VideoEncoder(video, target, v!, spec.Key)]);
            if (sound != null) args.AddRange(["-map", "[aout]", .. Builder.AudioEncoder(sound, target, 0)]);
        }
        args.AddRange(["-max_muxing_queue_size", "4096", "-f", spec.Muxer, output]);
        return (args, spec, null);
    }
}
