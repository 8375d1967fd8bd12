/*
 * Lets the user keep one stretch of a media file and shows, before anything runs, what the trim
 * will do. Choosing a file fills the start and end boxes. Any change to the file, either box or
 * the cut choice calls Render, which asks Prepare for a job and shows either what will be kept or
 * why nothing can run. Prepare reads the times, checks them against the file's length, gets a plan
 * from Planner and picks an output name that is not taken. Go builds the job again from the
 * screen, runs it through the Runner, records a success in the history and renders again.
 */
using System.Windows;
using System.Windows.Controls;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// <summary>Keeping one part of a file. A clean cut copies everything and starts at the nearest place the
/// picture allows; an exact cut starts on the frame asked for and re-encodes the picture.</summary>
public sealed class TrimPage : PageBase, IDropTarget
{
    readonly FileSlot _slot = new("Choose a file…");
    readonly TextBox _start = Kit.Input(110), _end = Kit.Input(110);
    readonly TextBlock _verdict = Kit.T("", 13, Kit.Dim, wrap: true);
    readonly Button _go = new() { Content = "Trim", HorizontalAlignment = HorizontalAlignment.Left };
    readonly Runner _runner = new();
    /// <summary>
    /// The cut kind handed to the planner, "clean" or "precise"; it starts as clean to match the
    /// pill chosen first.
    /// </summary>
    string _cut = "clean";

    public override string Title => "Trim";

    public TrimPage()
    {
        // Setting the two boxes fires their TextChanged handlers, so Render runs in between with
        // one new value and one old one; the last Render is the one that sees both, and it still
        // runs when neither text changed.
        _slot.Changed += () =>
        {
            // A new file starts as the whole of it.
            _start.Text = "0:00";
            // With no file the end shows a length of 0, but Prepare stops at the missing file
            // anyway.
            _end.Text = Fmt.Duration(_slot.File?.Duration ?? 0, tenths: true);
            Render();
        };
        _start.TextChanged += (_, _) => Render();
        _end.TextChanged += (_, _) => Render();
        // Pill 0 maps to "clean" and pill 1 to "precise"; each choice renders again so the verdict
        // follows it.
        var cut = Kit.Pills(new[] { ("Nearest clean cut point", 0), ("Exact", 1) }, 0,
            i => { _cut = i == 0 ? "clean" : "precise"; Render(); });
        _go.Click += async (_, _) => await Go();

        Content = Kit.Stack(14,
            Kit.T("Keep one part of a file. \"Nearest clean cut point\" copies everything and starts at the nearest place the " +
                  "picture can be cut without re-encoding, which can be a moment early. \"Exact\" starts on the frame you ask " +
                  "for, and re-encodes the picture to do it.", Kit.Dim),
            _slot,
            Kit.Card(Kit.Stack(14,
                Kit.Inline(18, Kit.Field("Start", _start, "For example 1:05 or 40.5"), Kit.Field("End", _end)),
                cut), 16),
            Kit.Titled("What will happen", Kit.Stack(10, _verdict, _go, _runner)));
        // Rendering at once shows "Choose a file first." with the button off before any file is
        // chosen.
        Render();
    }

    /// <summary>
    /// Only the first dropped path is loaded; any others are ignored.
    /// </summary>
    public void Take(IReadOnlyList<string> paths) => _slot.Load(paths[0]);
    public override void Stage() { if (Sample.Count > 0) _slot.Load(Sample[0]); }

    /// <summary>The trim as it stands on screen, or why it cannot run.</summary>
    (Job? Job, string Why) Prepare()
    {
        var f = _slot.File;
        if (f == null) return (null, "Choose a file first.");
        // A negative result is read as text that is not a time, so both boxes are parsed before
        // either is checked.
        double start = Fmt.ParseTime(_start.Text), end = Fmt.ParseTime(_end.Text);
        if (start < 0) return (null, $"\"{_start.Text.Trim()}\" is not a time. Type it as 1:05, 1:02:30 or 40.5.");
        if (end < 0) return (null, $"\"{_end.Text.Trim()}\" is not a time. Type it as 1:05, 1:02:30 or 40.5.");
        // Equal times are refused too, so a trim never keeps nothing.
        if (end <= start) return (null, "The end must come after the start.");
        // The end box shows the length to a tenth of a second, so that much past it is still the end.
        if (end > f.Duration + 0.05) return (null, $"The file is only {Fmt.Duration(f.Duration, tenths: true)} long.");

        // End is clamped to the file's length below, so an end a little past it is planned as the
        // real end: 65.4 typed for a 65.36-second file passes the 0.05 check and is planned as
        // 65.36.
        var t = ToolHelp.KeepFormat(f);
        t.Name = "Trim";
        // Settings are loaded on every Prepare, so each keystroke plans with the hardware choice
        // as it is saved now.
        t.Hardware = Session.Data.LoadSettings().Hardware;
        (t.Start, t.End, t.Cut) = (start, Math.Min(end, f.Duration), _cut);
        var plan = Planner.Make(f, t, Capabilities.Get());
        if (plan.Kind == PlanKind.Refused) return (null, plan.Refusal);
        // The name is the source's name with " (trimmed)" and the target's extension, beside the
        // output folder ToolHelp picks; if that name is taken, Naming.Unique adds " (2)", " (3)"
        // and so on.
        var output = Naming.Unique(Path.Combine(ToolHelp.OutputDir(f.Path), Path.GetFileNameWithoutExtension(f.Path) + " (trimmed)" + t.Spec.Ext));
        return (new Job { Source = f, Target = t, Plan = plan, Output = output }, "");
    }

    void Render()
    {
        // The button goes off first, so every early return below leaves it off.
        _go.IsEnabled = false;
        var (job, why) = Prepare();
        // With no file the reason is only a prompt, so it stays dim; any other reason shows in the
        // warning colour.
        _verdict.Foreground = job == null ? (_slot.File == null ? Kit.Dim : Kit.Bad) : Kit.Fg;
        if (job == null) { _verdict.Text = why; return; }
        var plan = job.Plan;
        // A clean cut can start early, so its length is only "About"; with no picture the sentence
        // about the picture is left out.
        _verdict.Text = (plan.CleanCut ? "About " : "") + $"{Fmt.Duration(plan.ExpectedDuration, tenths: true)} will be kept. " +
            (plan.Video == null ? "" : plan.Video.Act == Act.Copy
                ? "The picture is copied as it is, so the cut starts at the nearest clean point, which can be a moment early. "
                : "The picture is re-encoded so that the cut starts on the frame you asked for. ") +
            $"Saved as {Path.GetFileName(job.Output)} in {Path.GetDirectoryName(job.Output)}.";
        // While a trim runs, any Render leaves the button off.
        _go.IsEnabled = !_runner.Busy;
    }

    async Task Go()
    {
        // The job is built again from the screen rather than taken from the last Render, so it
        // matches what is shown when the button is pressed.
        var (job, _) = Prepare();
        if (job == null) return;
        _go.IsEnabled = false;
        await _runner.Run("Trimming…", (c, progress) =>
        {
            var outcome = c.Run(job, () => progress(job.Progress, job.Speed));
            // Only a successful trim goes into the history.
            if (outcome.Ok) Work.Record("Trim", job.Source, job.Output, job.Plan, job.Seconds, job.OutputSize, job.Target);
            return outcome;
        });
        // Rendering again turns the button back on, now that the runner is idle.
        Render();
    }
}
