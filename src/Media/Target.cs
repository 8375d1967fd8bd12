using System.Text.Json;
using System.Text.Json.Serialization;

namespace Morph.Media;

/// <summary>
/// The target format: what the produced file must be.
///
/// A goal fills in what container, codecs and quality to aim for, for a
/// family of devices. A format chosen on its own carries no device in mind.
/// </summary>
public sealed class Target
{
    /// <summary>
    /// Nulls are left out when writing, so a target with no Tags is stored without that field and
    /// reads back as null.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Goals, in the order the dropdown shows them, with the sentence that
    /// says what files under it can contain.
    /// </summary>
    public static readonly (string Key, string Title, string Describe)[] Goals =
    [
        ("any", "Any device",
            "MP4 with H.264 picture and AAC sound: the combination nearly everything plays."),
        ("apple", "Apple devices",
            "MP4 with H.264 or HEVC picture and AAC, Apple Lossless or Dolby sound."),
        ("android", "Android",
            "MP4 with H.264, HEVC, VP9 or AV1 picture and AAC, MP3 or Opus sound."),
        ("tv", "Smart TV / USB stick",
            "MP4 with H.264 or HEVC picture and AAC or Dolby Digital sound."),
        ("web", "Web",
            "MP4 with H.264 and AAC, ready to start playing while it downloads."
            + " Switch the format to WebM for VP9 and Opus."),
        ("edit", "Editing",
            "MOV with DNxHR picture and uncompressed sound:"
            + " large files that editing programs handle smoothly."),
        ("small", "Smallest that still looks good",
            "MP4 re-encoded with the most efficient encoder this PC has,"
            + " at a smaller-file quality setting."),
    ];

    /// <summary>A fresh target built from a goal.</summary>
    public static Target ForGoal(string goal)
    {
        // An unknown key finds no goal and yields a default tuple whose Title is null, so the name
        // falls back to "Any device".
        var name = Goals.FirstOrDefault(g => g.Key == goal).Title ?? "Any device";
        // Goal is set before the switch because the default branch overwrites it with "any" for
        // any key it does not know.
        var t = new Target { Name = name, Goal = goal };
        switch (goal)
        {
            case "apple":
                t.VideoOk = ["h264", "hevc"];
                t.AudioOk = ["aac", "alac", "ac3", "eac3", "mp3"];
                break;
            case "android":
                t.VideoOk = ["h264", "hevc", "vp9", "av1"];
                t.AudioOk = ["aac", "mp3", "opus"];
                break;
            case "tv":
                t.VideoOk = ["h264", "hevc"];
                t.AudioOk = ["aac", "ac3", "eac3", "mp3"];
                break;
            case "web":
                t.VideoOk = ["h264"];
                // Only H.264 is accepted here, and it must also be 8-bit, so a 10-bit H.264 source
                // is not kept as it is.
                t.Need8Bit = true;
                t.AudioOk = ["aac", "mp3"];
                // HDR through H.264 looks wrong on most pages.
                t.Hdr = "sdr";
                break;
            case "edit":
                // Editing fixes the codecs outright and leaves VideoOk and AudioOk empty, so
                // nothing from the source is matched for keeping.
                t.Container = "mov";
                t.Video = "dnxhr";
                t.Audio = "pcm";
                t.Subtitles = "none";
                break;
            case "small":
                t.Video = "hevc";
                // Forced so that a source already in HEVC is still re-encoded at the smaller-file
                // quality rather than kept.
                t.ForceVideo = true;
                t.Quality = "smaller";
                t.Audio = "aac";
                t.AudioKbps = 128;
                break;
            default:
                // This branch serves "any" and every unrecognised key alike, so both give the same
                // settings.
                t.Goal = "any";
                t.VideoOk = ["h264"];
                t.Need8Bit = true;
                t.AudioOk = ["aac", "mp3"];
                t.Hdr = "sdr";
                break;
        }
        return t;
    }

    /// <summary>A format chosen from the Format dropdown, with no device in mind.</summary>
    public static Target ForFormat(string container)
    {
        var c = Containers.Get(container);
        // The goal is left empty and the lists stay empty, so the summary reads "picture kept as
        // it is when it fits" for such a target.
        return new Target { Name = c.Label, Goal = "", Container = c.Key };
    }

    // ── What the result is called ──

    /// <summary>The name shown for the target, in the goal dropdown and the summary.</summary>
    public string Name { get; set; } = "Any device";

    /// <summary>Which preset the goal came from, for when it is loaded again.</summary>
    public string Goal { get; set; } = "any";

    // ── Container ──

    /// <summary>mp4, m4v, mov, mkv, webm, avi, mxf, ogv, gif, webp, png, mka, mp3, aac, flac, opus, wav or m4b.</summary>
    public string Container { get; set; } = "mp4";

    // ── Video ──

    /// <summary>The codec family written into the file.</summary>
    public string Video { get; set; } = "auto";

    /// <summary>
    /// Families that may be kept. Under auto, a picture in one of
    /// these is kept exactly as it is.
    /// </summary>
    public List<string> VideoOk { get; set; } = [];

    /// <summary>
    /// Whether the picture must be decoded and written again. auto keeps it
    /// when <see cref="VideoOk"/> allows.
    /// </summary>
    public bool ForceVideo { get; set; }

    /// <summary>faithful, high, smaller.</summary>
    public string Quality { get; set; } = "faithful";

    /// <summary>No taller than this. The width follows the shape. 0 keeps the picture.</summary>
    public int MaxHeight { get; set; }

    /// <summary>Frames a second. 0 keeps it.</summary>
    public double Fps { get; set; }

    /// <summary>auto, sdr or keep.</summary>
    public string Hdr { get; set; } = "auto";

    /// <summary>Whether a hardware encoder may be used.</summary>
    public bool Hardware { get; set; } = true;

    /// <summary>The picture must be written with 8-bit colour: browsers and mobile decoders.</summary>
    public bool Need8Bit { get; set; }

    // ── Audio ──

    /// <summary>The codec family written into the file.</summary>
    public string Audio { get; set; } = "auto";

    /// <summary>Families that may be kept. Under auto, sound in one of these is kept.</summary>
    public List<string> AudioOk { get; set; } = [];

    /// <summary>kbps. 0 uses the codec's own setting.</summary>
    public int AudioKbps { get; set; }

    /// <summary>Hz. 0 keeps it.</summary>
    public int SampleRate { get; set; }

    /// <summary>keep, mono or stereo.</summary>
    public string Channels { get; set; } = "keep";

    /// <summary>all, first or an index.</summary>
    public string AudioTracks { get; set; } = "all";

    /// <summary>The track that starts selected in the player. -1 takes the source's own default.</summary>
    public int DefaultAudio { get; set; } = -1;

    /// <summary>Evens the loudness out across the file.</summary>
    public bool Normalize { get; set; }

    // ── Subtitles ──

    /// <summary>keep, burn, none.</summary>
    public string Subtitles { get; set; } = "keep";

    /// <summary>Which subtitle track to draw when burning, by its index among the file's subtitle tracks.</summary>
    public int BurnTrack { get; set; }

    /// <summary>Also write the chosen subtitle track out as its own SRT file.</summary>
    public bool ExtractSrt { get; set; }

    // ── Cut ──

    /// <summary>Start of the part to keep, in seconds. 0 keeps it from the start.</summary>
    public double Start { get; set; }

    /// <summary>End of the part to keep, in seconds. 0 keeps it to the end.</summary>
    public double End { get; set; }

    /// <summary>
    /// precise: cut at the exact frame, which means re-encoding. clean: cut on
    /// a picture boundary without re-encoding, so the cut can start a moment early.
    /// </summary>
    public string Cut { get; set; } = "clean";

    /// <summary>
    /// Zero means no bound on either side, so a start or end above zero marks a cut. Ignored in
    /// JSON because it is derived.
    /// </summary>
    [JsonIgnore] public bool Trimmed => Start > 0 || End > 0;

    // ── Other ──

    /// <summary>Keep chapter marks.</summary>
    public bool Chapters { get; set; } = true;

    /// <summary>Keep title, artist, album, year and comment tags.</summary>
    public bool Metadata { get; set; } = true;

    /// <summary>
    /// Tags to write instead of copying: field name to value. When set,
    /// <see cref="Metadata"/> is ignored and the file gets exactly these.
    /// </summary>
    public Dictionary<string, string>? Tags { get; set; }

    /// <summary>Put the index at the start of the file so playback can begin before the download ends.</summary>
    public bool FastStart { get; set; } = true;

    /// <summary>A JPEG or PNG to carry inside the file as an attachment.</summary>
    public string? CoverFile { get; set; }

    // ── GIF / WebP ──

    /// <summary>Pixels wide. The height follows the shape.</summary>
    public int AnimWidth { get; set; } = 480;

    /// <summary>Frames a second.</summary>
    public double AnimFps { get; set; } = 12;

    /// <summary>GIF only. How many colours.</summary>
    public int AnimColours { get; set; } = 256;

    /// <summary>GIF only.</summary>
    public bool AnimDither { get; set; } = true;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static Target FromJson(string json)
    {
        // A JSON "null" deserialises to null and malformed JSON throws; both come back as a target
        // with every default.
        try { return JsonSerializer.Deserialize<Target>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// A round trip through JSON gives new lists and a new tag dictionary. Only the ignored,
    /// derived properties are skipped.
    /// </summary>
    public Target Clone() => FromJson(ToJson());

    [JsonIgnore] public ContainerSpec Spec => Containers.Get(Container);

    /// <summary>
    /// One line saying what the result will be, for the queue.
    /// </summary>
    public string Summary()
    {
        var c = Spec;
        var parts = new List<string> { c.Label };

        if (c.Animated)
        {
            // With 0.#, 12 shows as "12" and 12.5 shows as "12.5". The colour count is added only
            // for GIF.
            parts.Add($"{AnimWidth} px wide, {AnimFps:0.#} frames a second"
                + (Container == "gif" ? $", {AnimColours} colours" : ""));
        }
        else
        {
            // Audio-only containers get no picture phrase. Under auto, only families the container
            // accepts are named, and an empty c.Video accepts all. If none fit, the first allowed
            // family is still named so the phrase never ends empty. With VideoOk h264 and hevc in
            // a container listing only h264, it reads "picture kept when it is" plus the H.264
            // label.
            if (!c.AudioOnly)
                parts.Add(Video switch
                {
                    "copy" => "picture always kept as it is",
                    "auto" when VideoOk.Count > 0 =>
                        "picture kept when it is "
                        + string.Join(" or ", VideoOk.Where(v => c.Video.Contains(v) || c.Video.Length == 0)
                                                        .DefaultIfEmpty(VideoOk[0])
                                                        .Select(Containers.FamilyLabel)),
                    "auto" => "picture kept as it is when it fits",
                    _ => "picture " + (ForceVideo ? "re-encoded to " : "as ")
                                    + Containers.FamilyLabel(Video),
                });
            // The sound phrase is always added, for audio-only containers too. A bitrate shows
            // only when it is above zero.
            parts.Add(Audio switch
            {
                "auto" => "sound kept when it fits",
                "copy" => "sound kept as it is",
                _ => "sound as " + Containers.FamilyLabel(Audio)
                              + (AudioKbps > 0 ? $" {AudioKbps} kbps" : ""),
            });
            if (MaxHeight > 0) parts.Add($"no taller than {MaxHeight} px");
            if (Fps > 0) parts.Add($"{Fps:0.###} frames a second");
            // Quality concerns the picture, so audio-only targets do not mention it.
            if (Quality != "faithful" && !c.AudioOnly)
                parts.Add(Quality == "smaller" ? "smaller files" : "high quality");
            if (Channels != "keep") parts.Add(Channels);
            if (Normalize) parts.Add("loudness evened out");
            if (Subtitles == "burn") parts.Add("subtitles burned in");
            if (Subtitles == "none") parts.Add("no subtitles");
            if (!Metadata) parts.Add("tags removed");
        }

        // Parts are joined with "; " and end with a period, for example "MP4; picture kept as it
        // is when it fits; sound kept when it fits; no subtitles.".
        return string.Join("; ", parts) + ".";
    }
}
