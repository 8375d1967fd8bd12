/*
 * Three pages of a WPF window and a margin helper. The history page rebuilds its list of cards
 * from the stored history each time it refreshes. Its buttons reveal the output, re-queue a
 * conversion or delete one entry, and each then redraws the whole list. The settings page saves
 * each choice through Session.Data.Change as it is made. It probes encoders on a background thread
 * and writes the result back on the UI thread. The help page is fixed text plus a modal window
 * that joins the notice files found beside the program. The Ext.At helper sets a margin inside an
 * expression.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// <summary>Everything conversion has done, newest first, with the result actions again.</summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    /// <summary>
    /// The only state of the history page: one card per entry, emptied and refilled by every
    /// Refresh.
    /// </summary>
    private readonly StackPanel _list = new();

    public HistoryPage()
    {
        var clear = Kit.Ghost("Clear history");
        clear.Click += (_, _) =>
        {
            // Returns before anything changes if the user cancels. After clearing, Refresh redraws
            // the list so that the empty-state card appears.
            if (!Dialog.Confirm(Window.GetWindow(this), "Clear the history?",
                "The list of what was converted is emptied. No file is touched.", "Clear")) return;
            Session.Data.ClearHistory();
            Refresh();
        };

        Content = Kit.Stack(14,
            Kit.Inline(14, Kit.T("Everything Morph has made on this PC, newest first. The history is kept only here.", 13, Kit.Dim, false, true), clear),
            _list);
        // Hooks Invalidate to Work.Changed. Apart from that, the list is rebuilt only by Shown, by
        // Refresh and by the row buttons below.
        Work.Changed += Invalidate;
    }

    /// <summary>
    /// Every time the page is shown, the list is rebuilt from stored data rather than reused.
    /// </summary>
    public override void Shown() => Refresh();

    /// <summary>
    /// Clears first, so a rebuild never duplicates rows. It then draws whatever History(300)
    /// returns, in that order.
    /// </summary>
    public override void Refresh()
    {
        _list.Children.Clear();
        var rows = Session.Data.History(300);
        // With no entries, a single explanatory card replaces the list and nothing else is built.
        if (rows.Count == 0)
        {
            _list.Children.Add(Kit.Card(Kit.T("Nothing yet. Conversions, trims, joins and splits appear here.", 13, Kit.Faint), 16));
            return;
        }
        // Each handler below captures the loop variable h. C# gives a foreach variable a fresh
        // copy per iteration, so every button acts on its own entry.
        foreach (var h in rows)
        {
            var buttons = new List<UIElement>();
            var reveal = Kit.Ghost("Show in folder");
            reveal.Click += (_, _) => Kit.Reveal(h.Output);
            buttons.Add(reveal);
            // Re-running is offered only for "Convert" entries with stored target settings. An
            // empty Target means there is nothing to restore, so no button appears.
            if (h.Target.Length > 0 && h.Action == "Convert")
            {
                var again = Kit.Ghost("Do it again");
                again.ToolTip = "Adds the original to the queue with the same settings.";
                again.Click += (_, _) =>
                {
                    // The file is checked at click time, not when the row was drawn, because it
                    // may have been moved since.
                    if (!File.Exists(h.Input)) { Kit.Say(h.Input + " is no longer there.", true); return; }
                    // The order matters. The stored target is chosen first, then the Convert page
                    // is opened, then the input is added, so the queued file picks up the restored
                    // settings. If the main window is not a MainWindow, convert is null and only
                    // the navigation happens.
                    var convert = (Application.Current.MainWindow as MainWindow)?.Convert;
                    convert?.Choose(Target.FromJson(h.Target));
                    Kit.Navigate?.Invoke("Convert");
                    convert?.AddPaths([h.Input]);
                };
                buttons.Add(again);
            }
            var forget = Kit.Icon("\uE711", "Remove from the history");
            // Deletes by Id, then redraws the whole list rather than removing just this card.
            forget.Click += (_, _) => { Session.Data.DeleteHistory(h.Id); Refresh(); };
            buttons.Add(forget);
            var actions = Kit.Inline(8, buttons.ToArray());
            actions.VerticalAlignment = VerticalAlignment.Center;
            var name = Kit.Inline(0, Kit.T(Path.GetFileName(h.Input), 13.5, bold: true));
            // "Instant" gets the Good colour. "Re-encode" is shown as "Re-encoded" in orange.
            // "Sound only" uses the Watch colour, and any other non-empty kind is shown as written
            // in orange. An empty kind gets no badge.
            var badge = h.Kind == "Instant" ? Kit.Badge("Instant", Kit.Good)
                : h.Kind.Length > 0 ? Kit.Badge(h.Kind == "Re-encode" ? "Re-encoded" : h.Kind, h.Kind == "Sound only" ? Kit.Watch : Kit.Orange) : null;
            if (badge != null) name.Children.Add(badge);
            // Under a minute, the time keeps at most one decimal: 7.5 gives "7.5 s" and 12.0 gives
            // "12 s". At 60 seconds or more, Fmt.Duration formats it instead.
            var seconds = h.Seconds < 60 ? $"{h.Seconds:0.#} s" : Fmt.Duration(h.Seconds);
            var row = new DockPanel();
            DockPanel.SetDock(actions, Dock.Right);
            // The right-docked actions are added before the text. A DockPanel fills its remaining
            // space with the last child, so the text takes the width left over.
            row.Children.Add(actions);
            row.Children.Add(Kit.Stack(2, name,
                Kit.T($"{h.Action}: {h.From}  →  {h.To}", 12.5, Kit.Fg),
                Kit.T($"{Fmt.Date(Fmt.Local(h.Ts))}  ·  took {seconds}  ·  {Fmt.Size(h.BytesBefore)} → {Fmt.Size(h.BytesAfter)}  ·  {h.Output}", 12, Kit.Dim)));
            // The 8-unit bottom margin spaces the cards apart.
            _list.Children.Add(Kit.Card(row, 12).At(0, 0, 0, 8));
        }
    }
}

/// <summary>Appearance, the encoders that exist on this PC, Send to, logs and the data folder.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// These three controls are fields because Shown and ShowEncoders update them after
    /// construction.
    /// </summary>
    private readonly TextBlock _encoders = Kit.T("", 12.5, null, false, true);
    private readonly TextBlock _engine = Kit.T("", 12, Kit.Faint, false, true);
    private readonly CheckBox _sendTo = Kit.Check("Show \"Convert with Morph\" in Explorer's Send to menu");

    public SettingsPage()
    {
        // Settings are read once, only to seed the initial state of the controls.
        var settings = Session.Data.LoadSettings();

        // Index 0 follows the system, 1 is light and 2 is dark. Any stored theme other than
        // "light" or "dark" selects 0.
        var theme = Kit.Pills(
            new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
            settings.Theme == "light" ? 1 : settings.Theme == "dark" ? 2 : 0,
            i =>
            {
                // The reverse of the mapping above. The choice is always saved, but it is applied
                // immediately only when App.ThemeForced is false.
                var mode = i == 2 ? "dark" : i == 1 ? "light" : "system";
                Session.Data.Change(x => x.Theme = mode);
                if (!App.ThemeForced) Kit.ApplyTheme(mode);
            });

        var hardware = Kit.Check("Use the graphics card to encode video when it can", settings.Hardware);
        // Click fires on user clicks, so setting IsChecked in code does not save the setting.
        hardware.Click += (_, _) =>
            Session.Data.Change(x => x.Hardware = hardware.IsChecked == true);

        var again = Kit.Ghost("Check again");
        again.HorizontalAlignment = HorizontalAlignment.Left;
        again.Click += async (_, _) =>
        {
            // The button is disabled during the probe so that repeated clicks cannot start
            // overlapping probes.
            again.IsEnabled = false;
            _encoders.Text = "Trying each encoder…";
            // Get(true) runs on the thread pool. The await resumes on the UI thread, so the
            // controls can be touched afterwards.
            await Task.Run(() => Capabilities.Get(true));
            again.IsEnabled = true;
            ShowEncoders();
        };

        _sendTo.Click += (_, _) =>
        {
            try
            {
                // The checkbox has already toggled when Click fires, so its new state says whether
                // to create or remove the shortcut.
                if (_sendTo.IsChecked == true) SendTo.Create();
                else SendTo.Remove();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                Kit.Say("The Send to menu could not be changed: " + e.Message, true);
            }
            // Resynced from SendTo.Exists whether or not the change succeeded, so the box shows
            // the real state after a failure too.
            _sendTo.IsChecked = SendTo.Exists();
        };

        var log = Kit.Ghost("Open the log");
        log.Click += (_, _) =>
        {
            // The log is opened only if the file exists. Otherwise a message says nothing has been
            // logged.
            if (File.Exists(Paths.LogFile)) Kit.OpenPath(Paths.LogFile);
            else Kit.Say("Nothing has been logged yet.");
        };
        var dataFolder = Kit.Ghost("Open the data folder");
        dataFolder.Click += (_, _) => Kit.OpenPath(Paths.DataDir);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", theme),

            Kit.Titled("Encoders on this PC", Kit.Stack(10,
                Kit.T("Morph does not bring its own H.264, HEVC or AAC encoder. For those it uses the graphics card's " +
                      "encoder or the one built into Windows, and it offers only what it has actually seen work here. " +
                      "Each one is tried on a split second of a made-up picture when Morph first starts, and again " +
                      "whenever Windows or a graphics driver changes.", 12.5, Kit.Dim, false, true),
                _encoders,
                hardware,
                Kit.T("A graphics card encodes much faster than Windows' own encoder. Windows' own usually gives a " +
                      "slightly better picture for the same file size.", 12, Kit.Faint, false, true),
                again, _engine)),

            Kit.Titled("Explorer", Kit.Stack(8,
                _sendTo,
                Kit.T("A shortcut in your own Send to folder; nothing is changed for other users and no administrator " +
                      "is needed. Presets get entries of their own from the Presets page.", 12, Kit.Faint, false, true))),

            Kit.Titled("Where results go", Kit.T("Set on the Convert page, at the bottom: beside each original or " +
                "in one folder, the name pattern, and whether originals are replaced. The same choices apply to the tools.", 12.5, Kit.Dim, false, true)),

            Kit.Titled("Troubleshooting", Kit.Stack(8,
                Kit.Inline(10, log, dataFolder),
                Kit.T("The log holds the exact command given to the media engine for each conversion, which is what to " +
                      "send when asking for help. It never leaves this PC by itself.", 12, Kit.Faint, false, true))));
    }

    /// <summary>
    /// Syncs the checkbox and shows a placeholder. It then calls Capabilities.Get on a worker
    /// thread and posts ShowEncoders through the page's Dispatcher, because that method sets
    /// control properties.
    /// </summary>
    public override void Shown()
    {
        _sendTo.IsChecked = SendTo.Exists();
        _encoders.Text = "Checking…";
        Task.Run(() =>
        {
            Capabilities.Get();
            Dispatcher.BeginInvoke(ShowEncoders);
        });
    }

    private void ShowEncoders()
    {
        // Maps an encoder name to whatever does the encoding, by suffix. "_mf" means Windows, and
        // three suffixes name graphics hardware. Any other name falls to the program's own engine.
        string Who(string encoder) =>
            encoder.EndsWith("_nvenc") ? "NVIDIA graphics card"
            : encoder.EndsWith("_qsv") ? "Intel graphics"
            : encoder.EndsWith("_amf") ? "AMD graphics card"
            : encoder.EndsWith("_mf") ? "Windows"
            : "Morph's engine";

        var caps = Capabilities.Get();
        // Keeps the family's encoders that caps.Works accepts, names their source and drops
        // duplicates. Two working encoders from one source therefore appear once. If only an
        // encoder ending in "_mf" works in the h264 family, the line reads "H.264: Windows".
        string Line(string label, string family)
        {
            // Name the thing that does the work rather than the encoder itself.
            var who = Capabilities.Families[family].Where(caps.Works).Select(Who).Distinct().ToList();
            return label + ": " + (who.Count > 0 ? string.Join(", ", who) : "not available on this PC");
        }
        // Without the engine, a red error message replaces the whole list and nothing else is
        // updated.
        if (!Engine.Present)
        {
            _encoders.Text = "Morph's media engine is missing. Install Morph again.";
            _encoders.Foreground = Kit.Bad;
            return;
        }
        // The channel note is added only when "aac_mf" works. AacSurround picks which note is
        // shown.
        var aac = caps.Works("aac_mf")
            ? (caps.AacSurround ? " (stereo and 5.1)" : " (mono and stereo)")
            : "";
        // One line per family, joined by newlines. The last line is fixed text for the formats the
        // engine handles itself.
        _encoders.Text = string.Join("\n", new[]
        {
            Line("H.264", "h264"),
            Line("HEVC (H.265)", "hevc"),
            Line("AV1", "av1"),
            Line("AAC", "aac") + aac,
            "VP9, VP8, MPEG-4, DNxHR, ProRes, MP3, Opus, Vorbis, FLAC, Apple Lossless, WAV, GIF, WebP: Morph's engine",
        });
        // Shows when the capabilities were last checked, together with the engine's version line.
        _engine.Text = $"Last checked {Fmt.Date(caps.CheckedAt)}. Engine: {Engine.VersionLine()}";
    }
}

/// <summary>What Morph does, its limits, and what the legal notices file says, readable inside the program.</summary>
public sealed class HelpPage : PageBase
{
    public override string Title => "Help";

    private static Border Section(string title, params string[] paragraphs)
    {
        // Each paragraph gets a top margin of 8 except the first, so space appears only between
        // paragraphs.
        var body = new StackPanel();
        foreach (var p in paragraphs)
            body.Children.Add(Kit.T(p, 13, Kit.Dim, false, true).At(0, body.Children.Count == 0 ? 0 : 8, 0, 0));
        return Kit.Titled(title, body);
    }

    public HelpPage()
    {
        var licences = Kit.Ghost("Open-source licences");
        // Passes the window holding this page, so the licence window opens owned by it.
        licences.Click += (_, _) => ShowLicences(Window.GetWindow(this));
        licences.HorizontalAlignment = HorizontalAlignment.Left;

        Content = Kit.Stack(14,
            Section("What Morph does",
                "Morph changes the format of video and audio files you already have: MKV to MP4, MOV to MP4, a video's " +
                "soundtrack to MP3, WAV to FLAC, a clip to GIF. Its rule is to do the least work that gives a playable file.",
                "A media file is a container (MP4, MKV…) with tracks inside it: a picture, one or more soundtracks, " +
                "subtitles. If the new container can hold the tracks as they are, Morph only re-wraps them. That takes " +
                "seconds, and the picture and sound are bit for bit what they were: \"Instant, no quality loss\".",
                "If only one track does not fit (often the sound), that one is converted and the rest is copied. The " +
                "picture is re-encoded only when there is no other way, and then at a setting meant to look the same as the original.",
                "Before anything starts, every file in the queue shows which of these will happen, track by track, and why."),

            Section("What Morph does not do",
                "Morph converts files that are already on this PC. It has no feature for downloading from web sites or " +
                "streaming services, and its media engine is built without any network code at all.",
                "Copy-protected (DRM) files cannot be converted. Films and music bought or rented from online stores, and " +
                "recordings made by some set-top boxes, are encrypted so that only the store's own apps can play them. " +
                "Morph notices this, says so, and skips the file. It makes no attempt to get around the protection.",
                "Morph does not make files smaller as a goal in itself. One preset re-encodes for size (\"Smallest that " +
                "still looks good\"); everything else keeps the quality and changes the wrapping."),

            Section("Your originals",
                "A file you give Morph is never changed. Every result is a new file, beside the original or in a folder " +
                "you choose. If a file with the result's name is already there, Morph asks before doing anything about it.",
                "\"Replace originals\" is off unless you switch it on. With it on, an original goes to the Recycle Bin only " +
                "after its replacement has been read back and found to open and to have the right length.",
                "While a result is being written it is called \"name.ext.morph-part\". It gets its real name only when it is " +
                "complete and checked. If a conversion is stopped, or the PC loses power, the unfinished file is removed, " +
                "at the latest the next time Morph starts."),

            Section("The \"Make it play on…\" presets",
                "Any device, Apple devices, Android, Smart TV, Web, Editing and Smallest are starting points built from what such " +
                "devices commonly accept. They are not a guarantee about any particular product, and every one of them can " +
                "be adjusted under Advanced and saved as your own preset.",
                "\"Why won't this play?\" looks at one file and says which parts of it commonly cause trouble, with a " +
                "one-click fix that converts only those parts."),

            Section("Things worth knowing",
                "Subtitles: text subtitles are kept as selectable tracks when the new format has a way to hold them, and " +
                "converted to the kind it uses. They can also be saved as .srt files, or burned into the picture. " +
                "Subtitles from discs are pictures of text: they can be kept (in MKV) or burned in, but not turned into text.",
                "HDR video is kept untouched when the picture is copied. If the picture has to be re-encoded and the result " +
                "cannot be HDR, it is converted to standard range with tone mapping, and the plan says so.",
                "Trim: \"Nearest clean cut point\" cuts without re-encoding at the nearest place the video allows; \"Exact\" " +
                "cuts on the frame you asked for and re-encodes the picture.",
                "Loudness: evening out is off by default, and is never applied to sound that is being copied untouched.",
                "H.264, HEVC and AAC are encoded by the graphics card or by Windows, not by Morph. Settings shows what " +
                "works on this PC. Where no HEVC encoder exists, HEVC files can still be copied; they just cannot be made."),

            Section("Privacy",
                "Files never leave this PC. Morph uses the internet for two things only: checking your licence and looking " +
                "for a newer version of itself, both at bratavioapps.com. No file, file name or tag is part of either."),
            Kit.Titled("Open-source software", Kit.Stack(10,
                Kit.T("Morph's media engine is FFmpeg, used under the GNU Lesser General Public License version 2.1 or later. It is a build made for Morph that contains no GPL or non-free parts, installed as separate programs (ffmpeg.exe and ffprobe.exe in the \"engine\" folder) that you may replace with a build of your own. Morph does not own FFmpeg; it belongs to the FFmpeg developers. The exact source code of the build, and the recipe it was compiled with, can be downloaded from the same place as Morph.", 13, Kit.Dim, false, true),
                licences)));
    }

    /// <summary>
    /// Builds one text and shows it modally; ShowDialog blocks until the window is closed. The
    /// notices file comes first, or a note that it is missing. BUILD-INFO.txt follows if present,
    /// then every .txt file in the "licences" folder. Each added file has a title between two rules
    /// of 100 '=' characters.
    /// </summary>
    public static void ShowLicences(Window owner)
    {
        var text = new System.Text.StringBuilder();
        var notices = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        text.AppendLine(File.Exists(notices) ? File.ReadAllText(notices) : "THIRD-PARTY-NOTICES.txt is missing from this installation.");

        var build = Path.Combine(Engine.Dir, "BUILD-INFO.txt");
        if (File.Exists(build))
        {
            text.AppendLine().AppendLine(new string('=', 100)).AppendLine("THE MEDIA ENGINE AS BUILT (engine\\BUILD-INFO.txt)").AppendLine(new string('=', 100)).AppendLine();
            text.AppendLine(File.ReadAllText(build));
        }

        var folder = Path.Combine(AppContext.BaseDirectory, "licences");
        if (Directory.Exists(folder))
        {
            // Directory.GetFiles returns files in no guaranteed order. Sorting ignoring case gives
            // a stable listing.
            foreach (var file in Directory.GetFiles(folder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                text.AppendLine().AppendLine(new string('=', 100)).AppendLine(Path.GetFileNameWithoutExtension(file)).AppendLine(new string('=', 100)).AppendLine();
                text.AppendLine(File.ReadAllText(file));
            }
        }

        new TextWindow(owner, "Morph: open-source licences", text.ToString()).ShowDialog();
    }
}

/// <summary>Sets an element's margin in line.</summary>
public static class Ext
{
    /// <summary>
    /// Sets the margin (right and bottom default to 0) and returns the same element, typed as T.
    /// That lets it be chained inside arguments, such as the .At(0, 0, 0, 8) on each history card.
    /// </summary>
    public static T At<T>(this T element, double left, double top, double right = 0, double bottom = 0)
        where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }
}
