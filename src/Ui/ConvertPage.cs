using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// The whole decision on one screen: where you want the file to go, what that will
/// cost, and the files already lined up. The extra controls open a disclosure, so a
/// plain conversion never meets them.
public sealed class ConvertPage : PageBase, IDropTarget
{
    public override string Title => "Convert";
    public override bool Fills => true;

    Target _target;
    public bool Adding => _adding > 0;
    readonly Dictionary<string, RadioButton> _goals = new();
    readonly ComboBox _format = new() { Width = 170 };
    readonly ComboBox _presets = new() { Width = 190, Tag = "Saved presets" };
    readonly TextBlock _about = Kit.T("", 12.5, Kit.Dim, false, true);
    readonly TextBlock _overall = Kit.T("", 12.5, Kit.Dim);
    readonly TextBlock _folder = Kit.T("", 12.5, Kit.Accent);
    readonly TextBlock _empty = Kit.T("Drop video or audio files here, or press Add files.\n\nMorph works out, file by file, what can be copied across " +
        "untouched and what has to be converted, and shows you before anything starts.", 14, Kit.Faint, false, true);
    readonly TargetEditor _editor = new();
    readonly Border _advanced;
    readonly Button _advancedToggle = Kit.Ghost("Advanced");
    readonly Button _start = new() { Content = "Start" };
    readonly Button _pause = Kit.Ghost("Pause");
    readonly Button _stop = Kit.Ghost("Stop");
    readonly StackPanel _list = new();
    readonly ScrollViewer _scroll;
    readonly Dictionary<long, JobRow> _rows = new();
    readonly ComboBox _where;
    readonly TextBox _pattern = Kit.Input(150, "{name} is the original's name. Also: {format}, {preset}, {date}.");
    readonly CheckBox _replace = Kit.Check("Replace originals", false);
    bool _syncing;

    public ConvertPage()
    {
        var settings = Session.Data.LoadSettings();
        _target = settings.LastTarget.Length > 0 ? Target.FromJson(settings.LastTarget) : Target.ForGoal("any");
        // Start, end, tags and cover belong to one particular file, so they are cleared and never
        // carried from the last session into new files.
        _target.Start = _target.End = 0;
        _target.Tags = null;
        _target.CoverFile = null;

        // Goals.
        var chips = new WrapPanel();
        foreach (var (key, label, _) in Target.Goals)
        {
            var radio = new RadioButton { Content = label, Style = (Style)Application.Current.FindResource("Pill"), GroupName = "Goal", Margin = new Thickness(0, 0, 0, 6) };
            radio.Click += (_, _) => Choose(Target.ForGoal(key));
            _goals[key] = radio;
            chips.Children.Add(radio);
        }

        foreach (var c in Containers.All) _format.Items.Add(c.Label);
        _format.SelectionChanged += (_, _) =>
        {
            // _syncing is set while Sync and FillPresets move selections in code, so those changes
            // are not mistaken for user choices and sent back through Choose.
            if (_syncing || _format.SelectedIndex < 0) return;
            var fmt = Containers.All[_format.SelectedIndex];
            // Turning a web-chosen container into plain Video would throw away what
            // the web goal is for, so changing this from there keeps that goal and
            // only moves the container.
            if (_target.Goal == "web" && fmt.Key is "webm" or "mp4")
            {
                var keep = Target.ForGoal("web");
                keep.Container = fmt.Key;
                Choose(keep);
                return;
            }
            Choose(Target.ForFormat(fmt.Key));
        };
        _presets.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _presets.SelectedItem is string name && Session.Data.FindPreset(name) is { } p) Choose(p.Target);
        };

        var save = Kit.Ghost("Save as preset…");
        save.Click += (_, _) => SavePreset();

        // The disclosure starts closed, keeping the task to one decision. The
        // settings survive hiding, so reopening it shows them as they were.
        _advancedToggle.Click += (_, _) => ToggleAdvanced();
        _advanced = new Border { Child = _editor, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
        _editor.Changed += () =>
        {
            var edited = _editor.Get();
            // The editor does not carry the goal or name, so they are copied over; without this
            // every edit would look like a departure from the goal and the preset name would be
            // lost.
            edited.Goal = _target.Goal;
            edited.Name = _target.Name;
            Apply(edited, refreshEditor: false);
        };

        var choose = new FrameworkElement[]
        {
            Kit.T("or pick a format", 12.5, Kit.Dim),
            _format, _presets, _advancedToggle, save,
        };
        var formats = new WrapPanel();
        foreach (var element in choose)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(0, 0, 12, 6);
            formats.Children.Add(element);
        }
        var card = Kit.Card(Kit.Stack(8,
            Kit.Caption("Make it play on…"),
            chips,
            formats,
            _about.At(0, 0, 0, 0)), 16);

        _empty.TextAlignment = TextAlignment.Center;
        _empty.Margin = new Thickness(60, 70, 60, 0);

        var content = new StackPanel();
        content.Children.Add(_advanced);
        content.Children.Add(new Border { Height = 12 });
        content.Children.Add(new Grid { Children = { _list, _empty } });
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };

        // Where results go and the queue belong together at the bottom of the page.
        _where = Kit.Choice(["Save beside the original", "Save in a folder…"], settings.OutputMode == "folder" ? 1 : 0, i =>
        {
            if (_syncing) return;
            // Choosing the folder option with no usable folder opens the picker; cancelling it
            // puts the choice back to "beside" under _syncing, so that reset does not run this
            // handler again.
            if (i == 1 && (Session.Data.LoadSettings().OutputFolder.Length == 0 || !Directory.Exists(Session.Data.LoadSettings().OutputFolder))
                       && !PickFolder()) { _syncing = true; _where.SelectedIndex = 0; _syncing = false; return; }
            Session.Data.Change(s => s.OutputMode = i == 1 ? "folder" : "beside");
            OutputChanged();
        }, 210);
        _folder.Cursor = Cursors.Hand;
        _folder.MaxWidth = 260;
        _folder.MouseLeftButtonUp += (_, _) => { if (PickFolder()) OutputChanged(); };
        _pattern.Text = settings.Pattern;
        _pattern.LostFocus += (_, _) => PatternChanged();
        _pattern.KeyDown += (_, e) => { if (e.Key == Key.Enter) PatternChanged(); };
        _replace.IsChecked = settings.ReplaceOriginals;
        _replace.ToolTip = "After a result has been checked (it opens, and its length matches), send the original to the Recycle Bin.";
        _replace.Click += (_, _) => ReplaceChanged();

        var add = Kit.Ghost("Add files…");
        add.Click += (_, _) => AddPaths(Kit.AskMedia("Add files to convert", multi: true));
        var addFolder = Kit.Ghost("Add folder…");
        addFolder.Click += (_, _) => AddPaths(Kit.AskFolders("Add every video and audio file in a folder", multi: false));
        var tidy = Kit.Ghost("Clear finished");
        tidy.Click += (_, _) => Work.ClearFinished();

        _start.Click += (_, _) => Start();
        _pause.Click += (_, _) => { if (Work.Paused) Work.Resume(); else Work.Pause(); };
        _stop.Click += (_, _) => Work.CancelAll();

        var outputRow = Kit.Inline(10, _where, _folder, Kit.T("named", 12.5, Kit.Dim), _pattern, _replace.At(8, 0, 0, 0));
        var queueBar = new DockPanel();
        var actions = Kit.Inline(8, add, addFolder, tidy, _pause, _stop, _start);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(actions, Dock.Right);
        queueBar.Children.Add(actions);
        _overall.VerticalAlignment = VerticalAlignment.Center;
        _overall.TextWrapping = TextWrapping.Wrap;
        _overall.TextTrimming = TextTrimming.None;
        queueBar.Children.Add(_overall);
        var bottom = Kit.Card(Kit.Stack(10, outputRow, queueBar), 12);
        bottom.Margin = new Thickness(0, 10, 0, 0);

        var page = new DockPanel();
        DockPanel.SetDock(card, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        page.Children.Add(card);
        page.Children.Add(bottom);
        page.Children.Add(_scroll);
        Content = page;

        Work.Changed += RenderQueue;
        Kit.PresetsChanged += FillPresets;
        FillPresets();
        Sync();
        RenderQueue();

        // What the encoders are needs an external process; do it off the window so
        // the first estimate does not have to.
        Task.Run(() => Capabilities.Get());
    }

    void FillPresets()
    {
        _syncing = true;
        _presets.Items.Clear();
        foreach (var p in Session.Data.Presets()) _presets.Items.Add(p.Name);
        _presets.SelectedIndex = -1;
        _syncing = false;
    }

    void ToggleAdvanced()
    {
        var open = _advanced.Visibility != Visibility.Visible;
        _advanced.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _advancedToggle.Content = open ? "Hide advanced" : "Advanced";
        if (open) { _editor.Set(_target); _scroll.ScrollToTop(); }
    }

    public void Choose(Target t)
    {
        Apply(t);
    }

    // refreshEditor stays false when the change came FROM the editor, because
    // rebuilding the editor then would steal focus out of whatever was being typed.
    void Apply(Target t, bool refreshEditor = true)
    {
        // A clone is kept, so later edits to the caller's target (a preset or the editor's copy)
        // do not change the page's target behind its back.
        _target = t.Clone();
        Session.Data.Change(s => s.LastTarget = _target.ToJson());
        var settings = Session.Data.LoadSettings();
        foreach (var j in Work.Jobs.ToList())
            if (j.State == JobState.Waiting && !j.OwnSettings) Work.Retarget(j, _target, settings, own: false);
        Sync();
        if (refreshEditor && _advanced.Visibility == Visibility.Visible) _editor.Set(_target);
    }

    void Sync()
    {
        _syncing = true;
        foreach (var (key, b) in _goals) b.IsChecked = key == _target.Goal;
        _format.SelectedIndex = Array.FindIndex(Containers.All, c => c.Key == _target.Container);

        var settings = Session.Data.LoadSettings();
        _folder.Text = settings.OutputMode == "folder" ? settings.OutputFolder : "";
        _folder.ToolTip = "Click to choose another folder";
        _folder.Visibility = settings.OutputMode == "folder" ? Visibility.Visible : Visibility.Collapsed;
        var description = Target.Goals.FirstOrDefault(g => g.Key == _target.Goal).Describe ?? "";

        // The goal's own description is only true when every setting is where that
        // goal would have put it, so the moment the disclosure is used to change
        // something, it is dropped and characterises the settings in use exactly.
        var preset = _target.Goal.Length > 0 ? Target.ForGoal(_target.Goal) : Target.ForFormat(_target.Container);
        // The container is copied across so that a web goal moved to webm is not counted as
        // diverged.
        preset.Container = _target.Container;
        bool diverged = Comparable(preset) != Comparable(_target);
        _about.Text = (description.Length > 0 && !diverged ? description + " A starting point you can adjust under Advanced, not a promise about any one device. " : "")
                    + "Now set to: " + _target.Summary();
        _syncing = false;
        return;

        static string Comparable(Target t)
        {
            // Name and the hardware choice are set to fixed values before comparing, so renaming
            // or a hardware toggle alone never hides the goal description.
            var c = t.Clone();
            c.Name = "";
            c.Hardware = true;
            return c.ToJson();
        }
    }

    bool PickFolder()
    {
        var picked = Kit.AskFolders("Folder to save results in", false);
        if (picked.Length == 0) return false;
        Session.Data.Change(x => { x.OutputFolder = picked[0]; x.OutputMode = "folder"; });
        return true;
    }

    // Output has to be known the moment files are chosen, or the queue would show
    // a row naming a folder that is about to be thrown away. Rows that have not
    // been converted follow straight away.
    void OutputChanged()
    {
        var settings = Session.Data.LoadSettings();
        foreach (var j in Work.Jobs.ToList())
            if (j.State == JobState.Waiting) Work.PlaceOutput(j, settings);
        Sync();
        RenderQueue();
    }

    void PatternChanged()
    {
        // Blank is not a naming choice, so an emptied box quietly returns to the
        // ordinary name rather than producing files that all share one.
        var text = _pattern.Text.Trim();
        // The box is rewritten too, so it shows the pattern actually in use.
        if (text.Length == 0) { text = "{name}"; _pattern.Text = text; }
        // Nothing is written and no rows are recomputed when the pattern has not changed, so Enter
        // followed by losing focus does the work once.
        if (text == Session.Data.LoadSettings().Pattern) return;
        Session.Data.Change(s => s.Pattern = text);
        OutputChanged();
    }

    void ReplaceChanged()
    {
        var on = _replace.IsChecked == true;

        // Putting an original in the Recycle Bin is reversible but noticeable, and a
        // checkbox is an easy thing to mis-hit; so turning it on is confirmed, rather
        // than saying so quietly somewhere afterwards.
        if (on && !Dialog.Confirm(Window.GetWindow(this),
            "Replace originals?",
            "With this on, each original is sent to the Recycle Bin once its replacement is finished and has been checked: " +
            "the new file opens and its length matches. Until then the original is not touched, and if a conversion fails or is stopped it stays where it is." +
            "\n\nOriginals can be got back from the Recycle Bin. On a drive without a Recycle Bin (some USB sticks and network folders) " +
            "the original is left in place instead." +
            "\n\nThis stays on until you switch it off.", "Replace originals"))
        { _replace.IsChecked = false; return; }

        Session.Data.Change(s => s.ReplaceOriginals = on);
        OutputChanged();
    }

    void SavePreset()
    {
        var owner = Window.GetWindow(this);
        var name = NameDialog.Ask(owner, "Save these settings as a preset",
            "A preset keeps the format and every setting under Advanced. It can be used from here, and pinned to Explorer's Send to menu from the Presets page.",
            _target.Goal.Length > 0 && (Session.Data.FindPreset(_target.Name)?.BuiltIn ?? false)
                ? "My " + _target.Name.ToLowerInvariant() : _target.Name, "Save",
            n => (Session.Data.FindPreset(n) is not { } p) ? null
                : p.BuiltIn ? "This replaces the ready-made preset of that name." : "A preset of that name exists and will be replaced.");
        if (name == null) return;
        Session.Data.SavePreset(name, _target);
        Kit.NotifyPresets();
        Kit.Say($"Saved the preset \"{name}\".");
    }

    public void Take(IReadOnlyList<string> paths) => AddPaths(paths);

    int _adding;

    public void AddPaths(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0 || !Licensing.Full) return;
        // The counter, rather than a flag, lets several additions overlap; Adding stays true until
        // the last of them finishes.
        Interlocked.Increment(ref _adding);
        RenderQueue();

        // Adding a large folder means opening every file in it, which can take
        // seconds; doing that on the window thread would freeze while the user
        // was still choosing other files.
        Task.Run(() =>
        {
            try
            {
                // First, because it determines every estimate in the queue and what
                // each file will be asked for; on a fresh install it can take
                // seconds of its own, and doing that after the files had been
                // added would have shown every row as "couldn't read this" in
                // the meantime.
                Capabilities.Get();

                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The job list belongs to the window thread, so it is read there before the
                // background loop starts.
                Dispatcher.Invoke(() => { foreach (var j in Work.Jobs.Where(j => j.State == JobState.Waiting)) known.Add(j.Source.Path); });
                foreach (var path in Kit.Expand(paths))
                {
                    // Duplicates are dropped against the full path without regard to case, both
                    // within this batch and against files already waiting; finished or failed rows
                    // do not block adding the same file again.
                    if (!known.Add(Path.GetFullPath(path))) continue;
                    var media = Probe.Read(Path.GetFullPath(path));
                    // The licence is checked again on the window thread because it may have
                    // changed while the files were being probed.
                    Dispatcher.Invoke(() => { if (Licensing.Full) Work.Add(media, _target, Session.Data.LoadSettings()); });
                }
            }
            catch (Exception ex) { Log.Write("Add files: " + ex); }
            finally { Interlocked.Decrement(ref _adding); Dispatcher.BeginInvoke(RenderQueue); }
        });
    }

    /// The goal defaults cover almost everything, so this is rare and reached from
    /// a row's menu rather than from the main screen.
    public void OwnSettings(Job job)
    {
        var t = TargetDialog.Ask(Window.GetWindow(this), job);
        if (t == null) return;
        t.Name = job.Target.Name;
        Work.Retarget(job, t, Session.Data.LoadSettings(), own: true);
    }

    public async void Estimate(JobRow row)
    {
        // Refused plans and sources with no known length are skipped, because the sample span and
        // the scaling both divide by the duration.
        if (row.Job.Plan is not { Kind: not PlanKind.Refused } || row.Job.Source.Duration <= 0) return;
        row.SetEstimate("Estimating…");

        // Converting a few seconds from the middle is the only way to know what
        // this combination costs on this machine; counting streams says nothing
        // about a re-encode.
        var line = await Task.Run(() =>
        {
            var whole = row.Job.Plan.ExpectedDuration;
            // Sample at most three seconds; a source shorter than that is sampled whole, so span
            // equals whole and the estimate is the sample's own size.
            var span = Math.Min(3, whole);
            var t = row.Job.Target.Clone();
            // Centre the sample in the planned range: for a 60-second plan the span is 3, so it
            // starts 28.5 seconds after the plan's start and ends at 31.5. Openings and closings
            // are often still or black, which would make the estimate too small.
            t.Start = row.Job.Plan.Start + Math.Max(0, (whole - span) / 2);
            t.End = t.Start + span;
            // An exact cut keeps the sample to the span asked for, so the size can be scaled by
            // whole over span.
            t.Cut = "exact";
            var sample = new Job
            {
                Source = row.Job.Source,
                Target = t,
                Plan = Planner.Make(row.Job.Source, t, Capabilities.Get()),
                Output = Paths.NewTemp(t.Spec.Ext),
            };
            var outcome = new Converter().Run(sample);
            try
            {
                if (!outcome.Ok) return "Could not estimate";
                var size = new FileInfo(sample.Output).Length;
                // Scales the sample linearly: a 2 MB file from 3 seconds of a 60-second plan reads
                // as about 40 MB.
                return $"About {Fmt.Size(size * whole / span)} (from a {span:0.#}-second sample)";
            }
            finally { Converter.Remove(sample.Output); }
        });
        row.SetEstimate(line);
    }

    void Start()
    {
        if (!Licensing.Full) return;

        var conflicts = Work.Jobs.Where(Work.Conflict)
            .Where(j => j.Plan is { Kind: not PlanKind.Refused }).ToList();
        if (conflicts.Count > 0)
            switch (ConflictDialog.Ask(Window.GetWindow(this), conflicts))
            {
                case "rename": foreach (var j in conflicts) Work.Rename(j); break;
                case "replace": foreach (var j in conflicts) j.Overwrite = true; break;
                case "skip": foreach (var j in conflicts) { j.State = JobState.Skipped; j.Message = "Skipped: a file with that name is already there."; } break;
                // Closing the conflict dialog without a choice leaves the queue unstarted.
                default: return;
            }

        Work.Start();
    }

    /// Starts the queue without asking about replacements. For the places that
    /// promised the file would simply be sent: a dropped file and Explorer's
    /// Send to have already confirmed where the result goes, so a confirmation
    /// box on top of that would be a second decision nobody asked for.
    public void StartQuietly()
    {
        // Every clash is renamed, so an existing file is never overwritten without asking.
        foreach (var j in Work.Jobs.Where(Work.Conflict).ToList()) Work.Rename(j);
        Work.Start();
    }

    void RenderQueue()
    {
        var jobs = Work.Jobs.ToList();
        var ids = jobs.Select(j => j.Id).ToHashSet();
        foreach (var id in _rows.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _list.Children.Remove(_rows[id]);
            _rows.Remove(id);
        }

        for (int i = 0; i < jobs.Count; i++)
        {
            if (!_rows.TryGetValue(jobs[i].Id, out var row))
            {
                row = new JobRow(jobs[i], this);
                _rows[jobs[i].Id] = row;
                // Min keeps the insert index in range while rows before it are still being placed.
                _list.Children.Insert(Math.Min(i, _list.Children.Count), row);
            }
            else
            {
                row.Update();
                // Existing rows are moved only when they are out of place, so unchanged rows keep
                // their controls and state.
                if (_list.Children.IndexOf(row) != i)
                {
                    _list.Children.Remove(row);
                    _list.Children.Insert(Math.Min(i, _list.Children.Count), row);
                }
            }
        }

        _empty.Visibility = jobs.Count == 0 && !Adding ? Visibility.Visible : Visibility.Collapsed;

        var waiting = jobs.Count(j => j.State == JobState.Waiting && j.Plan is { Kind: not PlanKind.Refused });
        var done = jobs.Count(j => j.State == JobState.Done);
        // Refused plans count as failures even while they are waiting, so the reason shows without
        // starting anything.
        var failed = jobs.Count(j => j.State == JobState.Failed || j.State == JobState.Cancelled || j.Plan?.Kind == PlanKind.Refused);
        var instant = jobs.Count(j => j.State == JobState.Waiting && j.Plan?.Kind == PlanKind.Instant);
        _start.IsEnabled = waiting > 0 && !Work.Running;
        _start.Content = waiting > 0 ? $"Start ({waiting})" : "Start";
        _pause.Visibility = _stop.Visibility = Work.Running ? Visibility.Visible : Visibility.Collapsed;
        _pause.Content = Work.Paused ? "Resume" : "Pause";

        var parts = new List<string>();
        if (Adding) parts.Add("Looking inside the files…");
        if (Work.Running)
            parts.Add(Work.Paused ? "Paused." : "Converting; the PC is kept awake until the queue is done.");
        if (waiting > 0) parts.Add($"{Fmt.Count(waiting, "file", "files")} waiting" + (instant > 0 ? $", {instant} of them instant" : "") + ".");
        if (done > 0) parts.Add($"{done} done.");
        if (failed > 0) parts.Add($"{failed} could not be converted (the reason is on each).");
        if (Work.Stopped.Length > 0) parts.Add(Work.Stopped);
        _overall.Text = string.Join("  ", parts);
        if (parts.Count == 0) _overall.Text = "Files never leave this PC.";
    }

    public override void Shown() => FillPresets();

    /// Closes the disclosure if it is open, going through the same path as the
    /// button so its label follows.
    public override void Stage()
    {
        if (_advanced.Visibility == Visibility.Visible) ToggleAdvanced();
    }
}
