/*
 * Runs the Join, Split and Doctor tools end to end on clips made with ffmpeg. Each run goes
 * through ToolRun with a new Converter, its output is probed again, and LastRow reads the newest
 * history row to check the run was recorded. Clip makes H.264 and MP3 files with a keyframe every
 * 25 frames, which at the test picture's 25 fps is once a second.
 */
using Morph.Core;
using Morph.Media;

namespace Morph.Tests;

public class ToolTests
{
    static string Clip(string name, double seconds, string size = "320x240") =>
        Media.Make(name, [.. Media.Picture(seconds, size), .. Media.Sound(seconds), "-c:v", "libx264", "-g", "25", "-c:a", "libmp3lame"]);

    /// <summary>
    /// The newest row in the history, written by the tool run just before.
    /// </summary>
    static HistoryRow LastRow() => Session.Data.History(1).Single();

    [Fact]
    public void Clips_that_match_join_without_re_encoding()
    {
        // A 2-second and a 3-second clip made alike, so Differences finds nothing between them.
        var files = new[] { Clip("one.mkv", 2), Clip("two.mkv", 3) }.Select(Media.Read).ToList();
        Assert.Null(Joiner.Differences(files));
        var output = Path.Combine(Path.GetDirectoryName(files[0].Path)!, "joined.mkv");
        // stitched is true when the parts were put end to end without being re-encoded.
        var (outcome, stitched) = ToolRun.Join(files, output, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        Assert.True(stitched);
        var joined = Media.Read(output);
        // 2 + 3 seconds, about 5 in all.
        Assert.InRange(joined.Duration, 4.8, 5.3);
        Assert.Equal(["h264", "mp3"], joined.Streams.Select(s => s.Codec));
        Assert.Equal(("Join", output, "Instant"), (LastRow().Action, LastRow().Output, LastRow().Kind));
    }

    [Fact]
    public void Clips_of_different_sizes_are_made_again_to_match_the_first()
    {
        var files = new[]
        {
            Media.Make("one.webm", [.. Media.Picture(2, "320x240"), .. Media.Sound(2), "-c:v", "libvpx-vp9", "-deadline", "realtime", "-c:a", "libopus"]),
            Media.Make("two.webm", [.. Media.Picture(2, "160x160"), .. Media.Sound(2), "-c:v", "libvpx-vp9", "-deadline", "realtime", "-c:a", "libopus"]),
        }.Select(Media.Read).ToList();
        // The sizes differ, and Differences says so in the words the outcome then repeats.
        Assert.Equal("the second file's picture is 160×160 where the first's is 320×240", Joiner.Differences(files));
        var output = Path.Combine(Path.GetDirectoryName(files[0].Path)!, "joined.webm");
        var (outcome, stitched) = ToolRun.Join(files, output, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        Assert.False(stitched);
        Assert.Contains("re-encoded, because the second file's picture is 160×160", outcome.Message);
        var joined = Media.Read(output);
        // The result takes the first clip's size, 320×240, and stays VP9.
        Assert.Equal((320, 240, "vp9"), (joined.Video!.Width, joined.Video.Height, joined.Video.Codec));
        Assert.InRange(joined.Duration, 3.8, 4.3);
        Assert.Equal("Re-encode", LastRow().Kind);
    }

    [Fact]
    public void Sideways_clips_join_into_an_upright_picture()
    {
        var files = new[] { ("one.mp4", "320x240"), ("two.mp4", "160x128") }.Select(c =>
        {
            var plain = Media.Make(c.Item1, [.. Media.Picture(1, c.Item2), .. Media.Sound(1), "-c:v", "libx264", "-c:a", "libmp3lame"]);
            // The file is copied again with a rotation of 90 tagged on its picture, so a 320×240
            // picture is shown 240 wide.
            return Media.Read(Media.Make(c.Item1, "-i", plain, "-c", "copy", "-metadata:s:v:0", "rotate=90"));
        }).ToList();
        Assert.Equal(240, Planner.ShownWidth(files[0].Video!));
        var output = Path.Combine(Path.GetDirectoryName(files[0].Path)!, "joined.mp4");
        var (outcome, _) = ToolRun.Join(files, output, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        var joined = Media.Read(output).Video!;
        // The joined picture is shown 240×320 like the first clip; a sideways tag is not enough to
        // pass this check.
        Assert.Equal((240, 320), (Planner.ShownWidth(joined), Planner.ShownHeight(joined)));
    }

    [Fact]
    public void Surround_sound_is_joined_into_opus()
    {
        // Six-channel AC-3 clips of different sizes, so the join must re-encode; the sound comes
        // out as Opus with all six channels.
        var files = new[] { ("one.mkv", "320x240"), ("two.mkv", "160x160") }.Select(c => Media.Read(Media.Make(c.Item1,
            [.. Media.Picture(1, c.Item2), .. Media.Sound(1), "-c:v", "libx264", "-c:a", "ac3", "-ac", "6"]))).ToList();
        var output = Path.Combine(Path.GetDirectoryName(files[0].Path)!, "joined.mkv");
        var (outcome, _) = ToolRun.Join(files, output, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        var sound = Media.Read(output).Of(Kind.Audio).Single();
        Assert.Equal(("opus", 6), (sound.Codec, sound.Channels));
    }

    [Fact]
    public void Mov_clips_with_a_timecode_track_join_without_re_encoding()
    {
        // "-timecode" adds a timecode track to each MOV, which probes as Kind.Other.
        var files = new[] { "one.mov", "two.mov" }.Select(n => Media.Read(Media.Make(n,
            [.. Media.Picture(1), .. Media.Sound(1), "-c:v", "libx264", "-c:a", "libmp3lame", "-timecode", "00:00:00:00"]))).ToList();
        Assert.Contains(files[0].Streams, s => s.Kind == Kind.Other);
        var output = Path.Combine(Path.GetDirectoryName(files[0].Path)!, "joined.mov");
        var (outcome, stitched) = ToolRun.Join(files, output, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        // The timecode track does not stop the clips from being joined as they are.
        Assert.True(stitched);
    }

    [Fact]
    public void A_file_is_split_into_parts_that_add_up_to_it()
    {
        var f = Media.Read(Clip("long.mkv", 10));
        var folder = Path.Combine(Path.GetDirectoryName(f.Path)!, "parts");
        // 10 seconds in 3-second parts gives 3 + 3 + 3 + 1, so four parts.
        var (outcome, parts) = ToolRun.Split(f, new SplitSpec { Mode = "time", Seconds = 3 }, folder, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        Assert.Equal(4, parts.Count);
        Assert.Equal(Path.Combine(folder, "long - part 001.mkv"), parts[0]);
        Assert.InRange(parts.Sum(p => Media.Read(p).Duration), 9.7, 10.4);
        // No leftover partial files are left once the split ends.
        Assert.Empty(Directory.GetFiles(folder, "*.morph-part"));
        // The history row records the split under its first part.
        Assert.Equal(("Split", parts[0]), (LastRow().Action, LastRow().Output));
    }

    [Fact]
    public void A_flac_file_is_split_into_parts_of_their_own_length()
    {
        var f = Media.Read(Media.Make("song.flac", [.. Media.Sound(5), "-c:a", "flac"]));
        // 5 seconds in 2-second parts gives 2 + 2 + 1, so three FLAC parts.
        var (outcome, parts) = ToolRun.Split(f, new SplitSpec { Mode = "time", Seconds = 2 }, Path.Combine(Media.Dir, "song parts"), new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        Assert.Equal(3, parts.Count);
        Assert.All(parts, p => Assert.Equal("flac", Media.Read(p).Streams.Single().Codec));
        Assert.InRange(parts.Sum(p => Media.Read(p).Duration), 4.8, 5.2);
    }

    [Fact]
    public void Split_by_size_keeps_each_part_under_it()
    {
        var f = Media.Read(Clip("big.mkv", 10));
        // A limit of a third of the file needs at least three parts, each at or under the limit.
        var spec = new SplitSpec { Mode = "size", MaxBytes = f.Size / 3 };
        var (outcome, parts) = ToolRun.Split(f, spec, Path.Combine(Path.GetDirectoryName(f.Path)!, "parts"), new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        Assert.True(parts.Count >= 3);
        Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= spec.MaxBytes));
    }

    [Fact]
    public void Split_at_chapters_names_the_parts_after_them()
    {
        var meta = Path.Combine(Media.Dir, "chapters.txt");
        // Two chapters in milliseconds, 0 to 3 seconds and 3 to 6 seconds, each with a title.
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=3000\ntitle=Opening\n" +
                                "[CHAPTER]\nTIMEBASE=1/1000\nSTART=3000\nEND=6000\ntitle=The End\n");
        // Picture and sound are mapped from the first two inputs, and chapters are taken from the
        // third, the metadata file.
        var f = Media.Read(Media.Make("book.mkv", [.. Media.Picture(6), .. Media.Sound(6), "-f", "ffmetadata", "-i", meta,
            "-map", "0", "-map", "1", "-map_chapters", "2", "-c:v", "libx264", "-g", "25", "-c:a", "libmp3lame"]));
        var (outcome, parts) = ToolRun.Split(f, new SplitSpec { Mode = "chapters" }, Path.GetDirectoryName(f.Path)!, new Converter());
        Assert.True(outcome.Ok, outcome.Message);
        // Parts are numbered in order and named after their chapters.
        Assert.Equal(["book - 01 - Opening.mkv", "book - 02 - The End.mkv"], parts.Select(Path.GetFileName));
    }

    [Fact]
    public void Split_refuses_what_it_cannot_do()
    {
        var f = Media.Read(Clip("plain.mkv", 2));
        Assert.Equal("This file has no chapters to split at.", Splitter.Check(f, new SplitSpec { Mode = "chapters" }));
        // 5-second parts of a 2-second file would each be the whole of it.
        Assert.Equal("Each part would be as long as the whole file.", Splitter.Check(f, new SplitSpec { Mode = "time", Seconds = 5 }));
        // A limit equal to the file's size is refused, not only a smaller one.
        Assert.Equal("The file is already smaller than that.", Splitter.Check(f, new SplitSpec { Mode = "size", MaxBytes = f.Size }));
        // When Check refuses, Split fails and makes no parts.
        var (outcome, parts) = ToolRun.Split(f, new SplitSpec { Mode = "chapters" }, Media.Dir, new Converter());
        Assert.False(outcome.Ok);
        Assert.Empty(parts);
    }

    [Fact]
    public void Doctor_finds_what_causes_trouble_and_a_fix_for_it()
    {
        var caps = Capabilities.Get();
        // An MKV with AC-3 sound has two fixable findings, and its fix uses the "any" goal, which
        // copies the picture and encodes the sound.
        var mkv = Doctor.Examine(Media.Read(Media.Video("film.mkv", "libx264", "ac3")), caps);
        Assert.Contains(mkv.Findings, x => x is { Area: "Container", What: "MKV", Fixable: true });
        Assert.Contains(mkv.Findings, x => x is { Area: "Audio", Fixable: true } && x.What.Contains("AC-3"));
        Assert.Equal("2 things about this file commonly cause trouble.", mkv.Verdict);
        Assert.Equal("any", mkv.Fix!.Goal);
        Assert.Equal(PlanKind.Partial, mkv.FixPlan!.Kind);
        Assert.Contains(mkv.Inside, l => l.StartsWith("Video: H.264 320×240"));

        // An MP4 with 8-bit H.264, AAC and its index at the front raises no finding and offers no
        // fix.
        var plain = Doctor.Examine(Media.Read(Media.Make("film.mp4", [.. Media.Picture(2), .. Media.Sound(2),
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart"])), caps);
        Assert.Empty(plain.Findings);
        Assert.StartsWith("Nothing here should cause trouble", plain.Verdict);
        Assert.Null(plain.Fix);

        var path = Path.Combine(Media.Dir, "broken.mkv");
        // 4096 zero bytes make a file nothing can read, which gives one finding that cannot be
        // fixed.
        File.WriteAllBytes(path, new byte[4096]);
        var broken = Doctor.Examine(Media.Read(path), caps);
        Assert.Equal("This file cannot be read.", broken.Verdict);
        Assert.False(Assert.Single(broken.Findings).Fixable);
    }

    [Fact]
    public void A_picture_above_4k_is_fixed_down_to_4k()
    {
        var caps = Capabilities.Get();
        // At 25 fps, 0.04 seconds is one frame, enough to probe the size.
        var tall = Doctor.Examine(Media.Read(Media.Make("tall.mkv", [.. Media.Picture(0.04, "2000x4400"), "-c:v", "libx264"])), caps);
        Assert.Contains(tall.Findings, x => x is { What: "2000×4400 (above 4K)", Fixable: true });
        // The upright picture is fixed to at most 3840 rows and the wide one to 2160.
        Assert.Equal(3840, tall.Fix!.MaxHeight);
        var wide = Doctor.Examine(Media.Read(Media.Make("wide.mkv", [.. Media.Picture(0.04, "4400x2000"), "-c:v", "libx264"])), caps);
        Assert.Equal(2160, wide.Fix!.MaxHeight);
    }
}
