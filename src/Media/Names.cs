/*
 * Turns ffmpeg's machine identifiers into display text using case-insensitive lookup tables. Each
 * lookup falls back to a derived or unchanged string, so it always returns a string. Codec,
 * Channels, Container and Language do not depend on one another. Containers.FamilyLabel falls back
 * to Codec for families it does not name itself.
 */
using System.Collections.Generic;
using System.IO;

namespace Morph.Media;

/// <summary>
/// Human names for the machine identifiers ffmpeg reports: codecs, channel layouts,
/// containers, languages. Appearance only - never an engine flag, never a file name.
/// </summary>
public static class Names
{
    /// <summary>
    /// A case-insensitive set of subtitle codec ids that carry text, so "SubRip" matches "subrip".
    /// </summary>
    public static readonly HashSet<string> TextSubs = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "mov_text", "text", "microdvd", "subviewer", "sami",
        "realtext", "stl", "jacosub", "mpl2", "vplayer", "pjs", "eia_608", "ttml",
    };

    /// <summary>
    /// Keys match case-insensitively, so "H264" finds "H.264". Some ids share one label, such as
    /// subrip and srt, or wmav1 and wmav2.
    /// </summary>
    private static readonly Dictionary<string, string> Codecs = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["h264"] = "H.264", ["hevc"] = "HEVC (H.265)", ["av1"] = "AV1", ["vp9"] = "VP9",
        ["vp8"] = "VP8", ["mpeg4"] = "MPEG-4", ["mpeg2video"] = "MPEG-2", ["mpeg1video"] = "MPEG-1",
        ["msmpeg4v3"] = "DivX 3", ["msmpeg4v2"] = "MS MPEG-4", ["wmv3"] = "WMV 9", ["wmv2"] = "WMV 8",
        ["wmv1"] = "WMV 7", ["vc1"] = "VC-1", ["prores"] = "ProRes", ["dnxhd"] = "DNxHD/DNxHR",
        ["mjpeg"] = "Motion JPEG", ["theora"] = "Theora", ["h263"] = "H.263", ["flv1"] = "Flash Video",
        ["gif"] = "GIF", ["webp"] = "WebP", ["png"] = "PNG", ["rawvideo"] = "uncompressed video",
        ["vvc"] = "VVC (H.266)", ["cfhd"] = "CineForm", ["dvvideo"] = "DV", ["ffv1"] = "FFV1",
        ["aac"] = "AAC", ["mp3"] = "MP3", ["mp2"] = "MP2", ["opus"] = "Opus", ["vorbis"] = "Vorbis",
        ["flac"] = "FLAC", ["alac"] = "Apple Lossless", ["ac3"] = "Dolby Digital (AC-3)",
        ["eac3"] = "Dolby Digital Plus (E-AC-3)", ["dts"] = "DTS", ["truehd"] = "Dolby TrueHD",
        ["mlp"] = "MLP", ["wmav2"] = "WMA", ["wmav1"] = "WMA", ["wmapro"] = "WMA Pro",
        ["wmalossless"] = "WMA Lossless", ["amr_nb"] = "AMR", ["amr_wb"] = "AMR-WB",
        ["ac4"] = "Dolby AC-4", ["wavpack"] = "WavPack", ["ape"] = "Monkey's Audio",
        ["speex"] = "Speex", ["subrip"] = "SRT", ["srt"] = "SRT", ["ass"] = "ASS", ["ssa"] = "SSA",
        ["webvtt"] = "WebVTT", ["mov_text"] = "MP4 text", ["text"] = "plain text",
        ["hdmv_pgs_subtitle"] = "Blu-ray PGS", ["dvd_subtitle"] = "DVD", ["dvb_subtitle"] = "DVB",
        ["eia_608"] = "closed captions",
    };

    /// <summary>
    /// Tries the table first, then the pcm_ and adpcm_ prefixes, then empty, then upper case. For
    /// example, "pcm_s24le" gives "uncompressed PCM" and "cinepak" gives "CINEPAK". Unlike the
    /// table, the prefix checks are case-sensitive.
    /// </summary>
    public static string Codec(string id) => Codecs.TryGetValue(id, out var n) ? n
        : id.StartsWith("pcm_", System.StringComparison.Ordinal) ? "uncompressed PCM"
        : id.StartsWith("adpcm_", System.StringComparison.Ordinal) ? "ADPCM"
        : id.Length == 0 ? "unknown" : id.ToUpperInvariant();

    /// <summary>
    /// Mono, stereo, 5.1 and 7.1 ignore layout, and zero yields an empty string. Other counts use
    /// the layout when it is given: 4 with "quad" gives "quad", and 3 with no layout gives "3
    /// channels".
    /// </summary>
    public static string Channels(int n, string layout = "") => n switch
    {
        1 => "mono", 2 => "stereo", 6 => "5.1", 8 => "7.1", 0 => "",
        _ => layout.Length > 0 ? layout : n + " channels",
    };

    /// <summary>The container as a person names it, keeping the actual file's own
    /// variant: .mov stays "MOV", .m4a and .m4b stay "M4A" (audiobooks), .3gp stays
    /// "3GP".</summary>
    public static string Container(string format, string path)
    {
        // Lower-cased extension without its dot, or an empty string when the path has none.
        string e = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Contains rather than equality, so a comma-separated format list such as "matroska,webm"
        // still matches, and the extension picks the variant.
        if (format.Contains("matroska")) return e == "webm" ? "WebM" : e == "mka" ? "MKA" : "MKV";
        // For example, format "mov,mp4,m4a,3gp" with path "book.m4b" gives "M4A", and an unlisted
        // extension gives "MP4".
        if (format.Contains("mp4")) return e switch { "mov" or "qt" => "MOV", "m4a" or "m4b" => "M4A", "3gp" => "3GP", "m4v" => "M4V", _ => "MP4" };
        // Other formats must match exactly. An unknown format shows the upper-cased extension, or
        // the upper-cased format when there is no extension, as with "mxf" and "clip.mxf" giving
        // "MXF".
        return format switch
        {
            "avi" => "AVI", "asf" => e == "wma" ? "WMA" : "WMV", "mpegts" => "MPEG-TS",
            "mpeg" => "MPEG", "flv" => "FLV", "ogg" => e == "opus" ? "Opus" : "OGG",
            "mp3" => "MP3", "flac" => "FLAC", "wav" => "WAV", "aac" => "AAC",
            "gif" => "GIF", "webp_pipe" => "WebP", "aiff" => "AIFF", "ac3" => "AC-3",
            "dts" => "DTS", _ => e.Length > 0 ? e.ToUpperInvariant() : format.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Holds two-letter codes and both three-letter forms where two exist, such as "fra" and "fre",
    /// all matched case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Languages = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "English", ["en"] = "English", ["hin"] = "Hindi", ["hi"] = "Hindi",
        ["fra"] = "French", ["fre"] = "French", ["fr"] = "French", ["deu"] = "German",
        ["ger"] = "German", ["de"] = "German", ["spa"] = "Spanish", ["es"] = "Spanish",
        ["ita"] = "Italian", ["it"] = "Italian", ["por"] = "Portuguese", ["pt"] = "Portuguese",
        ["rus"] = "Russian", ["ru"] = "Russian", ["jpn"] = "Japanese", ["ja"] = "Japanese",
        ["kor"] = "Korean", ["ko"] = "Korean", ["zho"] = "Chinese", ["chi"] = "Chinese",
        ["zh"] = "Chinese", ["ara"] = "Arabic", ["ar"] = "Arabic", ["urd"] = "Urdu",
        ["ur"] = "Urdu", ["tam"] = "Tamil", ["tel"] = "Telugu", ["ben"] = "Bengali",
        ["pan"] = "Punjabi", ["mar"] = "Marathi", ["guj"] = "Gujarati", ["mal"] = "Malayalam",
        ["kan"] = "Kannada", ["nld"] = "Dutch", ["dut"] = "Dutch", ["tur"] = "Turkish",
        ["pol"] = "Polish", ["swe"] = "Swedish", ["tha"] = "Thai", ["vie"] = "Vietnamese",
        ["ind"] = "Indonesian",
    };

    /// <summary>
    /// An unknown code, including an empty one, is returned unchanged.
    /// </summary>
    public static string Language(string code) => Languages.TryGetValue(code, out var n) ? n : code;
}
