using System.IO;

namespace Morph.Media;

/// <summary>
/// Turns what a file holds and what the person chose into a command,
/// and explains it like a human would.
/// </summary>
public static class Planner
{
    /// <summary>
    /// The hardware an encoder is standing on, named as the hardware
    /// rather than as ffmpeg reports it. "h264_nvenc failed" is a
    /// fact only ffmpeg recognises; telling somebody which card it
    /// was is the whole of what makes it informative. Empty where the
    /// encoder is not hardware at all.
    /// </summary>
    static string EncoderLabel(string encoder) => encoder switch
    {
        { } e when e.EndsWith("_nvenc") => "the NVIDIA graphics card",
        { } e when e.EndsWith("_qsv") => "the Intel graphics chip",
        { } e when e.EndsWith("_amf") => "the AMD graphics card",
        { } e when e.EndsWith("_mf") => "Windows' own encoder",
        _ => "",
    };

    static readonly HashSet<string> Plain420 = new()
    {
        "yuv420p", "yuvj420p", "nv12"
    };

    /// <summary>Encoders that can write ten-bit video.</summary>
    static bool TenBitCapable(string encoder) => encoder switch
    {
        "hevc_nvenc" or "hevc_amf" or "hevc_qsv"
            or "libsvtav1" or "av1_nvenc" or "av1_qsv"
            or "libvpx-vp9" or "prores_ks" => true,
        _ => false,
    };

    static string WhyNot(string codec, ContainerSpec spec, Target t, bool video)
    {
        var name = Names.Codec(codec);
        if(!(video ? spec.Video : spec.Audio).Contains(codec))
        {
            // The "is" pattern binds to codec alone, so this reads as mp4 and (dts or truehd), not
            // as a test that drops the mp4 check.
            if(spec.Key == "mp4" && codec is "dts" or "truehd")
                return "MP4 players rarely support " + name;
            if(spec.Key == "mp4" && codec.StartsWith("pcm_", StringComparison.Ordinal))
                return "MP4 files do not normally carry uncompressed sound";
            if(spec.AudioOnly)
                return spec.Label.Split(' ')[0] + " files hold " +
                       string.Join(" or ", spec.Audio.Select(Containers.FamilyOf).Distinct()
                           .Select(Containers.FamilyLabel)) + " sound";
            return spec.Label + " cannot hold " + name;
        }
        // When no goal matches, the default tuple gives a null Title, which becomes "" and sends
        // the answer to the "you asked for" wording below.
        var fit = Target.Goals.FirstOrDefault(g => g.Key == t.Goal).Title ?? "";
        var okList = video ? t.VideoOk : t.AudioOk;
        // The preset wording is used only for "auto", with a non-empty list and a known goal;
        // otherwise the person's own choice is named back to them.
        return (video ? t.Video : t.Audio) == "auto" && okList.Count > 0 && fit.Length > 0
            ? $"the \"{fit}\" preset expects " +
              string.Join(" or ", okList.Where(c => (video ? spec.Video : spec.Audio).Contains(c))
                      .Select(Containers.FamilyLabel))
            : $"you asked for {Containers.FamilyLabel(video ? t.Video : t.Audio)}";
    }

    // -- The plan ----------------------------------------------------------

    /// <summary>
    /// What the file becomes under the target, track by track: each track is copied unless
    /// there is a reason to make it again, and every reason is given.
    /// </summary>
    public static Plan Make(MediaFile file, Target target, Capabilities caps)
    {
        var t = target;
        var spec = t.Spec;
        var plan = new Plan
        {
            File = file, Target = t, Start = t.Start, End = t.End,
            CleanCut = t.Trimmed && t.Cut == "clean",
        };
        // Protection is named before a read error, so a protected file is never called broken.
        if (file.Drm != null) return Refuse(plan, Drm.Refusal);
        if (file.Error != null) return Refuse(plan, file.Error);

        var subs = file.Of(Kind.Subtitle).ToList();
        // A picture kept as it is cannot have subtitles drawn into it.
        var pictureKept = t.Video == "copy" && !spec.Animated;
        if (t.Subtitles == "burn" && spec.Video.Length > 0 && !pictureKept)
            plan.BurnSub = t.BurnTrack > 0
                ? subs.FirstOrDefault(s => s.Ordinal + 1 == t.BurnTrack)
                : subs.FirstOrDefault(s => s.Forced) ?? subs.FirstOrDefault();

        // The picture.
        var v = file.Video;
        if (v != null && spec.AudioOnly)
            plan.Notes.Add($"The picture is left out: {spec.Label} files hold sound only.");
        else if (v != null)
        {
            var holds = spec.Video.Contains(v.Codec);
            var why = new List<string>();
            // GIF and WebP always make their picture; "copy" keeps it whatever else is asked.
            if (t.Video == "copy" && !spec.Animated)
            {
                if (!holds) return Refuse(plan, $"The picture cannot be kept as it is: {WhyNot(v.Codec, spec, t, true)}.");
            }
            else if (!spec.Animated)
            {
                if (!holds || !Wanted(v.Codec, t, true)) why.Add(WhyNot(v.Codec, spec, t, true));
                else if (t.ForceVideo) why.Add("re-encoding was asked for");
                if (t.Need8Bit && v.BitDepth > 8) why.Add($"it is {v.BitDepth}-bit and the result must be 8-bit");
                else if (t.Need8Bit && !Plain420.Contains(v.PixFmt)) why.Add($"its colour format ({v.PixFmt}) is not one that players take");
                if (t.MaxHeight > 0 && ShownHeight(v) > t.MaxHeight) why.Add($"it is taller than {t.MaxHeight} pixels");
                if (t.Fps > 0 && Math.Abs(v.Fps - t.Fps) > 0.01) why.Add($"the frame rate changes to {t.Fps:0.###}");
                if (plan.BurnSub != null) why.Add("subtitles are burned in");
                if (t.Hdr == "sdr" && v.Hdr) why.Add("HDR is converted to standard range");
                if (t.Trimmed && t.Cut != "clean") why.Add("an exact cut needs it");
            }

            if (!spec.Animated && why.Count == 0)
            {
                plan.Video = new StreamPlan { Src = v, Act = Act.Copy, Family = Containers.FamilyOf(v.Codec), KeepHdr = v.Hdr };
                plan.Lines.Add($"Picture: {v.Describe()}, copied as it is.");
            }
            else
            {
                // A picture made again for a reason other than its family keeps its family where this PC makes it.
                var own = Containers.FamilyOf(v.Codec);
                var family = spec.Animated ? spec.Key
                    : holds && Wanted(v.Codec, t, true) && Encoder(own, caps, t.Hardware) != null ? own
                    : Family(t.Video, spec.VideoPrefer, t.VideoOk, caps, t.Hardware);
                var encoder = Encoder(family, caps, t.Hardware);
                if (encoder == null) return Refuse(plan, CannotMake(family));
                var keepHdr = v.Hdr && t.Hdr != "sdr" && !t.Need8Bit && TenBitCapable(encoder);
                plan.Video = new StreamPlan { Src = v, Act = Act.Encode, Family = family, Encoder = encoder, KeepHdr = keepHdr };
                var on = EncoderLabel(encoder) is { Length: > 0 } hw ? ", on " + hw : "";
                plan.Lines.Add(spec.Animated
                    ? $"Picture: {Names.Codec(v.Codec)} made into {spec.Label}, {t.AnimWidth} px wide at most, {t.AnimFps:0.#} frames a second{on}."
                    : $"Picture: {Names.Codec(v.Codec)} → {Containers.FamilyLabel(family)}{on}, because {Join(why)}.");
                if (v.Hdr && !keepHdr) plan.Notes.Add("The picture is HDR: it is converted to standard range with tone mapping.");
            }
        }

        // The sound.
        var all = file.Of(Kind.Audio).ToList();
        var picked = spec.Animated ? [] : t.AudioTracks switch
        {
            "all" => all,
            "first" => all.Take(1).ToList(),
            _ => all.Where(a => t.AudioTracks.Split(',').Any(p => int.TryParse(p.Trim(), out var n) && n == a.Ordinal + 1)).ToList(),
        };
        // The track players start with: the one asked for, else the one the file marks, else the first.
        var preferred = picked.FirstOrDefault(a => a.Ordinal + 1 == t.DefaultAudio) ?? picked.FirstOrDefault(a => a.Default) ?? picked.FirstOrDefault();
        if (spec.OneAudio && picked.Count > 1)
        {
            plan.Notes.Add($"{spec.Label} holds one soundtrack: only the default one is kept.");
            picked = [preferred!];
        }
        if (all.Count > 0 && spec.Animated) plan.Notes.Add($"The sound is left out: {spec.Label} has none.");
        else if (picked.Count < all.Count && !spec.OneAudio)
            plan.Notes.Add($"{Core.Fmt.Count(all.Count - picked.Count, "soundtrack is", "soundtracks are")} left out, as asked.");

        foreach (var a in picked)
        {
            var holds = spec.Audio.Contains(a.Codec);
            var name = picked.Count > 1 ? $"Sound {a.Ordinal + 1}" : "Sound";
            var why = new List<string>();
            if (t.Audio == "copy")
            {
                if (!holds) return Refuse(plan, $"The sound cannot be kept as it is: {WhyNot(a.Codec, spec, t, false)}.");
            }
            else
            {
                if (!holds || !Wanted(a.Codec, t, false)) why.Add(WhyNot(a.Codec, spec, t, false));
                if ((t.Channels == "mono" && a.Channels != 1) || (t.Channels == "stereo" && a.Channels != 2))
                    why.Add(t.Channels + " was asked for");
                if (t.SampleRate > 0 && a.SampleRate != t.SampleRate) why.Add($"{t.SampleRate / 1000.0:0.#} kHz was asked for");
                // Copied FLAC keeps the source's header, which holds the whole file's length.
                if (t.Trimmed && a.Codec == "flac" && spec.Key == "flac") why.Add("a cut FLAC file needs its length written again");
            }
            var sp = new StreamPlan { Src = a, Channels = a.Channels, Family = Containers.FamilyOf(a.Codec), Default = a == preferred };
            if (why.Count == 0)
            {
                plan.Lines.Add($"{name}: {a.Describe()}, copied as it is{(sp.Default && picked.Count > 1 ? " (players start with this one)" : "")}.");
                if (t.Normalize) plan.Notes.Add($"{name} is copied, so its loudness is left as it is.");
            }
            else
            {
                sp.Act = Act.Encode;
                sp.Family = Family(t.Audio, spec.AudioPrefer, t.AudioOk, caps, t.Hardware);
                sp.Encoder = Encoder(sp.Family, caps, t.Hardware) ?? "";
                if (sp.Encoder.Length == 0) return Refuse(plan, CannotMake(sp.Family));
                sp.Channels = Channels(t.Channels == "mono" ? 1 : t.Channels == "stereo" ? 2 : a.Channels, sp.Family, sp.Encoder, caps);
                var on = EncoderLabel(sp.Encoder) is { Length: > 0 } hw ? ", on " + hw : "";
                var channels = sp.Channels != a.Channels ? " " + Names.Channels(sp.Channels) : "";
                plan.Lines.Add($"{name}: {Names.Codec(a.Codec)} → {Containers.FamilyLabel(sp.Family)}{channels}{on}, because {Join(why)}" +
                               $"{(t.Normalize ? ", with its loudness evened out" : "")}{(sp.Default && picked.Count > 1 ? " (players start with this one)" : "")}.");
            }
            plan.Audio.Add(sp);
        }

        // Subtitles.
        if (t.Subtitles == "burn")
        {
            if (pictureKept && v != null && subs.Count > 0)
                plan.Notes.Add("The subtitles cannot be burned in: the picture is kept as it is.");
            else if (plan.BurnSub == null && !spec.AudioOnly) plan.Notes.Add("There are no subtitles to burn in.");
        }
        else if (subs.Count > 0 && (t.Subtitles == "none" || !spec.Subtitles))
            plan.Notes.Add(t.Subtitles == "none" ? "The subtitles are left out, as asked."
                : $"The subtitles are left out: {spec.Label} cannot hold them.");
        else if (t.Subtitles == "keep")
            foreach (var s in subs)
            {
                var what = char.ToUpperInvariant(s.Describe()[0]) + s.Describe()[1..];
                if (s.TextSubtitle && spec.TextSub != null && spec.TextSub != "" && spec.TextSub != s.Codec)
                {
                    plan.Subs.Add(new StreamPlan { Src = s, Act = Act.Encode, Family = spec.TextSub, Encoder = spec.TextSub });
                    plan.Lines.Add($"{what}: converted to {Names.Codec(spec.TextSub)}, the kind {spec.Label} holds.");
                }
                else if (s.TextSubtitle ? spec.TextSub != null : spec.PicSubs.Contains(s.Codec))
                {
                    plan.Subs.Add(new StreamPlan { Src = s, Act = Act.Copy, Family = s.Codec });
                    plan.Lines.Add($"{what}: copied as they are.");
                }
                else plan.Notes.Add($"{what} are left out: {spec.Label} cannot hold subtitles made of pictures. They can be burned in instead.");
            }

        // The cover.
        if (file.Cover is { } cover && t.CoverFile == null)
        {
            if (!spec.Cover) plan.Notes.Add($"The cover picture is left out: {spec.Label} cannot hold one.");
            else
            {
                var copy = cover.Codec is "mjpeg" or "png";
                plan.Cover = new StreamPlan { Src = cover, Act = copy ? Act.Copy : Act.Encode, Family = copy ? cover.Codec : "mjpeg", Encoder = copy ? "" : "mjpeg" };
                plan.Lines.Add(copy ? "Cover picture: copied as it is." : $"Cover picture: {Names.Codec(cover.Codec)} → JPEG, the kind players show.");
            }
        }
        else if (file.Cover != null && t.CoverFile == "") plan.Notes.Add("The cover picture is removed.");

        if (plan.Video == null && plan.Audio.Count == 0)
            return Refuse(plan, spec.AudioOnly ? $"There is no sound in this file for {spec.Label} to hold."
                : spec.Animated ? $"There is no picture in this file to make {spec.Label} from."
                : $"There is nothing in this file that {spec.Label} can hold.");

        (plan.Kind, plan.Headline, plan.ShortKind) =
            plan.Video is { Act: Act.Encode } ? (PlanKind.Reencode, "Picture re-encoded", "Re-encode")
            : plan.Audio.Any(a => a.Act == Act.Encode) ? (PlanKind.Partial, plan.Video != null ? "Picture copied, sound converted" : "Sound converted", "Sound only")
            : (PlanKind.Instant, "Instant, no quality loss", "Instant");
        return plan;
    }

    static Plan Refuse(Plan plan, string why)
    {
        plan.Kind = PlanKind.Refused;
        plan.Refusal = why;
        plan.Headline = "Cannot convert";
        return plan;
    }

    /// <summary>
    /// Whether the codec is one the target keeps: under "auto" one its goal lists of those the format
    /// holds (any, when that leaves none), else the one asked for.
    /// </summary>
    static bool Wanted(string codec, Target t, bool video)
    {
        var (asked, ok, held) = video ? (t.Video, t.VideoOk, t.Spec.Video) : (t.Audio, t.AudioOk, t.Spec.Audio);
        var fits = ok.Where(f => held.Any(c => Containers.IsFamily(c, f))).ToList();
        return asked == "auto" ? fits.Count == 0 || fits.Any(f => Containers.IsFamily(codec, f)) : Containers.IsFamily(codec, asked);
    }

    /// <summary>The channels written: MP3, and Windows' AAC encoder where it takes no 5.1, hold two at most.</summary>
    internal static int Channels(int wanted, string family, string encoder, Capabilities caps) =>
        family == "mp3" || (encoder == "aac_mf" && !caps.AacSurround) ? Math.Min(wanted, 2) : wanted;

    /// <summary>
    /// The family a track is made in: the one asked for, else the first the format prefers that
    /// the goal allows and this PC makes. Where none is made here, the first wanted one, so the
    /// refusal can name it.
    /// </summary>
    internal static string Family(string asked, string[] prefer, List<string> ok, Capabilities caps, bool hardware)
    {
        if (asked is not "auto" and not "copy") return asked;
        var wanted = prefer.Where(f => ok.Count == 0 || ok.Contains(f)).DefaultIfEmpty(prefer.FirstOrDefault() ?? "").ToList();
        return wanted.FirstOrDefault(f => Encoder(f, caps, hardware) != null) ?? wanted[0];
    }

    /// <summary>The first working encoder of the family, passing over the graphics card's when that is not to be used.</summary>
    internal static string? Encoder(string family, Capabilities caps, bool hardware) =>
        Capabilities.Families.GetValueOrDefault(family, [])
            .FirstOrDefault(e => caps.Works(e) && (hardware || !(e.EndsWith("_nvenc") || e.EndsWith("_qsv") || e.EndsWith("_amf"))));

    internal static string CannotMake(string family) =>
        $"{Containers.FamilyLabel(family)} cannot be made on this PC: neither the graphics card nor Windows has a working encoder for it, and Morph does not bring one.";

    // -- Rotation as the eye sees it -------------------------------------

    /// <summary>
    /// The height a picture occupies once its rotation is acted on.
    /// A phone video turned by 90 or 270 degrees is stored sideways,
    /// so what the viewer sees has its width and height swapped.
    /// </summary>
    public static int ShownHeight(StreamInfo v) =>
        v.Rotation is 90 or 270 ? v.Width : v.Height;

    /// <summary>The width a picture occupies once its rotation is acted on.</summary>
    public static int ShownWidth(StreamInfo v) =>
        v.Rotation is 90 or 270 ? v.Height : v.Width;

    /// <summary>
    /// Expects at least one item: on an empty list why[^1] throws. Three items give "a, b and c";
    /// one item is returned as it stands.
    /// </summary>
    static string Join(List<string> why) => why.Count switch
    {
        1 => why[0],
        _ => string.Join(", ", why.Take(why.Count - 1)) + " and " + why[^1],
    };
}

/// <summary>One stream inside a file, reduced to what decisions are made on.</summary>
public sealed class StreamInfo
{
    public int Index;
    public Kind Kind;
    public string Codec = "";
    public string CodecLong = "";
    public string Profile = "";
    public string Tag = "";

    // -- Video ------------------------------------------------------------
    public int Width;
    public int Height;
    public int BitDepth = 8;
    public string PixFmt = "";
    public string Transfer = "";
    public string Primaries = "";
    public string Matrix = "";
    public string FieldOrder = "";
    public double Fps;
    /// <summary>
    /// The rate the container itself reports
    /// (<c>r_frame_rate</c>), against which <c>avg_frame_rate</c> is
    /// an average that varies.
    /// </summary>
    public double RealFps;
    public bool Vfr;
    public bool Hdr;
    public bool DolbyVision;
    /// <summary>Degrees clockwise the picture must be turned to be upright.</summary>
    public int Rotation;

    // -- Audio ------------------------------------------------------------
    public int Channels;
    public int SampleRate;
    public string Layout = "";

    // -- Bytes, where measurable -------------------------------------------
    public long BitRate;

    // -- Time ---------------------------------------------------------------
    public double Duration;
    public double Start;
    public long Frames;

    // -- Subtitles ----------------------------------------------------------
    public bool TextSubtitle => Kind == Kind.Subtitle && Names.TextSubs.Contains(Codec);
    public bool PictureSubtitle => Kind == Kind.Subtitle && !Names.TextSubs.Contains(Codec);

    // -- What the file calls it ---------------------------------------------
    /// <summary>0-based position within its own kind, the way -map 0:v:N counts.</summary>
    public int Ordinal;
    public string Language = "";
    public string Title = "";
    public bool Default;
    public bool Forced;
    /// <summary>Every tag, exactly as written.</summary>
    public Dictionary<string, string> Tags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One line, written for a person, with the units written out.
    /// </summary>
    public string Describe()
    {
        var i = System.Globalization.CultureInfo.InvariantCulture;
        switch(Kind)
        {
            case Kind.Video or Kind.Cover:
            {
                var b = new System.Text.StringBuilder(Names.Codec(Codec));
                if(Width > 0) b.Append(i, $" {Width}×{Height}");
                // A cover picture gets only codec and size; rate, depth and HDR say nothing useful
                // about a still image.
                if(Kind == Kind.Cover) return b + " (cover picture)";
                if(Fps > 0) b.Append(i, $", {Fps:0.###} fps{(Vfr ? " (variable)" : "")}");
                if(BitDepth > 8) b.Append(i, $", {BitDepth}-bit");
                // HLG is named by its transfer curve; Dolby Vision takes precedence because side
                // data may set it alongside a PQ curve.
                if(Hdr) b.Append(DolbyVision ? ", HDR (Dolby Vision)" : Transfer == "arib-std-b67" ? ", HDR (HLG)" : ", HDR");
                if(Rotation != 0) b.Append(i, $", turned {Rotation}°");
                return b.ToString();
            }
            case Kind.Audio:
            {
                var b = new System.Text.StringBuilder(Names.Codec(Codec));
                b.Append(' ').Append(Names.Channels(Channels, Layout));
                if(SampleRate > 0) b.Append(i, $", {SampleRate/1000.0:0.#} kHz");
                // Integer division drops the remainder: 128,999 bit/s shows as 128 kbps.
                if(BitRate > 0) b.Append(i, $", {BitRate/1000:0} kbps");
                // "und" is the undefined-language code, so it is left out rather than shown.
                if(Language.Length > 0 && Language != "und") b.Append(i, $", {Names.Language(Language)}");
                if(Title.Length > 0) b.Append(i, $", \"{Title}\"");
                return b.ToString();
            }
            case Kind.Subtitle:
            {
                var by = Language.Length > 0 && Language != "und" ? Names.Language(Language) + " " : "";
                return $"{by}subtitles ({Names.Codec(Codec)}{(PictureSubtitle ? ", pictures" : "")})" +
                    $"{(Title.Length > 0 ? ", \"" + Title + "\"" : "")}{(Forced ? ", forced" : "")}";
            }
            default: return Names.Codec(Codec);
        }
    }
}

/// <summary>A chapter, where the file has any.</summary>
public sealed class Chapter
{
    public double Start;
    public double End;
    public string Title = "";
}

/// <summary>
/// Everything Morph knows about one file before the person has done
/// anything to it. Built once, from ffprobe, never guessed at.
/// </summary>
public sealed class MediaFile
{
    public string Path = "";
    public string Name => System.IO.Path.GetFileName(Path);
    public string Format = "";
    public string FormatLong = "";
    public double Duration;
    public long Size;
    public long BitRate;
    public Dictionary<string, string> Tags = new(StringComparer.OrdinalIgnoreCase);
    public List<StreamInfo> Streams = new();
    public List<Chapter> Chapters = new();

    /// <summary>
    /// Set, with the reason, when the file is copy protected.
    /// </summary>
    public string? Drm;

    /// <summary>Set when the file could not be read; nothing else is usable.</summary>
    public string? Error;

    /// <summary>
    /// Streams keep ffprobe's order, so Video and Cover give the first of their kind.
    /// </summary>
    public IEnumerable<StreamInfo> Of(Kind k) => Streams.Where(s => s.Kind == k);
    public StreamInfo? Video => Streams.FirstOrDefault(s => s.Kind == Kind.Video);
    /// <summary>Attached picture, where the file has cover art.</summary>
    public StreamInfo? Cover => Streams.FirstOrDefault(s => s.Kind == Kind.Cover);
    public bool HasVideo => Video != null;
    public bool HasAudio => Streams.Any(s => s.Kind == Kind.Audio);

    public string Tag(string name) =>
        Tags.TryGetValue(name, out var v) ? v : "";

    /// <summary>The box as the person knows it, not as ffmpeg does.</summary>
    public string Container => Names.Container(Format, Path);
}
/// <summary>
/// Reads a file, with ffprobe, and produces the <see cref="MediaFile"/>
/// everything else is decided on.
///
/// ffprobe sees the file the way ffmpeg does, so the streams named
/// here are the ones ffmpeg will be asked about.
/// </summary>
public static class Probe
{
    public static MediaFile Read(string path, System.Threading.CancellationToken stop = default, string? format = null)
    {
        var file = new MediaFile { Path = path };
        try
        {
            var fi = new FileInfo(path);
            if(!fi.Exists)
            {
                file.Error = "The file is not there any more.";
                return file;
            }
            file.Size = fi.Length;
            if(fi.Length == 0)
            {
                file.Error = "The file is empty.";
                return file;
            }

            // Sniffed before probing, so a reason found here is kept and the checks that follow
            // only fill Drm when it is still null.
            file.Drm = Drm.Sniff(path);

            var args = new List<string>
            {
                "-v", "warning",
                // Probing reads a file and nothing else; say so
                // before a URL is ever handed in.
                "-protocol_whitelist", "file",
                "-print_format", "json", "-show_format", "-show_streams", "-show_chapters",
            };
            // Name the demuxer only when it was asked for.
            if(format != null) args.AddRange(new[] { "-f", format });
            args.AddRange(new[] { "-i", path });

            // Probing can still stall on a file that never finishes
            // its index; bound it.
            var run = Engine.RunProbe(args, stop, 120000);
            // ffprobe reports a copy-protected file as a stream error,
            // not as "no streams".
            if(file.Drm == null && run.Error.Contains("DRM protected", StringComparison.OrdinalIgnoreCase))
                file.Drm = "The file says its streams are DRM protected.";

            // A nonzero exit or empty output leaves nothing to parse; the last stderr line becomes
            // the reason the person reads.
            if(run.Code != 0 || run.Output.Length == 0)
            {
                file.Error = Plain(run.Error);
                return file;
            }

            Parse(file, run.Output);

            // An empty stream list is reported as an error even when ffprobe succeeded, so later
            // steps never plan a file with nothing in it.
            if(file.Streams.Count == 0)
                file.Error = "No video or audio was found in the file.";

            // Encrypted tracks show up in the stream's codec tag rather
            // than as a stream error.
            if(file.Drm == null &&
                file.Streams.Any(s => s.Tag is "encv" or "enca" or "drms" or "drmi" or "enct" or "encs"))
                file.Drm = "Its tracks are stored encrypted.";
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException
                             or System.Text.Json.JsonException or InvalidOperationException)
        {
            file.Error = e.Message;
        }
        return file;
    }

    /// <summary>
    /// One plain clause out of ffmpeg's error, for the line the person
    /// reads: the last line with a body, after the program's own
    /// prefix.
    /// </summary>
    static string Plain(string error)
    {
        // Takes the last non-blank line, then the text after its final ": "; "x.mp4: Invalid data
        // found" leaves "Invalid data found".
        var last = error.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        var colon = last.LastIndexOf(": ", StringComparison.Ordinal);
        var why = colon < 0 ? last : last[(colon + 2)..];
        return why.Contains("Invalid data found", StringComparison.OrdinalIgnoreCase)
            ? "This is not a media file Morph can read, or it is damaged."
            : why.Contains("moov atom not found", StringComparison.OrdinalIgnoreCase)
                ? "The file is incomplete: its index is missing (a recording or download that was cut short)."
                : why.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
                    ? "Windows would not let Morph read the file."
                    : why.Length > 0 ? "The file could not be read: " + why : "The file could not be read.";
    }

    /// <summary>
    /// Non-string values such as numbers come back as their JSON text, so D and L can parse them
    /// either way; a missing property gives "".
    /// </summary>
    static string S(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() ?? ""
                : v.ToString()
            : "";

    static double D(System.Text.Json.JsonElement e, string name) =>
        double.TryParse(S(e, name), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;

    static long L(System.Text.Json.JsonElement e, string name) =>
        long.TryParse(S(e, name), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;

    static double Rate(string text)
    {
        // Frame rates arrive as "30000/1001"; some containers give a
        // plain number, and some give an empty rate outright.
        var p = text.Split('/');
        // "30000/1001" gives 29.97; a zero or unparsable denominator falls through to reading the
        // whole text as a number, and "0/0" ends as 0.
        return p.Length == 2
            && double.TryParse(p[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
            && double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
            ? n / d
            : double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0;
    }

    static void ReadTags(System.Text.Json.JsonElement owner, Dictionary<string, string> into)
    {
        if(!owner.TryGetProperty("tags", out var t) ||
            t.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        foreach(var p in t.EnumerateObject())
            into[p.Name] = p.Value.ToString();
    }

    public static void Parse(MediaFile file, string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;

        if(root.TryGetProperty("format", out var f))
        {
            file.Format = S(f, "format_name");
            file.FormatLong = S(f, "format_long_name");
            file.Duration = D(f, "duration");
            file.BitRate = L(f, "bit_rate");
            ReadTags(f, file.Tags);
        }

        var ordinal = new Dictionary<Kind, int>();
        if(root.TryGetProperty("streams", out var streams))
            foreach(var s in streams.EnumerateArray())
            {
                var st = new StreamInfo
                {
                    Index = (int)L(s, "index"),
                    Codec = S(s, "codec_name"),
                    CodecLong = S(s, "codec_long_name"),
                    Profile = S(s, "profile"),
                    Tag = S(s, "codec_tag_string"),

                    Width = (int)L(s, "width"),
                    Height = (int)L(s, "height"),
                    PixFmt = S(s, "pix_fmt"),
                    Transfer = S(s, "color_transfer"),
                    Primaries = S(s, "color_primaries"),
                    Matrix = S(s, "color_space"),
                    FieldOrder = S(s, "field_order"),
                    Fps = Rate(S(s, "avg_frame_rate")),
                    RealFps = Rate(S(s, "r_frame_rate")),

                    Channels = (int)L(s, "channels"),
                    SampleRate = (int)L(s, "sample_rate"),
                    Layout = S(s, "channel_layout"),

                    BitRate = L(s, "bit_rate"),
                    Duration = D(s, "duration"),
                    Start = D(s, "start_time"),
                    Frames = L(s, "nb_frames"),
                };

                ReadTags(s, st.Tags);
                st.Language = st.Tags.GetValueOrDefault("language", "");
                st.Title = st.Tags.GetValueOrDefault("title", "");
                if(st.BitRate == 0 && st.Tags.TryGetValue("BPS", out var bps))
                    long.TryParse(bps, out st.BitRate);

                // attached_pic is cover art, which ffprobe files under
                // "video"; it is kept apart from the real video.
                var attached = false;
                if(s.TryGetProperty("disposition", out var d))
                {
                    st.Default = L(d, "default") == 1;
                    st.Forced = L(d, "forced") == 1;
                    attached = L(d, "attached_pic") == 1;
                }

                st.Kind = S(s, "codec_type") switch
                {
                    "video" when !attached => Kind.Video,
                    "video" => Kind.Cover,
                    "audio" => Kind.Audio,
                    "subtitle" => Kind.Subtitle,
                    _ => Kind.Other,
                };

                // bits_per_raw_sample is often absent; the pixel format is then read for "p10",
                // "p12" or "p16", and anything else counts as 8-bit.
                st.BitDepth = (int)L(s, "bits_per_raw_sample");
                if(st.BitDepth == 0)
                    st.BitDepth = st.PixFmt.Contains("p10") ? 10
                        : st.PixFmt.Contains("p12") ? 12
                        : st.PixFmt.Contains("p16") ? 16 : 8;

                // HDR is declared with the transfer curve, not with the
                // pixel format.
                st.Hdr = st.Transfer is "smpte2084" or "arib-std-b67";

                // A rate that wanders frame to frame, as phone and
                // screen recordings have.
                st.Vfr = st.Kind == Kind.Video && st.Fps > 0 && st.RealFps > 0 &&
                         Math.Abs(st.Fps - st.RealFps) / st.RealFps > 0.01;

                if(s.TryGetProperty("side_data_list", out var sd))
                    foreach(var e in sd.EnumerateArray())
                    {
                        var type = S(e, "side_data_type");
                        if(type.Contains("Display Matrix", StringComparison.OrdinalIgnoreCase))
                        {
                            // Stored counter-clockwise; written as the
                            // clockwise turn a player expects.
                            var cw = (int)Math.Round(D(e, "rotation"));
                            // A display matrix turned +90 becomes 270 clockwise; the double modulo
                            // keeps negatives in 0..359, so -90 becomes 90 and 0 stays 0.
                            st.Rotation = ((-cw % 360) + 360) % 360;
                        }
                        else if(type.Contains("DOVI", StringComparison.OrdinalIgnoreCase))
                            st.Hdr = st.DolbyVision = true;
                    }
                if(st.Rotation == 0 && st.Tags.TryGetValue("rotate", out var rot) &&
                    int.TryParse(rot, out var r))
                    st.Rotation = ((r % 360) + 360) % 360;

                // Counts per kind in the order ffprobe lists streams, so the second audio stream
                // gets 1 whatever its absolute index; covers are counted apart from video.
                st.Ordinal = ordinal.GetValueOrDefault(st.Kind);
                ordinal[st.Kind] = st.Ordinal + 1;
                file.Streams.Add(st);
            }

        if(root.TryGetProperty("chapters", out var chapters))
            foreach(var c in chapters.EnumerateArray())
            {
                var ch = new Chapter
                {
                    Start = D(c, "start_time"),
                    End = D(c, "end_time"),
                };
                if(c.TryGetProperty("tags", out var t)) ch.Title = S(t, "title");
                file.Chapters.Add(ch);
            }

        if(file.Duration <= 0)
            file.Duration = file.Streams.Select(s => s.Duration).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// The first timestamp and the end of the last packet the named
    /// stream holds: its real span, whatever the index claims.
    /// </summary>
    public static (double Start, double Span) Extent(string path, string stream,
        System.Threading.CancellationToken stop = default)
    {
        var run = Engine.RunProbe(new[]
        {
            "-v", "error", "-protocol_whitelist", "file",
            "-select_streams", stream,
            "-show_entries", "packet=pts_time,duration_time",
            "-of", "csv=p=0",
            "-i", path,
        }, stop, 120000);
        // Start at the extremes so the first parsed packet sets both ends; if no line parses,
        // start stays MaxValue and (0, 0) is returned.
        var start = double.MaxValue;
        var end = double.MinValue;
        foreach(var line in run.Output.Split('\n'))
        {
            var f = line.Trim().Split(',');
            if(f.Length < 1 || !double.TryParse(f[0],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pts)) continue;
            var d = f.Length > 1 && double.TryParse(f[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var dd) ? dd : 0;
            if(pts < start) start = pts;
            // The end is the furthest pts plus duration over all packets, not the last line, since
            // packets may arrive out of presentation order. A missing duration counts as 0.
            if(pts + d > end) end = pts + d;
        }
        return start == double.MaxValue ? (0, 0) : (start, end - start);
    }

    /// <summary>
    /// Every keyframe the video decoder reports, in seconds. Only key
    /// frames are decoded, which is why the answer arrives quickly
    /// even on a long recording.
    ///
    /// Times are as the decoder reports them, the same timeline the
    /// rest of Morph answers to.
    /// </summary>
    public static List<double> KeyFrames(string path, double from = 0, double to = 0,
        System.Threading.CancellationToken stop = default)
    {
        var args = new List<string>
        {
            "-v", "error", "-protocol_whitelist", "file",
            "-select_streams", "v:0",
            "-skip_frame", "nokey",
            "-show_entries", "frame=pts_time,best_effort_timestamp_time", "-of", "csv=p=0",
        };
        if(to > 0)
        {
            // Read only the requested window.
            args.Add("-read_intervals");
            // Invariant culture keeps the decimal point a dot; "from%to" is an absolute window,
            // and a negative start is clamped to 0.
            args.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Math.Max(0, from):0.###}%{to:0.###}"));
        }
        args.Add("-i");
        args.Add(path);
        var run = Engine.RunProbe(args, stop, 120000);
        var result = new List<double>();
        foreach(var line in run.Output.Split('\n'))
        {
            // pts_time can be "N/A" on some frames, so the first real field wins, with
            // best_effort_timestamp_time as the fallback.
            var pick = line.Split(',').FirstOrDefault(p => p.Trim().Length > 0 && p.Trim() != "N/A");
            if(pick != null && double.TryParse(pick.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var t))
                result.Add(t);
        }
        // Sorted because frames may be reported out of presentation order, and callers pick the
        // nearest keyframe from an ordered list.
        result.Sort();
        return result;
    }
}
