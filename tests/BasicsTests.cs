/*
 * Checks the basics the program rests on: probing real files made with ffmpeg, which encoders this
 * machine has, presets and their export and import, the trial licence, and output naming. The
 * tests share Session.Data and the folders set up by the test module, and test parallelization is
 * turned off. The preset and licence tests change shared state and put it back in finally blocks.
 */
using Mint.Client;
using Morph.Core;
using Morph.Media;

namespace Morph.Tests;

public class BasicsTests
{
    [Fact]
    public void Probe_reads_streams_codecs_and_length()
    {
        // A 2-second 320×240 clip with MPEG-4 picture and sound from the libmp3lame encoder, which
        // the probe reports as mp3.
        var f = Media.Read(Media.Video("clip.mkv", "mpeg4", "libmp3lame", 2));
        Assert.Null(f.Error);
        Assert.Equal("MKV", f.Container);
        Assert.Equal("mpeg4", f.Video!.Codec);
        Assert.Equal((320, 240), (f.Video.Width, f.Video.Height));
        Assert.Equal("mp3", Assert.Single(f.Of(Kind.Audio)).Codec);
        // The range allows for the container's own timing, which need not come out at exactly 2
        // seconds.
        Assert.InRange(f.Duration, 1.9, 2.2);
    }

    [Fact]
    public void Probe_gives_an_unreadable_file_its_error()
    {
        var path = Path.Combine(Media.Dir, "not-media.mp4");
        File.WriteAllText(path, "this is only text, not a film");
        // A text file and a missing path each get their own message rather than an exception.
        Assert.Equal("This is not a media file Morph can read, or it is damaged.", Media.Read(path).Error);
        Assert.Equal("The file is not there any more.", Media.Read(path + ".gone").Error);
    }

    [Fact]
    public void Encoders_are_those_that_work_here()
    {
        var caps = Capabilities.Get();
        // VP9 and Opus are expected to be encodable here, which the WebM tests rely on.
        Assert.True(caps.Can("vp9"));
        Assert.True(caps.Can("opus"));
        // No graphics card and no Windows encoder here, and Morph brings none of its own.
        Assert.False(caps.Can("h264"));
        Assert.False(caps.Can("aac"));
    }

    [Fact]
    public void Presets_are_ready_made_and_travel_through_a_file()
    {
        var names = Session.Data.Presets().Select(p => p.Name).ToList();
        Assert.Contains("Any device", names);
        Assert.Contains("Soundtrack to MP3", names);
        Session.Data.SavePreset("Mine", Target.ForFormat("webm"));
        var file = Path.Combine(Media.Dir, "presets.morphpresets");
        // The export holds every built-in preset plus the one just saved, so the count is one more
        // than before.
        Assert.Equal(names.Count + 1, Session.Data.ExportPresets(file));

        var other = Path.Combine(Media.Dir, "other-data");
        // The earlier data folder is kept so the finally block can point Session back at it.
        var before = Environment.GetEnvironmentVariable("MORPH_DATA_DIR");
        Environment.SetEnvironmentVariable("MORPH_DATA_DIR", other);
        try
        {
            // A new Db opened on the other folder starts with only the built-in presets.
            using var fresh = new Db();
            // A built-in is deleted and then comes back in the import, because the exported file
            // held every preset.
            fresh.DeletePreset(fresh.FindPreset("Re-wrap as MKV")!.Id);
            Assert.Contains("Mine", fresh.ImportPresets(file));
            Assert.Equal("webm", fresh.FindPreset("Mine")!.Target.Container);
            Assert.NotNull(fresh.FindPreset("Re-wrap as MKV"));

            var junk = Path.Combine(Media.Dir, "junk.morphpresets");
            // Valid JSON with the wrong Kind is refused with its own message; text that is not
            // JSON is refused with the same exception type.
            File.WriteAllText(junk, "{\"Kind\":\"something else\",\"Version\":1,\"Presets\":[]}");
            Assert.Equal("That is not a Morph presets file.", Assert.Throws<InvalidDataException>(() => fresh.ImportPresets(junk)).Message);
            File.WriteAllText(junk, "not json");
            Assert.Throws<InvalidDataException>(() => fresh.ImportPresets(junk));
        }
        finally { Environment.SetEnvironmentVariable("MORPH_DATA_DIR", before); }
    }

    [Fact]
    public async Task Trial_runs_for_fourteen_days_and_no_key_passes_it()
    {
        Licensing.Reload();
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);

        // The licence folder holds a single file, the trial's start.
        var record = Directory.GetFiles(Paths.LicenceDir).Single();
        var started = File.ReadAllText(record);
        try
        {
            // Only the data folder's copy is moved back 15 days; the user's copy still says today,
            // but the earliest start counts, so 15 of 14 days are used and the trial ends.
            File.WriteAllText(record, DateTimeOffset.UtcNow.AddDays(-15).ToString("o"));
            Licensing.Reload();
            Assert.Equal(LicenceState.TrialEnded, Licensing.Status.State);
            Assert.False(Licensing.Full);
            // A record that cannot be read does not start the trial again.
            File.WriteAllText(record, "tomorrow");
            Licensing.Reload();
            Assert.False(Licensing.Full);

            // No key is accepted, and the status it returns still cannot run because the trial has
            // ended.
            var result = await Licensing.Client.ActivateAsync("AAAA-BBBB-CCCC-DDDD");
            Assert.False(result.Success);
            Assert.False(result.Status.CanRun);
        }
        finally { File.WriteAllText(record, started); Licensing.Reload(); }
    }

    [Fact]
    public void Naming_fills_the_pattern_and_finds_a_free_name()
    {
        var target = Target.ForFormat("webm");
        Assert.Equal("holiday - WebM.webm", Naming.Apply("{name} - {format}", "/films/holiday.mkv", target));
        target.Name = "TV / streaming";
        // The slash is dropped from the preset's name, leaving the two spaces around it.
        Assert.Equal("holiday TV  streaming.webm", Naming.Apply("{name} {preset}", "/films/holiday.mkv", target));

        var there = Path.Combine(Media.Dir, "taken.mp4");
        File.WriteAllText(there, "");
        Assert.Equal(Path.Combine(Media.Dir, "taken (2).mp4"), Naming.Unique(there));
        // Names passed in count as taken even when their case differs, so (2) is passed over for
        // (3).
        Assert.Equal(Path.Combine(Media.Dir, "taken (3).mp4"), Naming.Unique(there, [Path.Combine(Media.Dir, "TAKEN (2).mp4")]));
        Assert.Equal(Path.Combine(Media.Dir, "free.mp4"), Naming.Unique(Path.Combine(Media.Dir, "free.mp4")));
    }
}
