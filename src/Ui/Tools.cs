using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Morph.Ui;

/// <summary>Joining files end to end. Lossless when every input shares a signature, and Morph says how
/// and why when they do not, rather than quietly re-encoding.</summary>
public sealed class JoinPage : PageBase, IDropTarget
{
    readonly List<Morph.Media.MediaFile> _files = new();
    readonly StackPanel _list = new();
    readonly TextBlock _verdict = Kit.T("");
    readonly Button _go = new() { Content = "Join", HorizontalAlignment = HorizontalAlignment.Left };
    readonly Runner _runner = new();
    string _last = "";

    public override string Title => "Join";

    public JoinPage()
    {
        var add = Kit.Ghost("Add files…");
        add.Click += (_, _) => Take(Kit.AskMedia("Add files to join, in order", true));
        var clear = Kit.Ghost("Clear");
        clear.Click += (_, _) => { _files.Clear(); Render(); };
        _go.Click += async (_, _) => await Go();

        Content = Kit.Stack(14,
            Kit.T("Put several files end to end as one. When they share the same format and settings (parts of one " +
                  "recording, episodes from one source) they are joined without re-encoding. When they differ, Morph " +
                  "says how, and re-encodes them to match the first.", Kit.Dim),
            Kit.Card(Kit.Stack(10, Kit.Inline(10, add, clear), _list), 16),
            Kit.Titled("What will happen", Kit.Stack(10, _verdict, _go, _runner)));
        Render();
    }

    public void Take(IReadOnlyList<string> paths)
    {
        // Nothing is read for an empty drop or without a full licence.
        if (paths.Count == 0 || !Licensing.Full) return;
        Task.Run(() =>
        {
            // Called before probing, on the background thread, so the probe work and capability
            // lookup stay off the UI thread.
            Morph.Media.Capabilities.Get();
            var read = Kit.Expand(paths).Select(p => Morph.Media.Probe.Read(Path.GetFullPath(p))).ToList();
            // Probe results are added back on the UI thread, because the list and the rows are
            // only touched there.
            Dispatcher.BeginInvoke(new Action(() => { _files.AddRange(read); Render(); }));
        });
    }

    public override void Stage() { if (_files.Count == 0 && Sample.Count > 1) Take(Sample.Take(3).ToList()); }

    string Output()
    {
        var first = _files[0];
        var spec = Morph.Media.Joiner.SpecFor(first);
        // When the inputs differ and the first file has video, an audio-only or animated container
        // cannot hold the re-encoded result, so the output falls back to mp4; matching inputs keep
        // the first file's container.
        if (Morph.Media.Joiner.Differences(_files) != null && first.HasVideo
            && (spec.AudioOnly || spec.Animated)) spec = Morph.Media.Containers.Get("mp4");
        return Morph.Media.Naming.Unique(Path.Combine(ToolHelp.OutputDir(first.Path),
            Path.GetFileNameWithoutExtension(first.Path) + " (joined)" + spec.Ext));
    }

    void Render()
    {
        _list.Children.Clear();
        for (var i = 0; i < _files.Count; i++)
        {
            var f = _files[i];
            // Captured per row so each button's handler acts on this row's index rather than the
            // loop variable's final value.
            var at = i;
            // Swapping changes play order, which is the join order; every row is rebuilt so the
            // numbering and captured indexes stay in step with the list.
            var up = Kit.Icon("\uE70E", "Move up"); up.Click += (_, _) => { if (at > 0) { (_files[at - 1], _files[at]) = (_files[at], _files[at - 1]); Render(); } };
            var down = Kit.Icon("\uE70D", "Move down"); down.Click += (_, _) => { if (at < _files.Count - 1) { (_files[at + 1], _files[at]) = (_files[at], _files[at + 1]); Render(); } };
            var del = Kit.Icon("\uE711", "Remove"); del.Click += (_, _) => { _files.RemoveAt(at); Render(); };
            var buttons = Kit.Inline(0, up, down, del);
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(Kit.Stack(1,
                Kit.T($"{i + 1}. {f.Name}", 13, null, true),
                Kit.T(f.Drm != null ? Morph.Media.Drm.Refusal
                      : f.Error ?? Morph.Core.Work.Describe(f) + (f.Video is { } v ? $"  ·  {v.Width}×{v.Height}" : "") + "  ·  " + Morph.Core.Fmt.Duration(f.Duration), 12, f.Drm != null || f.Error != null ? Kit.Bad : Kit.Dim)));
            _list.Children.Add(row);
        }
        if (_files.Count == 0) _list.Children.Add(Kit.T("No files yet. Add them in the order they should play, or drop them on the window.", 12.5, Kit.Faint));

        // Only the first unusable file is reported; Join stays disabled until every such file is
        // removed.
        var bad = _files.FirstOrDefault(f => f.Drm != null || f.Error != null);
        // Join also needs at least two files and no run in progress.
        _go.IsEnabled = _files.Count >= 2 && bad == null && !_runner.Busy;
        if (_files.Count < 2) { _verdict.Text = "Add at least two files."; _verdict.Foreground = Kit.Dim; return; }
        if (bad != null) { _verdict.Text = bad.Name + " cannot be used: " +
            (bad.Drm != null ? Morph.Media.Drm.Refusal : bad.Error); _verdict.Foreground = Kit.Bad; return; }

        var diff = Morph.Media.Joiner.Differences(_files);
        var total = _files.Sum(f => f.Duration);
        _verdict.Foreground = Kit.Fg;
        _verdict.Text = diff == null
            ? $"Instant, no quality loss: all {_files.Count} files share the same format and settings, so they are joined " +
              $"as they are. The result will be {Morph.Core.Fmt.Duration(total)} long, saved as {Path.GetFileName(Output())}."
            : $"These files cannot be joined as they are, because {diff}. They will be re-encoded to match the first file " +
              $"(its size and frame rate), which takes longer and is not lossless. The result will be " +
              $"{Morph.Core.Fmt.Duration(total)} long, saved as {Path.GetFileName(Output())}.";
    }

    async Task Go()
    {
        if (_files.Count < 2) return;
        // A copy is handed to the run so reordering or removing rows while it works cannot change
        // what is joined.
        var files = _files.ToList();
        // The name is chosen before the run starts; Naming.Unique picks a name not already taken,
        // so the verdict and the actual file can differ if something appears in between.
        var output = Output();
        _go.IsEnabled = false;
        // The output path is remembered only when the run reports success.
        if ((await _runner.Run("Joining…", (c, progress) => Morph.Media.ToolRun.Join(files, output, c, progress).Item1)).Ok) _last = output;
        Render();
    }
}

/// <summary>Cutting one file into several, without re-encoding. A part is a bit-for-bit copy of a
/// stretch of the original, which is the point of the tool.</summary>
public sealed class SplitPage : PageBase, IDropTarget
{
    readonly FileSlot _slot;
    readonly TextBox _minutes, _size;
    readonly StackPanel _timeRow, _sizeRow;
    readonly TextBlock _verdict = Kit.T("");
    readonly Button _go = new() { Content = "Split", HorizontalAlignment = HorizontalAlignment.Left };
    readonly Runner _runner = new();
    string _mode = "time";

    public override string Title => "Split";

    public SplitPage()
    {
        _slot = new FileSlot("Choose a file…");
        _minutes = Kit.Input(100, "");
        _size = Kit.Input(100, "");
        _minutes.Text = "10";
        _size.Text = "700 MB";
        _slot.Changed += Render;
        _minutes.TextChanged += (_, _) => Render();
        _size.TextChanged += (_, _) => Render();
        // The pill index maps to a mode string: 0 is time, 1 is size, 2 is chapters.
        var modes = Kit.Pills(new[] { ("By time", 0), ("By size", 1), ("At chapters", 2) }, 0,
            i => { _mode = i == 1 ? "size" : i == 0 ? "time" : "chapters"; Render(); });
        _timeRow = Kit.Field("Length of each part, in minutes", _minutes);
        _sizeRow = Kit.Field("Largest size of a part", _size, "For example 700 MB, 4 GB or 25 MB.");
        _go.Click += async (_, _) => await Go();

        Content = Kit.Stack(14,
            Kit.T("Cut one file into several, without re-encoding: every part is a bit-for-bit copy of a stretch of the " +
                  "original. Parts start where the picture can be cut cleanly, so a part can be a second or two longer or " +
                  "shorter than asked.", Kit.Dim),
            _slot,
            Kit.Card(Kit.Stack(14, modes, _timeRow, _sizeRow), 16),
            Kit.Titled("What will happen", Kit.Stack(10, _verdict, _go, _runner)));
        Render();
    }

    public void Take(IReadOnlyList<string> paths) => _slot.Load(paths[0]);
    public override void Stage() { if (Sample.Count > 0) _slot.Load(Sample[0]); }

    Morph.Media.SplitSpec Spec() => new()
    {
        Mode = _mode,
        Seconds = double.TryParse(_minutes.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m * 60 : 0,
        MaxBytes = Morph.Core.Fmt.ParseSize(_size.Text),
    };

    void Render()
    {
        _timeRow.Visibility = _mode == "time" ? Visibility.Visible : Visibility.Collapsed;
        _sizeRow.Visibility = _mode == "size" ? Visibility.Visible : Visibility.Collapsed;
        // Split starts disabled on every render and is only enabled once the file and settings
        // pass the check.
        _go.IsEnabled = false;
        _verdict.Foreground = Kit.Dim;
        var f = _slot.File;
        if (f == null) { _verdict.Text = "Choose a file first."; return; }
        var s = Spec();
        // A non-null result is the reason the split cannot run, shown as the verdict in place of a
        // part count.
        var why = Morph.Media.Splitter.Check(f, s);
        if (why != null) { _verdict.Text = why; return; }
        // The count is an estimate, since parts are cut at clean points; the verdict says "about".
        var parts = s.Mode switch
        {
            "chapters" => f.Chapters.Count,
            "size" => (int)Math.Ceiling(f.Duration / Morph.Media.Splitter.SecondsForSize(f, s.MaxBytes, 0.94)),
            _ => (int)Math.Ceiling(f.Duration / s.Seconds),
        };
        _verdict.Foreground = Kit.Fg;
        _verdict.Text = $"Instant, no quality loss: about {Morph.Core.Fmt.Count(parts, "part", "parts")}, named " +
            $"\"{Path.GetFileNameWithoutExtension(f.Path)} - part 001{Morph.Media.Splitter.SpecFor(f).Ext}\"" +
            (s.Mode == "chapters" ? " (or after each chapter's title)" : "") + $", saved in {ToolHelp.OutputDir(f.Path)}." +
            (s.Mode == "size" ? " Parts are kept under the size you gave; if a part still comes out too big because there is no " +
                "clean place to cut it sooner, Morph tries again with shorter parts." : "");
        _go.IsEnabled = !_runner.Busy;
    }

    async Task Go()
    {
        var f = _slot.File;
        if (f == null) return;
        // The spec is built again from the current text, so the split uses what is on screen when
        // Split is pressed.
        var s = Spec();
        var folder = ToolHelp.OutputDir(f.Path);
        _go.IsEnabled = false;
        await _runner.Run("Splitting…", (c, progress) => Morph.Media.ToolRun.Split(f, s, folder, c, progress).Item1);
        Render();
    }
}
