/*
 * Shows a file's conversion settings as pickers and checkboxes and writes every edit back into a
 * private working Target. Set stores t.Clone() and calls Build, which clears the panel and
 * recreates each section from that working target. It uses the chosen container's spec and the
 * PC's encoder capabilities to decide which choices are offered. Choosing a format, a video choice
 * or a subtitle mode calls Build again, because those decide which other controls appear. Other
 * edits only update the target and report through Fire. Callers read the result with Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Morph.Media;

namespace Morph.Ui;

/// <summary>
/// What to make of a file: format, quality, picture, sound, tracks, subtitles, and
/// what to keep from the original.
///
/// It is used twice. In the queue it stands for <b>every</b> file, so soundtracks are
/// only chosen as all of them or the first, and a hint points at the per-file settings.
/// Opened on a file it is that file's own settings, where a track is chosen by its
/// place among that file's own tracks, and the one players start with can be set.
/// </summary>
public sealed class TargetEditor : StackPanel
{
    /// <summary>
    /// The constructor builds no controls; nothing appears until Set is called. perFile defaults to
    /// false, the queue-wide form.
    /// </summary>
    public TargetEditor(bool perFile = false)
    {
        _perFile = perFile;
    }

    /// <summary>
    /// Raised after each user edit, but never while Build is creating controls, because _building
    /// holds Fire back.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Set when the editor holds one file's own settings: its soundtracks are then chosen
    /// one by one, by their place among that file's own audio tracks. The queue-wide
    /// editor offers only all or the first; chosen by number they could only ever mean
    /// the first file's tracks.
    /// </summary>
    private readonly bool _perFile;

    /// <summary>
    /// Edits land on the object Clone returns rather than on t, and Build replaces every control to
    /// match it.
    /// </summary>
    public void Set(Target t)
    {
        _t = t.Clone();
        Build();
    }

    /// <summary>
    /// Returns a fresh Clone of the working target, so the caller's object does not change as
    /// editing goes on.
    /// </summary>
    public Target Get() => _t.Clone();

    /// <summary>
    /// The working settings that every control's handler reads and writes; Set replaces it.
    /// </summary>
    private Target _t = new();

    /// <summary>What the open file holds — the tracks the soundtrack list is built from. Null in the queue-wide editor.</summary>
    public MediaFile? Source;

    /// <summary>True while the screen is being set for a new file, so its own changes do not report back as edits.</summary>
    private bool _building;

    /// <summary>
    /// Each plain control handler reports through here, so edits made while _building is true go
    /// unreported.
    /// </summary>
    private void Fire()
    {
        if (!_building) Changed?.Invoke();
    }

    /// <summary>A picker of (label, value) pairs, with the current one chosen.</summary>
    private static ComboBox Pick<T>((string Label, T Value)[] options, T current, Action<T> set, double width = 230)
    {
        // FindIndex gives -1 when the current value is not among the options. The picker then
        // opens on the first option; for example, an AnimWidth of 500 shows "240 px".
        int at = Array.FindIndex(options, o => EqualityComparer<T>.Default.Equals(o.Value, current));
        return Kit.Choice(options.Select(o => o.Label).ToArray(), at < 0 ? 0 : at, i => set(options[i].Value), width);
    }

    private void Build()
    {
        // Set before any control exists, so a callback raised while controls are created does not
        // count as an edit; every exit from Build must reset it.
        _building = true;
        // Build runs again after several choices, so the previous controls are removed first.
        Children.Clear();
        // caps decides, together with the container spec, which video and audio families are
        // offered below.
        Capabilities caps = Capabilities.Get(false);
        // spec reflects the container when Build started; the format handler reads _t.Spec again
        // because it has just changed Container.
        ContainerSpec spec = _t.Spec;

        // ---- the format -------------------------------------------------
        ComboBox format = Pick(Containers.All.Select(c => (
            c.Label + (c.AudioOnly ? "  (audio)" : c.Animated ? "  (short clips)" : ""), c.Key)).ToArray(), _t.Container, key =>
        {
            _t.Container = key;
            // A picture or sound choice the new format cannot take becomes automatic.
            var now = _t.Spec;
            // A named video family the new container cannot hold falls back to "auto". For
            // example, if now.Video is empty, every named family resets. ForceVideo only applies
            // to a named family, so it is cleared too.
            if (_t.Video is not "auto" and not "copy" &&
                !now.Video.Any(c => Containers.IsFamily(c, _t.Video)))
            {
                _t.Video = "auto";
                _t.ForceVideo = false;
            }
            // The same check applies to sound. Sound has no force flag to clear.
            if (_t.Audio is not "auto" and not "copy" &&
                !now.Audio.Any(c => Containers.IsFamily(c, _t.Audio)))
            {
                _t.Audio = "auto";
            }
            // The format decides which sections exist, so the whole screen is rebuilt before
            // Changed fires. Listeners therefore see settings and screen that already agree.
            Build();
            Changed?.Invoke();
        }, 260);
        Children.Add(Kit.Field("Format of the result", format));

        // Animated formats return early below, so they get no picture, sound, tracks or details
        // sections.
        if (spec.Animated)
        {
            ComboBox width = Pick(new[]
            {
                ("240 px", 240), ("320 px", 320), ("480 px", 480), ("640 px", 640), ("800 px", 800), ("1080 px", 1080)
            }, _t.AnimWidth, v => { _t.AnimWidth = v; Fire(); }, 150);
            ComboBox fps = Pick(new (string, double)[]
            {
                ("8", 8), ("10", 10), ("12", 12), ("15", 15), ("20", 20), ("25", 25), ("30", 30)
            }, _t.AnimFps, v => { _t.AnimFps = v; Fire(); }, 150);
            var items = new List<UIElement> { Kit.Field("Width", width, "Never wider than the original."), Kit.Field("Frames a second", fps) };
            // Only GIF gets the palette size and dither controls; other animated formats get a
            // quality choice instead.
            if (spec.Key == "gif")
            {
                items.Add(Kit.Field("Colours", Pick(new (string, int)[]
                {
                    ("256", 256), ("128", 128), ("64", 64), ("32", 32), ("16", 16)
                }, _t.AnimColours, v => { _t.AnimColours = v; Fire(); }, 150),
                    "One palette is chosen from the clip's own colours."));
                var dither = Kit.Check("Dither (smoother shading, larger file)", _t.AnimDither);
                dither.Click += (_, _) => { _t.AnimDither = dither.IsChecked == true; Fire(); };
                items.Add(Kit.Field(" ", dither));
            }
            else
            {
                items.Add(Kit.Field("Quality", Pick(new[]
                {
                    ("Faithful", "faithful"), ("High", "high"), ("Smaller", "smaller")
                }, _t.Quality, v => { _t.Quality = v; Fire(); }, 150)));
            }
            Children.Add(Kit.Titled("Animation", Kit.Row(items.ToArray())).At(0, 14, 0, 0));
            Children.Add(Kit.T("Animations are for short clips: a GIF of more than a few seconds becomes very large. " +
                "Use Trim to pick the part you want. The size is estimated in the queue before you start.",
                12, Kit.Faint, italic: true).At(0, 10, 0, 0));
            // Reset by hand because of the early return; otherwise every later edit on this screen
            // would go unreported.
            _building = false;
            return;
        }

        // ---- video ------------------------------------------------------
        if (!spec.AudioOnly)
        {
            var video = new List<(string Label, string Value)>
            {
                ("Keep it when it fits (recommended)", "auto"),
                ("Always keep it as it is", "copy"),
            };
            // A family is offered only when the container accepts it and caps.Can reports an
            // encoder. This array's order is the order of the list.
            foreach (string fam in new[] { "h264", "hevc", "vp9", "av1", "vp8", "mpeg4", "dnxhr", "prores", "mjpeg" })
                if (spec.Video.Any(c => Containers.IsFamily(c, fam)) && caps.Can(fam))
                    video.Add((Containers.FamilyLabel(fam) + (fam == "prores" ? "  (unofficial encoder)" : ""), fam));
            ComboBox picture = Pick(video.ToArray(), _t.Video, v =>
            {
                _t.Video = v;
                // Forcing a re-encode only means something for a named family. Build runs again so
                // the force checkbox is shown or hidden to match.
                if (v is "auto" or "copy") _t.ForceVideo = false;
                Build();
                Changed?.Invoke();
            });
            var force = Kit.Check("Re-encode even when it already is this format", _t.ForceVideo);
            force.Click += (_, _) => { _t.ForceVideo = force.IsChecked == true; Fire(); };
            // Hidden for "auto" and "copy", the same cases in which ForceVideo is cleared.
            force.Visibility = _t.Video is "auto" or "copy" ? Visibility.Collapsed : Visibility.Visible;

            ComboBox quality = Pick(new[]
            {
                ("Visually faithful (default)", "faithful"),
                ("Higher quality, larger file", "high"),
                ("Smaller file", "smaller"),
            }, _t.Quality, v => { _t.Quality = v; Fire(); }, 220);
            ComboBox height = Pick(new (string, int)[]
            {
                ("Keep", 0), ("2160 (4K)", 2160), ("1440", 1440), ("1080", 1080), ("720", 720), ("480", 480), ("360", 360)
            }, _t.MaxHeight, v => { _t.MaxHeight = v; Fire(); }, 130);
            // 29.97 and 23.976 are stored as the exact ratios 30000/1001 and 24000/1001. Pick
            // compares values by equality, so a stored Fps of exactly 29.97 would match neither
            // and would show "Keep".
            ComboBox fps = Pick(new (string, double)[]
            {
                ("Keep", 0), ("60", 60), ("50", 50), ("30", 30), ("29.97", 30000.0 / 1001), ("25", 25), ("24", 24), ("23.976", 24000.0 / 1001)
            }, _t.Fps, v => { _t.Fps = v; Fire(); }, 130);
            ComboBox hdr = Pick(new[]
            {
                ("Keep HDR when the result can carry it", "auto"),
                ("Always convert to standard range", "sdr"),
            }, _t.Hdr, v => { _t.Hdr = v; Fire(); }, 290);

            // The formats this PC would like but cannot make are spoken of once, in
            // the words Morph uses everywhere: not present on this PC, not brought.
            var missing = new[] { "h264", "hevc" }
                .Where(f => spec.Video.Any(c => Containers.IsFamily(c, f)) && !caps.Can(f))
                .Select(Containers.FamilyLabel).ToList();

            var row = Kit.Row(14, new[] { 1.5, 1.2, 0.7, 0.7 },
                Kit.Field("Video format", Kit.Stack(6, picture, force)),
                Kit.Field("Quality when re-encoding", quality),
                Kit.Field("Height at most", height),
                Kit.Field("Frames a second", fps));
            var videoItems = new List<UIElement> { row,
                Kit.Field("HDR video", hdr, "HDR is kept untouched whenever the picture is copied. When it has " +
                    "to be re-encoded and cannot stay HDR, it is converted to standard range with tone " +
                    "mapping, and the plan says so.") };
            // The note lists only H.264 and HEVC families the container accepts but caps cannot
            // make. With both missing, the labels are joined with "and" and the sentence says
            // "them".
            if (missing.Count > 0)
                videoItems.Add(Kit.T(string.Join(" and ", missing) +
                    " cannot be made on this PC: neither the graphics card nor Windows has a working encoder for " +
                    (missing.Count == 1 ? "it" : "them") + ", and Morph does not bring one. Files that already are " +
                    "in that format are still copied.", 12, Kit.Watch).At(0, 10, 0, 0));

            Children.Add(Kit.Titled("Picture", Kit.Stack(12, videoItems.ToArray())).At(0, 14, 0, 0));
        }

        // ---- sound ------------------------------------------------------
        var audio = new List<(string Label, string Value)>
        {
            ("Keep it when it fits (recommended)", "auto"),
            ("Always keep it as it is", "copy"),
        };
        // Audio families follow the same rule as video: accepted by the container and makeable by
        // caps.
        foreach (string fam in new[] { "aac", "mp3", "opus", "vorbis", "flac", "alac", "pcm" })
            if (spec.Audio.Any(c => Containers.IsFamily(c, fam)) && caps.Can(fam))
                audio.Add((Containers.FamilyLabel(fam), fam));

        ComboBox sound = Pick(audio.ToArray(), _t.Audio, v => { _t.Audio = v; Fire(); }, 230);
        ComboBox bitrate = Pick(new (string, int)[]
        {
            ("Automatic", 0), ("96 kbps", 96), ("128 kbps", 128), ("160 kbps", 160), ("192 kbps", 192), ("256 kbps", 256), ("320 kbps", 320)
        }, _t.AudioKbps, v => { _t.AudioKbps = v; Fire(); }, 150);
        ComboBox rate = Pick(new (string, int)[]
        {
            ("Keep", 0), ("44.1 kHz", 44100), ("48 kHz", 48000)
        }, _t.SampleRate, v => { _t.SampleRate = v; Fire(); }, 130);
        ComboBox channels = Pick(new[]
        {
            ("Keep", "keep"), ("Stereo", "stereo"), ("Mono", "mono")
        }, _t.Channels, v => { _t.Channels = v; Fire(); }, 130);
        var normal = Kit.Check("Even out loudness to the standard level (−16 LUFS), so tracks from different sources play equally loud", _t.Normalize);
        normal.Click += (_, _) => { _t.Normalize = normal.IsChecked == true; Fire(); };

        Children.Add(Kit.Titled("Sound", Kit.Stack(12,
            Kit.Row(14, new[] { 1.5, 0.9, 0.8, 0.8 }, Kit.Field("Audio format", sound),
                Kit.Field("Bit rate when converting", bitrate, "Lossless formats ignore this."),
                Kit.Field("Sample rate", rate), Kit.Field("Channels", channels)),
            normal,
            Kit.T("Loudness is only ever changed on sound that is being converted. Sound that is copied " +
                "untouched stays exactly as it is, and the plan says so.", 12, Kit.Faint, italic: true))).At(0, 14, 0, 0));

        // ---- which tracks, and the subtitles ---------------------------
        var list = new StackPanel();
        // Without a Source, as in the queue-wide editor, the list is empty and the all-or-first
        // picker below is used.
        var audioTracks = Source?.Of(Kind.Audio).ToList() ?? new List<StreamInfo>();
        // Track-by-track choice needs both the per-file editor and more than one audio track. A
        // single track falls through to the picker.
        if (_perFile && audioTracks.Count > 1)
        {
            // Chosen by ticking a track, one file at a time — the queue-wide editor
            // cannot offer this, because its checkboxes would mean file one's
            // tracks and do nothing to the rest.
            HashSet<int> chosen = _t.AudioTracks == "all" ? new HashSet<int>(audioTracks.Select(a => a.Ordinal + 1))
                : _t.AudioTracks == "first" ? new HashSet<int> { 1 }
                : new HashSet<int>(_t.AudioTracks.Split(',').Select(p => int.TryParse(p.Trim(), out int n) ? n : 0).Where(n => n > 0));
            // chosen holds 1-based track numbers. "all" becomes every Ordinal+1, and "first"
            // becomes {1}. Otherwise a list such as "1, 3" parses to {1, 3}, with unparsable parts
            // and zero dropped.
            list.Children.Add(Kit.T("Soundtracks to keep, and the one players should start with", 12, Kit.Dim));
            // A fresh group name per Build keeps these radios apart from any other radio group in
            // the window.
            string group = Guid.NewGuid().ToString();
            // A stored DefaultAudio above zero wins. Otherwise the track flagged Default is used.
            // If no track is flagged, FirstOrDefault gives null, so 0 + 1 makes track 1 the
            // default.
            int toDefault = _t.DefaultAudio > 0 ? _t.DefaultAudio : (audioTracks.FirstOrDefault(a => a.Default)?.Ordinal ?? 0) + 1;
            foreach (StreamInfo a in audioTracks)
            {
                // Ordinal + 1 is both the number shown and the number stored in AudioTracks and
                // DefaultAudio.
                int n = a.Ordinal + 1;
                var keep = Kit.Check($"{n}. {a.Describe()}", chosen.Contains(n));
                var asDefault = new RadioButton { Content = "default", GroupName = group,
                    IsChecked = n == toDefault, Foreground = Kit.Dim,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                keep.Click += (_, _) =>
                {
                    if (keep.IsChecked == true) chosen.Add(n); else chosen.Remove(n);
                    // With every box ticked the value is stored as "all"; otherwise it is a sorted
                    // list. For example, ticking 3 then 1 of four tracks stores "1,3".
                    _t.AudioTracks = chosen.Count == audioTracks.Count ? "all" : string.Join(",", chosen.OrderBy(x => x));
                    Fire();
                };
                // Checked fires only when a radio becomes selected, and the shared group clears
                // the others. The default is set separately from whether that track is kept.
                asDefault.Checked += (_, _) => { _t.DefaultAudio = n; Fire(); };
                // The box and its "default" radio belong to one another, one beside
                // the other.
                list.Children.Add(Kit.Inline(0, keep, asDefault).At(0, 4, 0, 0));
            }
            // The note only adds information for formats that keep a single soundtrack; the
            // choices above stay as they are.
            if (spec.OneAudio)
                list.Children.Add(Kit.T(spec.Label + " holds one soundtrack: the default one is used.", 12, Kit.Faint, italic: true).At(0, 6, 0, 0));
        }
        else
        {
            // Across the queue, or for a file with a single soundtrack: all of them or the first.
            var choices = new List<(string Label, string Value)>
            {
                ("Keep them all (when the format allows)", "all"),
                ("Only the first", "first"),
            };
            // A per-file number list such as "1,3" is neither "all" nor "first", so this picker
            // shows "all". The hint appears only in the queue-wide editor.
            list.Children.Add(Kit.Field("Soundtracks", Pick(choices.ToArray(),
                _t.AudioTracks is "all" or "first" ? _t.AudioTracks : "all", v => { _t.AudioTracks = v; Fire(); }, 290),
                _perFile ? null : "To choose tracks one by one, use \"Settings for this file\" on a file in the queue."));
        }

        if (!spec.AudioOnly)
        {
            // The subtitle tracks of the open file; the list is empty without a Source, so the
            // track picker below never appears then.
            var burnable = Source?.Of(Kind.Subtitle).ToList() ?? new List<StreamInfo>();
            // Build runs again on change because the "Which to burn in" picker exists only for
            // "burn".
            ComboBox subs = Pick(new[]
            {
                ("Keep as selectable tracks (when the format allows)", "keep"),
                ("Burn into the picture", "burn"),
                ("Leave out", "none"),
            }, _t.Subtitles, v => { _t.Subtitles = v; Build(); Changed?.Invoke(); }, 330);
            var after = new List<UIElement> { Kit.Field("Subtitles", subs) };
            // Value 0 stands for the forced-or-first choice, and each real track is stored as
            // Ordinal + 1. The picker is offered only per file when there are at least two
            // subtitle tracks.
            if (_t.Subtitles == "burn" && _perFile && burnable.Count > 1)
                after.Add(Kit.Field("Which to burn in", Pick(burnable.Select(s => (
                    $"{s.Ordinal + 1}. {s.Describe()}", s.Ordinal + 1)).Prepend(("The forced or first track", 0)).ToArray(),
                    _t.BurnTrack, v => { _t.BurnTrack = v; Fire(); }, 330)));
            var srt = Kit.Check("Also save text subtitles as .srt files beside the result", _t.ExtractSrt);
            srt.Click += (_, _) => { _t.ExtractSrt = srt.IsChecked == true; Fire(); };
            list.Children.Add(Kit.Inline(18, after.ToArray()).At(0, 14, 0, 0));
            list.Children.Add(srt.At(0, 8, 0, 0));
            list.Children.Add(Kit.T("Text subtitles are converted to whatever the new format uses. Picture-based " +
                "subtitles (from discs) are images of text: they can be kept in MKV or burned in, but not turned " +
                "into text. Burning in re-encodes the picture and cannot be undone in the result.", 12, Kit.Faint, italic: true).At(0, 6, 0, 0));
        }
        Children.Add(Kit.Titled("Tracks and subtitles", list).At(0, 14, 0, 0));

        // ---- other ------------------------------------------------------
        var chapters = Kit.Check("Keep chapters", _t.Chapters);
        chapters.Click += (_, _) => { _t.Chapters = chapters.IsChecked == true; Fire(); };
        var meta = Kit.Check("Keep all tags (off: only the title and the recording date are kept)", _t.Metadata);
        meta.Click += (_, _) => { _t.Metadata = meta.IsChecked == true; Fire(); };
        var fast = Kit.Check("MP4 and MOV: put the index first, so the file starts playing while it downloads", _t.FastStart);
        fast.Click += (_, _) => { _t.FastStart = fast.IsChecked == true; Fire(); };
        // Only shown for mp4, mov and m4a; the FastStart value itself is kept whatever the format.
        fast.Visibility = spec.Key is "mp4" or "mov" or "m4a" ? Visibility.Visible : Visibility.Collapsed;

        Children.Add(Kit.Titled("Details", Kit.Stack(4, chapters, meta, fast,
            Kit.T("The recording date, titles, track languages and the way a phone video is turned are always " +
                "carried across.", 12, Kit.Faint, italic: true).At(0, 6, 0, 0))).At(0, 14, 0, 0));
        // Every control now exists, so later edits report through Fire.
        _building = false;
    }
}
