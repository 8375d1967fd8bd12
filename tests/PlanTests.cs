/*
 * Checks what Planner decides and what Converter then makes. The first tests build real files with
 * ffmpeg, plan and run them through Convert and probe the result. The later ones build MediaFile
 * values by hand with Made, V, A and S and look only at the plan. Caps is read once and shared, so
 * every plan is made against the encoders found on this machine; with no H.264 encoder there, some
 * cases come out Refused.
 */
using Morph.Core;
using Morph.Media;

namespace Morph.Tests;

public class PlanTests
{
    /// <summary>
    /// Read once for the class, so every plan here sees the same encoders.
    /// </summary>
    static readonly Capabilities Caps = Capabilities.Get();

    /// <summary>Plans and runs a job as the queue's RunOne does.</summary>
    static (Job Job, Outcome Outcome, MediaFile Result) Convert(string source, Target target)
    {
        var f = Media.Read(source);
        var job = new Job { Source = f, Target = target, Plan = Planner.Make(f, target, Caps) };
        // The result sits beside the source with " (converted)" added, so the film.mkv under the
        // "any" goal becomes "film (converted)" with the target's extension.
        job.Output = Path.Combine(Path.GetDirectoryName(source)!, Naming.Apply("{name} (converted)", source, target));
        var outcome = new Converter().Run(job);
        Assert.True(outcome.Ok, outcome.Message);
        return (job, outcome, Media.Read(job.Output));
    }

    [Fact]
    public void Mkv_with_h264_and_mp3_is_rewrapped_instantly_and_recorded()
    {
        // Under the "any" goal an MKV with H.264 and MP3 only needs a new container, MP4.
        var (job, outcome, result) = Convert(Media.Video("film.mkv", "libx264", "libmp3lame"), Target.ForGoal("any"));
        Assert.Equal(PlanKind.Instant, job.Plan.Kind);
        Assert.Equal("Instant, no quality loss", outcome.Message);
        Assert.Equal("MP4", result.Container);
        Assert.Equal(["h264", "mp3"], result.Streams.Select(s => s.Codec));
        Assert.InRange(result.Duration, 1.8, 2.3);
        // A successful run leaves no partial file behind.
        Assert.False(File.Exists(job.Output + Journal.PartSuffix));

        // Convert does not record the run, so it is recorded here to check the history row.
        Work.Record("Convert", job.Source, job.Output, job.Plan, job.Seconds, job.OutputSize, job.Target);
        var row = Session.Data.History(1).Single();
        Assert.Equal((job.Output, "Instant", "MKV · H.264 · MP3", "MP4 · H.264 · MP3"), (row.Output, row.Kind, row.From, row.To));
    }

    [Fact]
    public void Dolby_sound_becomes_mp3_while_the_picture_is_copied()
    {
        // AC-3 sound is re-encoded to MP3 while the H.264 picture is copied, which makes the plan
        // Partial.
        var (job, _, result) = Convert(Media.Video("film.mkv", "libx264", "ac3"), Target.ForGoal("any"));
        Assert.Equal(PlanKind.Partial, job.Plan.Kind);
        Assert.Equal((Act.Copy, Act.Encode), (job.Plan.Video!.Act, job.Plan.Audio.Single().Act));
        Assert.Equal(["h264", "mp3"], result.Streams.Select(s => s.Codec));
    }

    [Fact]
    public void Webm_re_encodes_to_vp9_and_opus()
    {
        // WebM cannot hold H.264 or MP3, so both are made again with the VP9 and Opus encoders.
        var (job, _, result) = Convert(Media.Video("film.mkv", "libx264", "libmp3lame"), Target.ForFormat("webm"));
        Assert.Equal(PlanKind.Reencode, job.Plan.Kind);
        Assert.Equal(("libvpx-vp9", "libopus"), (job.Plan.Video!.Encoder, job.Plan.Audio.Single().Encoder));
        Assert.Equal(["vp9", "opus"], result.Streams.Select(s => s.Codec));
        Assert.Contains("WebM cannot hold H.264", job.Plan.Lines[0]);
    }

    [Fact]
    public void A_clean_cut_keeps_the_part_asked_for()
    {
        // At the test picture's 25 fps, "-g 25" puts a keyframe every second, so a clean cut from
        // 1 to 3 seconds can start on one.
        var source = Media.Make("film.mkv", [.. Media.Picture(4), .. Media.Sound(4), "-c:v", "libx264", "-g", "25", "-c:a", "libmp3lame"]);
        var t = Target.ForFormat("mkv");
        (t.Start, t.End, t.Cut) = (1, 3, "clean");
        var (job, _, result) = Convert(source, t);
        Assert.True(job.Plan.CleanCut);
        Assert.Equal(PlanKind.Instant, job.Plan.Kind);
        // About 2 seconds are kept; the range allows for a clean cut that starts a little early.
        Assert.InRange(result.Duration, 1.7, 2.4);

        // An exact cut starts on the frame asked for, so the picture is made again.
        t.Cut = "precise";
        // The same source and range, planned again with an exact cut.
        var exact = Planner.Make(job.Source, t, Caps);
        Assert.Equal((PlanKind.Reencode, false), (exact.Kind, exact.CleanCut));
        Assert.Contains("an exact cut needs it", exact.Lines[0]);
    }

    [Fact]
    public void A_cut_flac_file_gets_its_own_length()
    {
        // A 5-second FLAC, trimmed into its own format, which Joiner.SpecFor gives.
        var f = Media.Read(Media.Make("song.flac", [.. Media.Sound(5), "-c:a", "flac"]));
        var t = Target.ForFormat(Joiner.SpecFor(f).Key);
        (t.Start, t.End, t.Cut) = (1, 2.5, "clean");
        var (job, _, result) = Convert(f.Path, t);
        Assert.Contains("its length written again", job.Plan.Lines.Single());
        Assert.Equal("flac", result.Streams.Single().Codec);
        // 1 to 2.5 seconds is 1.5 seconds, give or take a tenth.
        Assert.InRange(result.Duration, 1.4, 1.6);
    }

    [Fact]
    public void Queued_files_never_aim_at_the_same_result_or_overwrite_unasked()
    {
        var source = Media.Video("clip.mkv", "libx264", "libmp3lame");
        // With this pattern, clip.mkv to MP4 is named "clip (MP4).mp4".
        var settings = new Settings { Pattern = "{name} ({format})" };
        var first = new Job { Source = Media.Read(source), Target = Target.ForFormat("mp4") };
        var second = new Job { Source = first.Source, Target = first.Target };
        try
        {
            Work.PlaceOutput(first, settings);
            Work.Jobs.Add(first);
            // The first job is already in the queue, so its output counts as taken and the second
            // gets " (2)".
            Work.PlaceOutput(second, settings);
            var dir = Path.GetDirectoryName(source)!;
            Assert.Equal(Path.Combine(dir, "clip (MP4).mp4"), first.Output);
            Assert.Equal(Path.Combine(dir, "clip (MP4) (2).mp4"), second.Output);

            // In folder mode the result goes into the chosen folder under the same pattern.
            settings.OutputMode = "folder";
            settings.OutputFolder = Path.Combine(Media.Dir, "results");
            Work.PlaceOutput(first, settings);
            Assert.Equal(Path.Combine(Media.Dir, "results", "clip (MP4).mp4"), first.Output);
        }
        finally { Work.Jobs.Clear(); }

        // A result that is already there is left alone unless overwriting was allowed.
        Directory.CreateDirectory(settings.OutputFolder);
        // An empty file stands where the first result would go.
        File.WriteAllText(first.Output, "");
        first.Plan = Planner.Make(first.Source, first.Target, Caps);
        Assert.True(Work.Conflict(first));
        var outcome = new Converter().Run(first);
        Assert.False(outcome.Ok);
        Assert.Equal("clip (MP4).mp4 is already there, and Morph does not overwrite files without being told to.", outcome.Message);
        // The existing file is still empty, so nothing was written over it.
        Assert.Equal(0, new FileInfo(first.Output).Length);
    }

    [Fact]
    public void A_webm_under_the_web_goal_switched_to_webm_is_kept_as_it_is()
    {
        // A one-second VP9 and Opus WebM; "-deadline realtime" keeps the VP9 encode quick.
        var f = Media.Read(Media.Make("clip.webm", [.. Media.Picture(1), .. Media.Sound(1), "-c:v", "libvpx-vp9", "-deadline", "realtime", "-c:a", "libopus"]));
        var t = Target.ForGoal("web");
        t.Container = "webm";
        // The web goal switched to WebM finds the file already fits, so nothing is made again.
        Assert.Equal(PlanKind.Instant, Planner.Make(f, t, Caps).Kind);
    }

    [Fact]
    public void An_exact_cut_makes_the_picture_again_in_its_own_family()
    {
        var f = Media.Read(Media.Make("film.mkv", [.. Media.Picture(1), "-c:v", "libvpx-vp9", "-deadline", "realtime"]));
        var t = Target.ForFormat("mkv");
        (t.Start, t.Cut) = (0.5, "precise");
        // An exact cut from 0.5 seconds re-encodes a VP9 picture with the VP9 encoder, not one
        // from another family.
        var video = Planner.Make(f, t, Caps).Video!;
        Assert.Equal((Act.Encode, "vp9", "libvpx-vp9"), (video.Act, video.Family, video.Encoder));
    }

    // The rules below are read off made-up files: what ffprobe would have said of them.
    static MediaFile Made(params StreamInfo[] streams) =>
        new() { Path = "/films/film.mkv", Format = "matroska,webm", Duration = 60, Size = 1_000_000, Streams = [.. streams] };

    /// <summary>
    /// The width follows from the height at 16:9: 1080 rows give 1920, 720 give 1280.
    /// </summary>
    static StreamInfo V(string codec, int height = 1080, int depth = 8, string pix = "yuv420p") =>
        new() { Kind = Kind.Video, Codec = codec, Width = height * 16 / 9, Height = height, BitDepth = depth, PixFmt = pix, Fps = 25 };

    /// <summary>
    /// Index counts the video as stream 0, so audio ordinal 0 is stream 1; Ordinal is the track's
    /// place among the audio.
    /// </summary>
    static StreamInfo A(string codec, int ordinal, bool isDefault = false) =>
        new() { Kind = Kind.Audio, Codec = codec, Index = ordinal + 1, Ordinal = ordinal, Channels = 2, SampleRate = 48000, Default = isDefault };

    /// <summary>
    /// Subtitle indexes start at 10, well clear of the audio ones.
    /// </summary>
    static StreamInfo S(string codec, int ordinal) =>
        new() { Kind = Kind.Subtitle, Codec = codec, Index = 10 + ordinal, Ordinal = ordinal };

    [Fact]
    public void Refusals_give_their_reason()
    {
        var asked = Target.ForFormat("mkv");
        asked.Video = "h264";
        // H.264 asked for by name cannot be made here, so the plan is refused with the reason.
        var plan = Planner.Make(Made(V("vp9"), A("opus", 0)), asked, Caps);
        Assert.Equal(PlanKind.Refused, plan.Kind);
        Assert.Equal("H.264 cannot be made on this PC: neither the graphics card nor Windows has a working encoder for it, and Morph does not bring one.", plan.Refusal);

        var copy = Target.ForFormat("mp4");
        copy.Video = "copy";
        // Copying a VP8 picture into MP4 is refused because MP4 cannot hold it.
        Assert.Equal("The picture cannot be kept as it is: MP4 cannot hold VP8.", Planner.Make(Made(V("vp8"), A("aac", 0)), copy, Caps).Refusal);

        var locked = Made(V("h264"));
        locked.Drm = "Its tracks are stored encrypted.";
        Assert.Equal(Drm.Refusal, Planner.Make(locked, Target.ForFormat("mkv"), Caps).Refusal);
        // An MP3 target from a file with no sound has nothing to make.
        Assert.Equal(PlanKind.Refused, Planner.Make(Made(V("h264")), Target.ForFormat("mp3"), Caps).Kind);
    }

    [Fact]
    public void Soundtracks_are_picked_by_place_and_one_format_holds_only_the_default()
    {
        var f = Made(V("h264"), A("aac", 0), A("mp3", 1, isDefault: true), A("flac", 2));
        var t = Target.ForFormat("mkv");
        // Tracks are picked by one-based place: "1,3" gives ordinals 0 and 2, and DefaultAudio 3
        // makes ordinal 2 the default.
        t.AudioTracks = "1,3";
        t.DefaultAudio = 3;
        var plan = Planner.Make(f, t, Caps);
        Assert.Equal([0, 2], plan.Audio.Select(a => a.Src.Ordinal));
        Assert.Equal(2, plan.Audio.Single(a => a.Default).Src.Ordinal);

        // An MP3 holds one track, so the source's default, ordinal 1, is kept and copied, and the
        // picture is dropped.
        plan = Planner.Make(f, Target.ForFormat("mp3"), Caps);
        var only = Assert.Single(plan.Audio);
        Assert.Equal((1, Act.Copy, true), (only.Src.Ordinal, only.Act, only.Default));
        Assert.Null(plan.Video);

        t.AudioTracks = "first";
        // "first" keeps only the first track.
        Assert.Equal(0, Planner.Make(f, t, Caps).Audio.Single().Src.Ordinal);
    }

    [Fact]
    public void Text_subtitles_are_converted_for_mp4_and_picture_ones_left_out()
    {
        // For MP4 the SubRip track is converted to mov_text and the PGS picture subtitles are
        // dropped, with a note about burning them in; the plan is still Instant.
        var plan = Planner.Make(Made(V("h264"), A("mp3", 0), S("subrip", 0), S("hdmv_pgs_subtitle", 1)), Target.ForFormat("mp4"), Caps);
        var sub = Assert.Single(plan.Subs);
        Assert.Equal(("subrip", Act.Encode, "mov_text"), (sub.Src.Codec, sub.Act, sub.Encoder));
        Assert.Contains(plan.Notes, n => n.Contains("burned in"));
        Assert.Equal(PlanKind.Instant, plan.Kind);

        // MKV can hold both kinds, so both are copied.
        var mkv = Planner.Make(Made(V("h264"), S("subrip", 0), S("hdmv_pgs_subtitle", 1)), Target.ForFormat("mkv"), Caps);
        Assert.All(mkv.Subs, s => Assert.Equal(Act.Copy, s.Act));
        Assert.Equal(2, mkv.Subs.Count);
    }

    [Fact]
    public void Subtitles_are_not_burned_into_a_picture_kept_as_it_is()
    {
        var t = Target.ForFormat("mkv");
        (t.Video, t.Subtitles) = ("copy", "burn");
        // A copied picture cannot have subtitles burned in, so there is no burn and a note says
        // why.
        var plan = Planner.Make(Made(V("h264"), A("mp3", 0), S("subrip", 0)), t, Caps);
        Assert.Null(plan.BurnSub);
        Assert.Contains("The subtitles cannot be burned in: the picture is kept as it is.", plan.Notes);
    }

    [Fact]
    public void Ten_bit_h264_must_be_made_again_where_eight_bits_are_needed()
    {
        var plain = Planner.Make(Made(V("h264"), A("mp3", 0)), Target.ForGoal("web"), Caps);
        Assert.Equal(PlanKind.Instant, plain.Kind);
        // The web goal needs 8-bit H.264, so a 10-bit picture would have to be made again; with no
        // H.264 encoder here, that is refused.
        var deep = Planner.Make(Made(V("h264", depth: 10, pix: "yuv420p10le"), A("mp3", 0)), Target.ForGoal("web"), Caps);
        Assert.Equal(PlanKind.Refused, deep.Kind);
        Assert.StartsWith("H.264 cannot be made on this PC", deep.Refusal);
    }

    [Fact]
    public void A_picture_taller_than_asked_is_made_smaller()
    {
        var t = Target.ForFormat("webm");
        t.MaxHeight = 720;
        // A 1080-row VP9 picture asked to be at most 720 rows is re-encoded at 1280×720.
        var plan = Planner.Make(Made(V("vp9"), A("opus", 0)), t, Caps);
        Assert.Equal(PlanKind.Reencode, plan.Kind);
        Assert.Contains("it is taller than 720 pixels", plan.Lines[0]);
        Assert.Equal((1280, 720), Builder.OutSize(plan.Video!.Src, t));

        t.MaxHeight = 1080;
        // With a limit of 1080 the same picture already fits and is kept as it is.
        Assert.Equal(PlanKind.Instant, Planner.Make(Made(V("vp9"), A("opus", 0)), t, Caps).Kind);
    }
}
