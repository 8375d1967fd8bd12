/*
 * Builds ffmpeg argument lists from a conversion plan: small helper commands for loudness
 * measurement and subtitle extraction, a chapter-metadata text for trims, and the main conversion
 * command. OutSize and VideoBitRate derive the output frame size and a bitrate budget, which
 * VideoEncoder turns into per-encoder rate-control flags, while PixFmt, AudioEncoder and
 * AudioFilter supply the pixel format and per-track audio settings. Convert adds its inputs in a
 * fixed order (source, optional cover image, optional chapter file), then maps video, audio,
 * subtitles and cover, and ends with metadata and container flags. Loudness values, the burn-in
 * subtitle file and the chapter file are passed into Convert, so they must be produced first.
 */
using System.Globalization;
using System.Text;

namespace Morph.Media;

/// <summary>Turns a plan into ffmpeg arguments. One pass with filter_complex for
/// video, -c/-b/-q/-ac/-ar/-filter:a/-map render for audio so multiple tracks work.</summary>
public static class Builder
{
    /// <summary>
    /// Tone-mapping chain that Convert puts at the very front of the video filter list when the
    /// source is HDR and the plan does not keep HDR, so scaling and pixel-format conversion work on
    /// SDR frames.
    /// </summary>
    public const string ToneMap = "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv";

    // Formatting ------------------------------------------------------------------
    static string N(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Relative bits a codec needs for similar quality, with h264 as 1.0; unknown codecs also count
    /// as 1.0. VideoBitRate divides by the source factor and multiplies by the target factor, so
    /// hevc to h264 scales a source rate by 1.0/0.62, about 1.61.
    /// </summary>
    static double Eff(string codec) => codec switch
    {
        "mpeg2video" or "mpeg1video"                 => 2.0,
        "mpeg4" or "msmpeg4v3" or "wmv3" or "vc1" or "theora" => 1.4,
        "vp8"                                        => 1.1,
        "h264"                                       => 1.0,
        "hevc"                                       => 0.62,
        "vp9"                                        => 0.66,
        "av1"                                        => 0.52,
        "mjpeg"                                      => 6.0,
        "dnxhd" or "prores"                          => 8.0,
        _                                            => 1.0,
    };
    /// <summary>
    /// Rounds to the nearest even size, never below 2. Math.Round uses banker's rounding, so 719
    /// gives 359.5 then 360 then 720, 721 gives 360.5 then 360 then 720, and 0.7 gives 0 and is
    /// raised to 2.
    /// </summary>
    static int Even(double x) => Math.Max(2, ((int)Math.Round(x / 2)) * 2);

    /// <summary>
    /// Returns the output frame size from the displayed source size. Animated targets cap the width
    /// at AnimWidth and scale the height to match; other targets only shrink when the height
    /// exceeds MaxHeight, so a 3840x2160 source with MaxHeight 1080 becomes 1920x1080.
    /// </summary>
    public static (int w, int h) OutSize(StreamInfo v, Target t)
    {
        var (sw, sh) = (Planner.ShownWidth(v), Planner.ShownHeight(v));
        if (t.Spec.Animated)
        {
            // For a 1920x1080 source and AnimWidth 480 this gives 480x270; MaxHeight is not
            // consulted on this path, and a source narrower than AnimWidth keeps its width.
            var w = Math.Min(t.AnimWidth, sw);
            return (Even(w), Even(sh * (double)w / sw));
        }
        if (t.MaxHeight > 0 && sh > t.MaxHeight)
            return (Even(sw * (double)t.MaxHeight / sh), Even(t.MaxHeight));
        return (Even(sw), Even(sh));
    }

    /// <summary>
    /// Estimates a video bitrate in bits per second from output pixels, frame rate, a
    /// bits-per-pixel level for the quality setting and the codec factor, then lowers it toward a
    /// figure derived from the source bitrate when one is known.
    /// </summary>
    public static long VideoBitRate(StreamInfo v, Target t, string family)
    {
        var (w, h) = OutSize(v, t);
        // Frame rate comes from the target, else the source capped at 120, else 30.
        var fps = t.Fps > 0 ? t.Fps : (v.Fps > 0 ? Math.Min(v.Fps, 120) : 30);
        var bpp = t.Quality switch { "smaller" => 0.06, "high" => 0.20, _ => 0.13 };
        var eff = Eff(family == "dnxhr" ? "dnxhd" : family);
        // For 1920x1080 at 30 fps, default quality, h264: 2073600 x 30 x 0.13 x 1.0 gives about
        // 8.09 Mbps.
        double bits = w * h * fps * bpp * eff;
        var fromSource = v.BitRate;
        // "high" quality skips the source-based cap and always uses the pixel formula.
        if (fromSource > 0 && t.Quality != "high")
        {
            // Ratio of output to displayed source pixel area; Max(1.0, ...) keeps a zero source
            // size from dividing by zero.
            var sp = (w * h) / Math.Max(1.0, (double)Planner.ShownWidth(v) * Planner.ShownHeight(v));
            // Source rate converted to the target codec, with 15% headroom, area scaled by the
            // 0.75 power and cut to 60% for "smaller". A 4 Mbps hevc source at the same size going
            // to h264 gives 4e6 / 0.62 x 1.15, about 7.42 Mbps.
            var est = fromSource * eff / Eff(v.Codec) * 1.15 * Math.Pow(sp, 0.75)
                      * (t.Quality == "smaller" ? 0.6 : 1.0);
            // The estimate can only lower the pixel-based figure, and never below 0.03 bits per
            // pixel: in the example above min(8.09, max(7.42, 1.87)) leaves 7.42 Mbps.
            bits = Math.Min(bits, Math.Max(est, w * h * fps * 0.03 * eff));
        }
        // 300 kbps is the floor whatever the size and rate.
        return Math.Max(300_000L, (long)bits);
    }

    // Encoder argument sets -------------------------------------------------------
    internal static IEnumerable<string> VideoEncoder(StreamPlan sp, Target t, StreamInfo v, string spec)
    {
        // Returns the -c:v:0 flags plus rate control for the chosen encoder; encoders with no case
        // here get only the codec name, and the list is also used by Convert for everything except
        // gif and webp.
        var enc = sp.Encoder;
        // Quality index used by the formulas below: 0 for high, 1 for the default, 2 for smaller,
        // with larger values meaning lower quality.
        var q = t.Quality switch { "smaller" => 2, "high" => 0, _ => 1 };
        // Only the Media Foundation and libvpx cases use this kbps figure; the others rely on
        // constant-quality modes.
        var kbps = VideoBitRate(v, t, sp.Family) / 1000;
        var bv = kbps + "k";
        // Keyframe interval of about two seconds of frames, held between 12 and 300; 29.97 fps
        // gives 59.94, rounded to 60. The source rate is not capped at 120 here, the clamp bounds
        // it instead.
        var key = (int)System.Math.Clamp(System.Math.Round((t.Fps > 0 ? t.Fps : (v.Fps > 0 ? v.Fps : 30)) * 2), 12, 300);
        var gop = key.ToString(CultureInfo.InvariantCulture);

        var ve = new List<string> { "-c:v:0", enc };
        switch (enc)
        {
            case "h264_nvenc":
            case "hevc_nvenc":
            case "av1_nvenc":
                // NVENC constant-quality VBR with -b:v 0 so the cq value drives the rate; h264
                // starts at 19, the others at 22, plus 4 per quality step, so default hevc_nvenc
                // uses 26.
                ve.AddRange(new[] { "-preset", "p5", "-rc", "vbr", "-cq", ((enc == "h264_nvenc" ? 19 : 22) + q * 4).ToString(), "-b:v", "0", "-g", gop });
                break;
            case "h264_qsv":
            case "hevc_qsv":
            case "av1_qsv":
                // QSV global_quality starts at 20 for h264 and 22 otherwise, plus 4 per quality
                // step.
                ve.AddRange(new[] { "-preset", "medium", "-global_quality", ((enc == "h264_qsv" ? 20 : 22) + q * 4).ToString(), "-g", gop });
                break;
            case "h264_amf":
            case "hevc_amf":
            case "av1_amf":
            {
                var qp = (enc == "h264_amf" ? 20 : 22) + q * 4;
                // Constant-QP AMF: P-frames use a QP 2 above I-frames, so default h264_amf gives
                // 24 and 26.
                ve.AddRange(new[] { "-quality", "quality", "-rc", "cqp", "-qp_i", qp.ToString(), "-qp_p", (qp + 2).ToString(), "-g", gop });
                break;
            }
            case "h264_mf":
            case "hevc_mf":
                // Media Foundation encoders get the bitrate from VideoBitRate directly, since no
                // quality mode is set for them.
                ve.AddRange(new[] { "-b:v", bv, "-g", gop });
                break;
            case "libvpx-vp9":
                // CRF with -b:v 0 for constant quality; high drops 4 from the base, giving CRF 20,
                // 30 and 36 for high, default and smaller.
                ve.AddRange(new[] { "-crf", ((24 + q * 6) - (q == 0 ? 4 : 0)).ToString(), "-b:v", "0", "-row-mt", "1", "-deadline", "good", "-cpu-used", "3", "-g", gop });
                break;
            case "libvpx":
                // VP8 uses CRF 8, 14 or 20 with the estimated bitrate as the ceiling.
                ve.AddRange(new[] { "-crf", (8 + q * 6).ToString(), "-b:v", bv, "-deadline", "good", "-cpu-used", "3", "-g", gop });
                break;
            case "libsvtav1":
                // SVT-AV1 CRF works out to 22, 32 or 38 for high, default and smaller.
                ve.AddRange(new[] { "-crf", ((26 + q * 6) - (q == 0 ? 4 : 0)).ToString(), "-preset", "8", "-g", gop });
                break;
            case "mpeg4":
                // Fixed quantiser 2, 3 or 5 with the XviD tag and B-frames turned off.
                ve.AddRange(new[] { "-q:v", (q == 0 ? 2 : q == 1 ? 3 : 5).ToString(), "-vtag", "xvid", "-g", gop, "-bf", "0" });
                break;
            case "prores_ks":
                // ProRes profile 3, 2 or 1 from high down to smaller; no GOP is set for this
                // intra-frame codec.
                ve.AddRange(new[] { "-profile:v", q == 0 ? "3" : q == 1 ? "2" : "1", "-vendor", "apl0" });
                break;
            case "dnxhd":
                // DNxHR profile goes HQ, SQ, LB from high to smaller, matching the 4:2:2 format
                // PixFmt picks for dnxhd.
                ve.AddRange(new[] { "-profile:v", q == 0 ? "dnxhr_hq" : q == 1 ? "dnxhr_sq" : "dnxhr_lb" });
                break;
            case "mjpeg":
                // MJPEG quantiser 2, 4 or 6, lower being better.
                ve.AddRange(new[] { "-q:v", (2 + q * 2).ToString() });
                break;
        }
        // hvc1 so Apple/iOS/tvOS and most TVs open HEVC in MP4.
        if (sp.Family == "hevc" && spec is "mp4" or "mov")
            ve.AddRange(new[] { "-tag:v:0", "hvc1" });
        // Kept-HDR streams get explicit colour tags; missing primaries and matrix fall back to
        // BT.2020 values, while the transfer is copied as it is.
        if (sp.KeepHdr)
            ve.AddRange(new[] { "-color_primaries", v.Primaries.Length > 0 ? v.Primaries : "bt2020",
                                "-color_trc", v.Transfer,
                                "-colorspace", v.Matrix.Length > 0 ? v.Matrix : "bt2020nc" });
        return ve;
    }

    /// <summary>
    /// Arm order matters: the prores, dnxhd and mjpeg formats win before the HDR check. HDR on
    /// NVENC, QSV or AMF uses p010le and on other encoders yuv420p10le; non-HDR MF, QSV and AMF get
    /// nv12, and everything else, NVENC included, gets yuv420p.
    /// </summary>
    internal static string PixFmt(StreamPlan sp) => sp.Encoder switch
    {
        "prores_ks" => "yuv422p10le",
        "dnxhd"     => "yuv422p",
        "mjpeg"     => "yuvj420p",
        _ when sp.KeepHdr => (sp.Encoder.EndsWith("_nvenc") || sp.Encoder.EndsWith("_qsv") || sp.Encoder.EndsWith("_amf")) ? "p010le"
                              : "yuv420p10le",
        _ when sp.Encoder.EndsWith("_mf") || sp.Encoder.EndsWith("_qsv") || sp.Encoder.EndsWith("_amf") => "nv12",
        _ => "yuv420p",
    };

    // Audio -----------------------------------------------------------------------
    internal static IEnumerable<string> AudioEncoder(StreamPlan sp, Target t, int n)
    {
        // n is the output audio index, used in every per-stream option so several tracks can be
        // encoded differently in one command.
        var o = new List<string> { $"-c:a:{n}", sp.Encoder };
        var a = sp.Src;
        // A plan channel count of 0 means the source is kept; the bitrate choices then assume
        // stereo.
        var ch = sp.Channels > 0 ? sp.Channels : 2;
        var kbpsWanted = t.AudioKbps;

        switch (sp.Family)
        {
            case "aac":
            {
                // AAC snaps the wanted rate to the nearest rung of a ladder, doubling the wish for
                // more than two channels: 5.1 at the default 192 asks for 384 and gets 384, and
                // stereo at 150 gets 160. OrderBy is stable, so a tie such as 144 picks the lower
                // 128.
                var k = kbpsWanted > 0 ? kbpsWanted : (t.Quality == "smaller" ? 128 : 192);
                var ladder = ch > 2 ? new[] { 192, 256, 320, 384, 448, 512, 576 }
                                    : new[] { 96, 128, 160, 192 };
                var want = ch > 2 ? k * 2 : k;
                var pick = ladder.OrderBy(x => Math.Abs(x - want)).First();
                o.AddRange(new[] { $"-b:a:{n}", pick + "k" });
                break;
            }
            case "mp3":
                // MP3 uses the requested bitrate if any, otherwise LAME VBR quality 0, 2 or 4 from
                // high to smaller.
                if (kbpsWanted > 0) o.AddRange(new[] { $"-b:a:{n}", kbpsWanted + "k" });
                else o.AddRange(new[] { $"-q:a:{n}", t.Quality == "smaller" ? "4" : t.Quality == "high" ? "0" : "2" });
                break;
            case "opus":
            {
                // Opus without an explicit rate gets 48 or 64 kbps per channel, so six channels at
                // the default give 384k.
                var k = kbpsWanted > 0 ? (double)kbpsWanted
                      : (t.Quality == "smaller" ? 48 : 64) * Math.Max(1, ch);
                o.AddRange(new[] { $"-b:a:{n}", ((int)k) + "k" });
                break;
            }
            case "vorbis":
                // Vorbis quality scale is the reverse of MP3: 7, 5 or 3 from high to smaller.
                if (kbpsWanted > 0) o.AddRange(new[] { $"-b:a:{n}", kbpsWanted + "k" });
                else o.AddRange(new[] { $"-q:a:{n}", t.Quality == "smaller" ? "3" : t.Quality == "high" ? "7" : "5" });
                break;
            case "flac":
                o.AddRange(new[] { $"-compression_level:a:{n}", "5" });
                break;
            case "pcm":
                // PCM replaces the encoder name in the list with a bit depth chosen from the
                // source, either 24-bit or 16-bit.
                o[1] = SourceBits(a) > 16 ? "pcm_s24le" : "pcm_s16le";
                break;
        }
        // -ac is only written when the plan asks for a different channel count than the source
        // has.
        if (sp.Channels > 0 && sp.Channels != a.Channels)
            o.AddRange(new[] { $"-ac:a:{n}", sp.Channels.ToString() });

        // Sample rate starts from the target or the source, then is bent to what each codec
        // accepts: AAC only keeps 48000 or 44100 (a 32000 or 96000 source becomes 48000), Opus is
        // always 48000, and MP3 and Vorbis are capped at 48000.
        var sr = t.SampleRate > 0 ? t.SampleRate : a.SampleRate;
        if (sp.Family == "aac" && sr is not 48000 and not 44100) sr = 48000;
        if (sp.Family == "opus") sr = 48000;
        if (sp.Family is "mp3" or "vorbis" && sr > 48000) sr = 48000;
        // The rate is also written whenever normalising, because the loudnorm filter from
        // AudioFilter can change the output rate, so a normalised track always ends at an explicit
        // rate.
        if (sr != a.SampleRate || t.Normalize)
            o.AddRange(new[] { $"-ar:a:{n}", sr.ToString() });
        return o;
    }

    /// <summary>
    /// Bit depth for choosing PCM output: high-resolution PCM codecs count as 24, lossless and a
    /// few other codecs use the reported BitDepth, and anything else counts as 16.
    /// </summary>
    static int SourceBits(StreamInfo a) => a.Codec switch
    {
        "pcm_s24le" or "pcm_s24be" or "pcm_s32le" or "pcm_s32be" or "pcm_f32le" or "pcm_f64le" => 24,
        "flac" or "alac" or "truehd" or "mlp" or "dts" or "wavpack" => a.BitDepth > 16 ? 24 : 16,
        _ => 16,
    };

    /// <summary>
    /// Builds the comma-joined -filter:a chain for one track; the empty string means no filter, and
    /// Convert then writes no -filter:a option.
    /// </summary>
    static string AudioFilter(StreamPlan sp, Target t, Loudness? measured)
    {
        var f = new List<string>();
        // For Opus with an unchanged channel count, a layout such as "5.1(side)" is rewritten as
        // "5.1" by dropping the "(side)" suffix.
        if (sp.Family == "opus" && sp.Channels == sp.Src.Channels && sp.Src.Layout.Contains("(side)"))
            f.Add("aformat=channel_layouts=" + sp.Src.Layout.Replace("(side)", ""));
        // With measurements, loudnorm runs as a linear second pass using the measured I, TP, LRA,
        // threshold and offset; without them it falls back to a single-pass loudnorm with the same
        // -16 LUFS, -1.5 dBTP, LRA 11 targets.
        if (t.Normalize)
            f.Add(measured is not null
                ? $"loudnorm=I=-16:TP=-1.5:LRA=11:measured_I={measured.I}:measured_TP={measured.TP}:measured_LRA={measured.LRA}:measured_thresh={measured.Thresh}:offset={measured.Offset}:linear=true"
                : "loudnorm=I=-16:TP=-1.5:LRA=11");
        return string.Join(",", f);
    }

    // Two-pass loudness measurement (run before encoding, fed back into the filter).
    public static List<string> MeasureLoudness(Plan plan, StreamPlan sp)
    {
        // Decodes only the chosen audio stream to the null muxer with loudnorm printing JSON;
        // info-level logging is needed for that summary to appear.
        var args = new List<string> { "-hide_banner", "-nostdin", "-v", "info", "-protocol_whitelist", "file" };
        // Uses the same -ss and -to as Convert so the measurement covers exactly the range that
        // will be encoded.
        if (plan.Start > 0) args.AddRange(new[] { "-ss", N(plan.Start) });
        if (plan.End > 0) args.AddRange(new[] { "-to", N(plan.End) });
        args.AddRange(new[] { "-i", plan.File.Path, "-map", $"0:{sp.Src.Index}", "-vn", "-sn",
                "-af", "loudnorm=I=-16:TP=-1.5:LRA=11:print_format=json",
                "-f", "null", "-" });
        return args;
    }

    // Burn needs the sub as ASS; extract it once up front.
    public static List<string> ExtractForBurn(Plan plan, string assFile) =>
        ["-hide_banner", "-nostdin", "-v", "error", "-y", "-protocol_whitelist", "file",
         "-i", plan.File.Path, "-map", $"0:{plan.BurnSub!.Index}", "-c:s", "ass", "-f", "ass", assFile];

    // Pull a subtitle stream out as SRT.
    public static List<string> ExtractSrt(string input, StreamInfo sub, string srtFile, double start = 0, double end = 0)
    {
        // Times are applied before -i, so the SRT timestamps start at the trim point.
        var a = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-y", "-protocol_whitelist", "file" };
        if (start > 0) a.AddRange(new[] { "-ss", N(start) });
        if (end > 0) a.AddRange(new[] { "-to", N(end) });
        a.AddRange(new[] { "-i", input, "-map", $"0:{sub.Index}", "-c:s", "srt", "-f", "srt", srtFile });
        return a;
    }

    /// <summary>
    /// Rewrites source chapters for a trimmed range as an ffmetadata text, or returns null when no
    /// chapter survives. With a trim of 60 to 120 s, a 50 to 90 s chapter becomes 0 to 30000 ms,
    /// and one at 130 to 150 s gets a negative length and is dropped.
    /// </summary>
    public static string? CutChapters(Plan plan)
    {
        var cs = plan.Start;
        // An End of 0 means the trim runs to the end of the file.
        var ce = plan.End > 0 ? plan.End : plan.File.Duration;
        var sb = new StringBuilder(";FFMETADATA1\n");
        int n = 0;
        foreach (var c in plan.File.Chapters)
        {
            var cStart = Math.Max(c.Start, cs) - cs;
            var cEnd = Math.Min(c.End, ce) - cs;
            // Chapters shorter than 50 ms after clipping are skipped.
            if (cEnd - cStart < 0.05) continue;
            // Backslash is escaped first so the escapes added for =, ;, # and newline are not
            // doubled.
            var escaped = c.Title.Replace("\\", "\\\\").Replace("=", "\\=").Replace(";", "\\;").Replace("#", "\\#").Replace("\n", "\\\n");
            // TIMEBASE 1/1000 makes START and END millisecond counts.
            sb.Append(CultureInfo.InvariantCulture, $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={(long)Math.Round(cStart * 1000)}\nEND={(long)Math.Round(cEnd * 1000)}\ntitle={escaped}\n");
            n++;
        }
        // Null lets the caller skip writing a chapter file and pass no chaptersFile to Convert.
        return n > 0 ? sb.ToString() : null;
    }

    // The actual conversion --------------------------------------------------------
    // loudness + burnFile are filled in by the caller after the analysis / subtitle extract.
    public static List<string> Convert(Plan plan, string output, string? burnFile = null,
        Dictionary<int, Loudness>? loudness = null, string? chaptersFile = null)
    {
        // Progress goes to stdout as key=value lines every half second, and only the file and pipe
        // protocols are allowed on the inputs.
        var t = plan.Target;
        var f = plan.File;
        var spec = t.Spec;
        var args = new List<string>
        {
            "-hide_banner", "-y", "-v", "warning", "-stats_period", "0.5",
            "-progress", "pipe:1", "-nostats", "-protocol_whitelist", "file,pipe",
        };
        // AVI sources need rebuilt PTS.
        if (f.Format == "avi") args.AddRange(new[] { "-fflags", "+genpts" });

        // Trim before -i so we copy from the nearest keyframe (fast) — accurate enough
        // for stream copy, and still frame-accurate when we re-encode and decode through.
        if (plan.Start > 0) args.AddRange(new[] { "-ss", N(plan.Start) });
        // -to sits beside -ss on the input side, so it is an absolute source time rather than a
        // duration.
        if (plan.End > 0) args.AddRange(new[] { "-to", N(plan.End) });

        args.AddRange(new[] { "-i", f.Path });

        // Cover art is an extra input so its stream index is the usual 1.
        var coverInput = !string.IsNullOrEmpty(t.CoverFile) && spec.Cover;
        // The protocol whitelist is input-scoped, so it is repeated before each extra -i.
        if (coverInput) args.AddRange(new[] { "-protocol_whitelist", "file", "-i", t.CoverFile! });

        // The chapter-cut metadata file, when present, is an input too — ffmpeg has no
        // switch that shifts chapters to start at zero, this is the only way.
        int metaInput = coverInput ? 2 : 1;
        // metaInput must match the position of this -i: index 2 when a cover input comes before
        // it, otherwise 1.
        if (chaptersFile is not null)
            args.AddRange(new[] { "-protocol_whitelist", "file", "-f", "ffmetadata", "-i", chaptersFile });

        // ---- Video
        var v = plan.Video;
        // outIndex is the output video index the cover art will take: 0 with no main video, 1 once
        // a video stream is mapped.
        int outIndex = 0;
        if (v is not null && v.Act == Act.Copy)
        {
            // Stream copy skips all filters, so the trim lands on the keyframe nearest the -ss
            // position.
            args.AddRange(new[] { "-map", $"0:{v.Src.Index}", "-c:v:0", "copy" });
            // hvc1 for HEVC in mp4/mov — see VideoEncoder.
            if (v.Src.Codec == "hevc" && spec.Key is "mp4" or "mov")
                args.AddRange(new[] { "-tag:v:0", "hvc1" });
            // MPEG-4 from AVI may carry packed B-frames; unpack them for other containers.
            if (v.Src.Codec == "mpeg4" && f.Format == "avi" && spec.Key != "avi")
                args.AddRange(new[] { "-bsf:v:0", "mpeg4_unpack_bframes" });
            // Copy and encode both leave one video output, so the cover becomes v:1.
            outIndex = 1;
        }
        else if (v is not null)
        {
            var src = v.Src;
            var (w, h) = OutSize(src, t);
            var vf = new List<string>();
            // Tone mapping goes first so later scale and format steps see SDR frames.
            if (src.Hdr && !v.KeepHdr) vf.Insert(0, ToneMap);
            if (spec.Animated)
            {
                // Animated output caps the frame rate at AnimFps, or uses AnimFps when the source
                // rate is unknown, before scaling with Lanczos.
                vf.Add("fps=" + N(Math.Min(t.AnimFps, src.Fps > 0 ? src.Fps : t.AnimFps)));
                vf.Add($"scale={w}:{h}:flags=lanczos");
            }
            else
            {
                // Non-animated output only scales when OutSize changed the size, and only
                // resamples the rate when a target rate is set.
                if (w != Planner.ShownWidth(src) || h != Planner.ShownHeight(src))
                    vf.Add($"scale={w}:{h}:flags=lanczos");
                if (t.Fps > 0) vf.Add("fps=" + N(t.Fps));
            }
            // Picture subtitles are burned with an overlay of the subtitle stream; text subtitles
            // need the extracted file given as burnFile, or no subtitle filter is added.
            var hasPicSub = plan.BurnSub is not null && plan.BurnSub.PictureSubtitle;
            if (plan.BurnSub is { TextSubtitle: true } && burnFile is not null)
                vf.Add($"subtitles=f={burnFile}");

            // GIF splits the filtered video, builds a palette with palettegen and applies it with
            // paletteuse in one graph; colours are held between 2 and 256, and looping is set to
            // infinite.
            if (spec.Key == "gif")
            {
                var dither = t.AnimDither ? "sierra2_4a" : "none";
                string gifPre = hasPicSub ? $"[0:{src.Index}][0:{plan.BurnSub!.Index}]overlay[ov];[ov]" : $"[0:{src.Index}]";
                args.AddRange(new[] { "-filter_complex",
                    $"{gifPre}{string.Join(",", vf)},split[ga][gb];[ga]palettegen=max_colors={Math.Clamp(t.AnimColours, 2, 256)}:stats_mode=diff[gp];[gb][gp]paletteuse=dither={dither}:diff_mode=rectangle[vout]" });
                args.AddRange(new[] { "-map", "[vout]", "-c:v:0", "gif", "-loop", "0" });
            }
            else
            {
                // Pixel format is added last in the chain for non-animated output.
                if (!spec.Animated) vf.Add("format=" + PixFmt(v));
                if (hasPicSub)
                {
                    // The graph always ends in the [vout] label; "null" is a pass-through filter
                    // used when no other filter is left.
                    args.AddRange(new[] { "-filter_complex",
                        $"[0:{src.Index}][0:{plan.BurnSub!.Index}]overlay[ov];[ov]{(vf.Count > 0 ? string.Join(",", vf) : "null")}[vout]" });
                    args.AddRange(new[] { "-map", "[vout]" });
                }
                else
                {
                    args.AddRange(new[] { "-filter_complex",
                        $"[0:{src.Index}]{(vf.Count > 0 ? string.Join(",", vf) : "null")}[vout]" });
                    args.AddRange(new[] { "-map", "[vout]" });
                }
                // Animated WebP uses lossy quality 55, 75 or 90 and loops forever.
                if (spec.Key == "webp")
                    args.AddRange(new[] { "-c:v:0", "libwebp_anim", "-lossless", "0",
                                          "-q:v", t.Quality == "smaller" ? "55" : t.Quality == "high" ? "90" : "75",
                                          "-loop", "0" });
                else
                    args.AddRange(VideoEncoder(v, t, src, spec.Key));
            }
            // Animated outputs get no frame-rate mode, since their rate comes from the fps filter.
            if (!spec.Animated)
            {
                // A forced rate, AVI output and intermediate codecs get a constant frame rate.
                if (t.Fps > 0 || spec.Key == "avi" || v.Family is "dnxhr" or "prores")
                {
                    // A variable-rate source with no forced rate gets its rounded average rate, so
                    // 23.976 becomes 24, or 30 when unknown.
                    if (t.Fps <= 0 && src.Vfr) args.AddRange(new[] { "-r:v:0", N(src.Fps > 0 ? Math.Round(src.Fps) : 30) });
                    args.AddRange(new[] { "-fps_mode:v:0", "cfr" });
                }
                else args.AddRange(new[] { "-fps_mode:v:0", "passthrough" });
            }
            // Set after encoding too, so the cover art always follows the main video.
            outIndex = 1;
        }

        // ---- Audio
        int ai = 0;
        // Audio output indices count up in plan order, so per-stream options for track ai match
        // the ai-th -map of audio.
        foreach (var sp in plan.Audio)
        {
            if (sp.Act == Act.Copy)
            {
                args.AddRange(new[] { "-map", $"0:{sp.Src.Index}", $"-c:a:{ai}", "copy" });
            }
            else
            {
                args.AddRange(new[] { "-map", $"0:{sp.Src.Index}" });
                args.AddRange(AudioEncoder(sp, t, ai));
                var af = AudioFilter(sp, t, loudness?.GetValueOrDefault(sp.Src.Index));
                if (af.Length > 0) args.AddRange(new[] { $"-filter:a:{ai}", af });
            }
            // Every track gets an explicit disposition so only the plan's default track is flagged
            // default.
            args.AddRange(new[] { $"-disposition:a:{ai}", sp.Default ? "default" : "0" });
            ai++;
        }

        // ---- Subtitles
        int si = 0;
        foreach (var sp in plan.Subs)
        {
            // Subtitles are either copied or converted with the encoder the plan picked for them.
            args.AddRange(new[] { "-map", $"0:{sp.Src.Index}", $"-c:s:{si}", sp.Act == Act.Copy ? "copy" : sp.Encoder });
            si++;
        }

        // ---- Cover art -> attached pic ------------------------------------------
        if (coverInput)
        {
            // An external cover image is input 1 and becomes an MJPEG attached picture at the next
            // video index.
            args.AddRange(new[] { "-map", "1:0", $"-c:v:{outIndex}", "mjpeg",
                                  $"-pix_fmt:v:{outIndex}", "yuvj420p",
                                  $"-disposition:v:{outIndex}", "attached_pic" });
            // ID3v2: picture type $03 is "Cover (front)" — optional, but some players
            // look for it by name.
            if (spec.Key == "mp3")
                args.AddRange(new[] { $"-metadata:s:v:{outIndex}", "title=Album cover",
                                      $"-metadata:s:v:{outIndex}", "comment=Cover (front)" });
        }
        else if (plan.Cover is not null)
        {
            // Video-in-MP3/M4A is an APIC / cover-art atom, not a normal track.
            args.AddRange(new[] { "-map", $"0:{plan.Cover.Src.Index}", $"-c:v:{outIndex}",
                                  plan.Cover.Act == Act.Copy ? "copy" : "mjpeg",
                                  $"-disposition:v:{outIndex}", "attached_pic" });
            // The MP3 cover metadata is repeated here for a cover taken from the source file.
            if (spec.Key == "mp3")
                args.AddRange(new[] { $"-metadata:s:v:{outIndex}", "title=Album cover",
                                      $"-metadata:s:v:{outIndex}", "comment=Cover (front)" });
        }

        // ---- Chapters / metadata ---------------------------------------------------
        var cutting = plan.Start > 0 || plan.End > 0;
        // Chapters are source-relative, so under a trim they'd point past the end of the
        // new file. When trimming, any chapter that still overlaps the range was adjusted
        // into a file-local ffmetadata input above; otherwise there are none to carry.
        args.AddRange(new[] { "-map_chapters", !spec.Chapters || !t.Chapters ? "-1" : (chaptersFile is not null ? metaInput.ToString(CultureInfo.InvariantCulture) : cutting ? "-1" : "0") });
        // With metadata turned off, global tags are dropped and only the title and one date are
        // carried over: creation_time when present, otherwise date.
        if (t.Metadata)
        {
            args.AddRange(new[] { "-map_metadata", "0" });
        }
        else
        {
            args.AddRange(new[] { "-map_metadata", "-1" });
            if (f.Tag("title").Length > 0) args.AddRange(new[] { "-metadata", "title=" + f.Tag("title") });
            var date = f.Tag("creation_time").Length > 0 ? f.Tag("creation_time") : f.Tag("date");
            if (f.Tag("creation_time").Length > 0)
                args.AddRange(new[] { "-metadata", "creation_time=" + date });
            else if (date.Length > 0)
                args.AddRange(new[] { "-metadata", "date=" + date });
        }
        // Target tags come last, so they replace any same-named tag set above.
        if (t.Tags is not null)
            foreach (var (k, val) in t.Tags)
                args.AddRange(new[] { "-metadata", k + "=" + val });

        // The 90 kHz timescale is only set when video is encoded; copied video keeps its own
        // timebase.
        if (spec.Key is "mp4" or "mov" or "m4a")
        {
            // faststart is a second full remux after ffmpeg finishes, so it is only
            // added when the target asks for it.
            if (t.FastStart) args.AddRange(new[] { "-movflags", "+faststart" });
            // Video track timebase in hardware-friendly 90 kHz units.
            if (plan.Video is { Act: Act.Encode })
                args.AddRange(new[] { "-video_track_timescale", "90000" });
        }
        // MP3 output writes ID3v2.3 tags and an ID3v1 tag as well.
        if (spec.Key == "mp3") // ID3v2.3 + a v1 tag for old players
            args.AddRange(new[] { "-id3v2_version", "3", "-write_id3v1", "1" });
        // Only added when trimming from a start point.
        if (plan.Start > 0)
            // Stream-copied subtitles otherwise keep their original first-packet time and
            // show up too early relative to the cut video.
            args.AddRange(new[] { "-copypriorss", "0" });
        // Added for any trim, whether start, end or both.
        if (plan.Start > 0 || plan.End > 0)
            // Negative pre-roll timestamps from ss/bframes would break players.
            args.AddRange(new[] { "-avoid_negative_ts", "make_zero" });

        // The larger muxing queue stops ffmpeg from failing on many streams or bursty packets, and
        // -f picks the muxer from the container spec rather than from the output file extension.
        args.AddRange(new[] { "-max_muxing_queue_size", "4096", "-f", spec.Muxer, output });
        return args;
    }
}
