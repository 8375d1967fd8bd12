/*
 * A queue row for one job. The constructor builds the layout once and wires the buttons to Work
 * and the owning ConvertPage. Update rewrites every text, colour and visibility from the job's
 * state and plan. It runs at the end of construction and must be called again whenever the job
 * changes, because nothing here watches the job. _badge caches the last badge text so the badge
 * element is rebuilt only on a change, and the size estimate arrives from outside through
 * SetEstimate.
 */
using System.IO;
using DC = System.Windows.Controls;
using DI = System.Windows.Input;
using DW = System.Windows;
using Morph.Core;
using Morph.Media;

namespace Morph.Ui;

/// <summary>One file the user asked about, and what it is going to become.</summary>
public sealed class JobRow : DC.Border
{
    public readonly Job Job;

    readonly DC.TextBlock _name = Kit.T("", 14, bold: true), _source = Kit.T("", 12, Kit.Dim), _lines = Kit.T("", 12.5, centre: true),
        _notes = Kit.T("", 12, Kit.Faint, centre: true), _output = Kit.T("", 12, Kit.Dim), _status = Kit.T("", 12, Kit.Dim, centre: true),
        _estimate = Kit.T("", 12, Kit.Accent);
    readonly DC.Border _badgeHolder = new();
    readonly Meter _meter = new(height: 6);
    readonly DC.Button _up = Kit.Icon("\uE70E", "Move up"), _down = Kit.Icon("\uE70D", "Move down"), _own = Kit.Icon("\uE713", "Settings for this file"),
        _remove = Kit.Icon("\uE711", "Remove from the queue"), _show = Kit.Icon("\uE838", "Show in folder");
    /// <summary>
    /// Last badge text shown; empty means no badge.
    /// </summary>
    string _badge = "";


    public JobRow(Job job, ConvertPage page)
    {
        Job = job;
        Background = Kit.Panel; BorderBrush = Kit.Line; BorderThickness = new(1);
        CornerRadius = new(10); Padding = new(16, 12, 10, 12); Margin = new(0, 0, 0, 10);

        var top = new DC.StackPanel { Orientation = DC.Orientation.Horizontal };
        top.Children.Add(_name); top.Children.Add(_badgeHolder);

        _estimate.Cursor = DI.Cursors.Hand;
        // Clicking the estimate hands this row to the page, which can write the answer back with
        // SetEstimate.
        _estimate.MouseLeftButtonUp += (_, _) => page.Estimate(this);

        var body = Kit.Stack(3, top, _source, _lines.At(0, 5), _notes,
            Kit.Inline(14, _output, _estimate).At(0, 4), _meter.At(0, 6), _status);

        var buttons = Kit.Inline(0, _up, _down, _own, _show, _remove);
        buttons.VerticalAlignment = DW.VerticalAlignment.Top;
        var dock = new DC.DockPanel();
        // Buttons are docked right and added first, so the body fills the remaining width.
        DC.DockPanel.SetDock(buttons, DC.Dock.Right); dock.Children.Add(buttons); dock.Children.Add(body);
        Child = dock;

        _up.Click += (_, _) => Work.Move(job, -1);
        _down.Click += (_, _) => Work.Move(job, 1);
        _remove.Click += (_, _) => Work.Remove(job);
        _own.Click += (_, _) => page.OwnSettings(job);
        // Reveals the output when it exists, otherwise the source, for example after a failed job
        // left no output file.
        _show.Click += (_, _) => Kit.Reveal(File.Exists(job.Output) ? job.Output : job.Source.Path);

        Update();
    }


    public void SetEstimate(string text) => _estimate.Text = text;


    public void Update()
    {
        var job = Job; var plan = job.Plan;
        _name.Text = job.Source.Name;
        // The full description needs a source with no error and at least one stream; otherwise
        // only the size is shown.
        _source.Text = job.Source.Error is null && job.Source.Streams.Count > 0
            ? $"{Work.Describe(job.Source)}  ·  {Fmt.Duration(job.Source.Duration)}  ·  {Fmt.Size(job.Source.Size)}"
                + (job.OwnSettings ? "  ·  has its own settings" : "")
            : Fmt.Size(job.Source.Size);

        // No plan means no badge, and Done, Failed and Skipped override the plan's headline.
        var badge = plan is null ? "" : job.State switch
        {
            JobState.Done => "Done",
            JobState.Failed => "Failed",
            JobState.Skipped => "Skipped",
            _ => plan.Kind == PlanKind.Refused ? "Cannot convert" : plan.Headline,
        };
        if (badge != _badge)
        {
            _badge = badge;
            // Colour precedence: Done is good; Failed, Skipped or a refused plan is bad; then
            // Instant is good, Partial uses Watch, and anything else is Orange.
            var color = job.State == JobState.Done ? Kit.Good
                : job.State is JobState.Failed or JobState.Skipped || plan?.Kind == PlanKind.Refused ? Kit.Bad
                : plan?.Kind == PlanKind.Instant ? Kit.Good
                : plan?.Kind == PlanKind.Partial ? Kit.Watch : Kit.Orange;
            _badgeHolder.Child = badge.Length > 0 ? Kit.Badge(badge, color) : null;
        }

        var refused = plan is { Kind: PlanKind.Refused };
        // A refused plan shows its refusal in the bad colour, and the notes and output lines are
        // emptied or hidden.
        _lines.Text = refused ? plan!.Refusal : string.Join("\n", plan?.Lines ?? []);
        _lines.Foreground = refused ? Kit.Bad : Kit.Fg;
        _notes.Text = refused ? "" : string.Join("\n", plan?.Notes ?? []);
        _notes.Visibility = _notes.Text.Length > 0 ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        _output.Text = refused ? "" : (job.State == JobState.Done ? "Saved as " : "Will be saved as ") + Path.GetFileName(job.Output) + "  in  " + Path.GetDirectoryName(job.Output);
        _output.Visibility = refused ? DW.Visibility.Collapsed : DW.Visibility.Visible;
        // The estimate link appears only for a waiting job whose plan is not refused and whose
        // target spec is animated.
        _estimate.Visibility = !refused && job.State == JobState.Waiting && job.Target.Spec.Animated ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        // The placeholder is written only when the text is empty, so an estimate set earlier
        // survives later updates.
        if (_estimate.Text.Length == 0) _estimate.Text = "Estimate the size";

        var working = job.State is JobState.Running or JobState.Paused;
        _meter.Visibility = working ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        // Progress is a fraction scaled to percent, so 0.42 becomes 42.
        _meter.Set(job.Progress * 100);
        // Running: a job message replaces the figures; otherwise Progress 0.42 with Speed 1.5 and
        // time left reads "42%  ·  1.5× playing speed  ·  about … left". Done: under 60 seconds,
        // 12.34 shows as "12.3 seconds".
        _status.Text = job.State switch
        {
            JobState.Running => job.Message.Length > 0 ? job.Message : $"{job.Progress * 100:0}%" + (job.Speed > 0 ? $"  ·  {job.Speed:0.#}× playing speed" : "")
                + (job.Left > TimeSpan.Zero ? "  ·  about " + Fmt.Duration(job.Left.TotalSeconds) + " left" : ""),
            JobState.Paused => $"Paused at {job.Progress * 100:0}%",
            JobState.Done => $"{job.Message}. Took {(job.Seconds < 60 ? $"{job.Seconds:0.#} seconds" : Fmt.Duration(job.Seconds))}; {Fmt.Size(job.OutputSize)} ({Fmt.Change(job.Source.Size, job.OutputSize)})."
                + (job.Extras.Count > 0 ? " Subtitles saved: " + string.Join(", ", job.Extras.Select(Path.GetFileName)) + "." : ""),
            _ => job.Message,
        };
        _status.Foreground = job.State is JobState.Failed or JobState.Skipped ? Kit.Bad : job.State == JobState.Done ? Kit.Good : Kit.Dim;
        _status.Visibility = _status.Text.Length > 0 ? DW.Visibility.Visible : DW.Visibility.Collapsed;

        var waiting = job.State == JobState.Waiting;
        // Reordering only while waiting; own settings also not when refused; show in folder after
        // Done or Failed; remove is hidden while running or paused.
        _up.Visibility = _down.Visibility = waiting ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        _own.Visibility = waiting && !refused ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        _show.Visibility = job.State is JobState.Done or JobState.Failed ? DW.Visibility.Visible : DW.Visibility.Collapsed;
        _remove.Visibility = working ? DW.Visibility.Collapsed : DW.Visibility.Visible;
    }
}
