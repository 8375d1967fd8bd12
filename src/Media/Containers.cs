using System.Linq;

namespace Morph.Media;

/// <summary>
/// One record per output container: what it is called, what it can hold, and what
/// the user is most likely to want inside it when they pick it with "let Morph
/// choose". Pure data - no ffmpeg strings live here (that is <see cref="Builder"/>).
/// </summary>
/// <param name="Key">Stable id, also the preference value and job output container.</param>
/// <param name="Label">The name shown to people - a container name.</param>
/// <param name="Ext">Output extension, lowercase with dot.</param>
/// <param name="Muxer">ffmpeg's <c>-f</c> name - never user-facing, never translated.</param>
public sealed record ContainerSpec(
    string Key,
    string Label,
    string Ext,
    string Muxer,
    string[] Video,
    string[] Audio,
    string? TextSub,
    string[] PicSubs,
    bool Chapters,
    bool Cover,
    bool OneAudio,
    string[] VideoPrefer,
    string[] AudioPrefer)
{
    /// <summary>Audio-only outputs: there is no video smarts to explain.</summary>
    public bool AudioOnly => Video.Length == 0 && !Animated;

    /// <summary>GIF and animated WebP: video out, but with no audio stream at all.</summary>
    public bool Animated => Key is "gif" or "webp";

    /// <summary>
    /// A TextSub of "" still counts as subtitle support, since only null means none. MKV uses ""
    /// and also lists picture subtitles.
    /// </summary>
    public bool Subtitles => TextSub != null || PicSubs.Length != 0;
}

/// <summary>
/// ContainerSpec.Key values must be unique, because Get returns the first match.
/// </summary>
public static class Containers
{
    /// <summary>
    /// WAV takes this list as its whole audio set, and MOV and MKV include it, so adding a PCM
    /// variant here widens all three.
    /// </summary>
    private static readonly string[] Pcm = ["pcm_s16le", "pcm_s24le", "pcm_s32le", "pcm_f32le", "pcm_u8", "pcm_s16be", "pcm_s24be"];
    /// <summary>
    /// Shared with no other entry; this is the broadest video set of any container.
    /// </summary>
    private static readonly string[] MkvVideo = ["h264", "hevc", "av1", "vp9", "vp8", "mpeg4", "mpeg2video", "mpeg1video", "msmpeg4v3", "vc1", "wmv3", "prores", "dnxhd", "mjpeg", "theora", "ffv1"];
    /// <summary>
    /// The spread appends every PCM variant to MKV's audio list.
    /// </summary>
    private static readonly string[] MkvAudio = ["aac", "mp3", "mp2", "ac3", "eac3", "dts", "truehd", "flac", "alac", "opus", "vorbis", .. Pcm];

    /// <summary>Order here is the order of the "best for…" list.</summary>
    public static readonly ContainerSpec[] All =
    [
        new("mp4", "MP4", ".mp4", "mp4", ["h264", "hevc", "av1", "vp9", "mpeg4", "mpeg2video"],
            ["aac", "mp3", "ac3", "eac3", "alac", "opus"], "mov_text", [], true, true, false,
            ["h264", "hevc", "av1", "mpeg4"], ["aac", "mp3"]),
        new("mkv", "MKV", ".mkv", "matroska", MkvVideo, MkvAudio, "",
            ["hdmv_pgs_subtitle", "dvd_subtitle", "dvb_subtitle"], true, false, false,
            ["h264", "hevc", "av1", "vp9", "mpeg4"], ["aac", "opus", "mp3", "flac"]),
        new("mov", "MOV", ".mov", "mov", ["h264", "hevc", "prores", "dnxhd", "mjpeg", "mpeg4"],
            ["aac", "alac", "mp3", "ac3", .. Pcm], "mov_text", [], true, true, false,
            ["h264", "hevc", "dnxhr", "prores", "mpeg4"], ["aac", "pcm"]),
        new("webm", "WebM", ".webm", "webm", ["vp9", "vp8", "av1"], ["opus", "vorbis"], "webvtt", [], true, false, false,
            ["vp9", "av1", "vp8"], ["opus", "vorbis"]),
        new("avi", "AVI", ".avi", "avi", ["mpeg4", "msmpeg4v3", "mjpeg"], ["mp3", "ac3", "mp2", "pcm_s16le", "pcm_u8"],
            null, [], false, false, false, ["mpeg4", "mjpeg"], ["mp3"]),
        new("gif", "Animated GIF", ".gif", "gif", ["gif"], [], null, [], false, false, false, ["gif"], []),
        new("webp", "Animated WebP", ".webp", "webp", ["webp"], [], null, [], false, false, false, ["webp"], []),
        new("mp3", "MP3", ".mp3", "mp3", [], ["mp3"], null, [], true, true, true, [], ["mp3"]),
        new("m4a", "AAC (M4A)", ".m4a", "ipod", [], ["aac", "alac"], null, [], true, true, true, [], ["aac", "alac"]),
        new("opus", "Opus", ".opus", "opus", [], ["opus"], null, [], true, false, true, [], ["opus"]),
        new("ogg", "OGG", ".ogg", "ogg", [], ["vorbis", "opus", "flac"], null, [], true, false, true, [], ["vorbis"]),
        new("flac", "FLAC", ".flac", "flac", [], ["flac"], null, [], false, true, true, [], ["flac"]),
        new("wav", "WAV", ".wav", "wav", [], Pcm, null, [], false, false, true, [], ["pcm"]),
    ];

    /// <summary>Falls back to the first entry rather than ever returning null - the preference
    /// is user-editable text and must never be able to break conversion.</summary>
    public static ContainerSpec Get(string key) => All.FirstOrDefault(c => c.Key == key) ?? All[0];

    /// <summary>The ffmpeg demuxer that reads files of this container, or <c>null</c>
    /// where none is named.</summary>
    public static string? Reader(ContainerSpec spec) => spec.Key switch
    {
        "mp4" or "mov" or "m4a" => "mov",
        "mkv" or "webm" => "matroska",
        "avi" => "avi",
        "mp3" => "mp3",
        "ogg" or "opus" => "ogg",
        "flac" => "flac",
        "wav" => "wav",
        "gif" => "gif",
        _ => null,
    };

    /// <summary>
    /// Whether a codec belongs to a family. DNxHD and its higher-resolution sibling DNxHR are how
    /// ffmpeg names the same family, so DNxHR must also find a DNxHD offer rather than reading as
    /// unsupported in a container that in fact carries it.
    /// </summary>
    public static bool IsFamily(string codec, string family) => family switch
    {
        "dnxhr" => codec == "dnxhd",
        "pcm" => codec.StartsWith("pcm_", System.StringComparison.Ordinal),
        _ => codec == family
    };

    /// <summary>
    /// This is the inverse of IsFamily's grouping: dnxhd maps to "dnxhr" and every pcm_ id maps to
    /// "pcm", so both agree. For example, "pcm_s24le" gives "pcm".
    /// </summary>
    public static string FamilyOf(string codec) => codec == "dnxhd" ? "dnxhr" : codec.StartsWith("pcm_", System.StringComparison.Ordinal) ? "pcm" : codec;

    /// <summary>
    /// Families without an entry here fall back to Names.Codec, so a plain codec id still gets a
    /// readable name.
    /// </summary>
    public static string FamilyLabel(string family) => family switch
    {
        "h264" => "H.264", "hevc" => "HEVC (H.265)", "av1" => "AV1", "vp9" => "VP9", "vp8" => "VP8",
        "mpeg4" => "MPEG-4", "prores" => "ProRes", "dnxhr" => "DNxHR", "mjpeg" => "Motion JPEG",
        "aac" => "AAC", "mp3" => "MP3", "opus" => "Opus", "vorbis" => "Vorbis", "flac" => "FLAC",
        "alac" => "Apple Lossless", "pcm" => "uncompressed PCM", "gif" => "GIF", "webp" => "WebP",
        _ => Names.Codec(family),
    };
}
