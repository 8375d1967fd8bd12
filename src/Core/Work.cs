using Morph.Media;

namespace Morph.Core;

/// <summary>
/// The queue of jobs and the one process that runs them, shared by the window and the command line so
/// the same file in the same place does the same thing whichever way it is started.
/// </summary>
public static class Work
{
    /// <summary>The whole list, in the order they will run. Read it only under <see cref="Gate"/>.</summary>
    public static readonly List<Job> Jobs = new();
    private static readonly object Gate = new();

    // Only one converter at a time: the queue runs the jobs in turn.
    private static Converter? _converter;
    private static Job? _running;
    private static long _nextId;
    private static bool _stopAfterCurrent;

    /// <summary>Raised whenever something about the queue changes. It may come from a background thread.</summary>
    public static event Action? Changed;
    public static bool Running { get; private set; }
    public static bool Paused => _converter?.Paused == true;
    public static string Stopped { get; private set; } = "";

    private static void Notify()
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // Handlers can touch the window, so calls from a background thread go to the UI thread and
        // are queued rather than waited on. With no application, as from the command line, they
        // run here.
        if (d != null && !d.CheckAccess()) { d.BeginInvoke(() => Changed?.Invoke()); return; }
        Changed?.Invoke();
    }

    /// <summary>
    /// Where a finished file will go, with the pattern applied and a name that is not already wanted by
    /// another job or left on disk. Called again whenever the target changes.
    /// </summary>
    public static void PlaceOutput(Job job, Settings s)
    {
        // Folder mode with no folder set falls back to the source file's own folder.
        string dir = s.OutputMode == "folder" && s.OutputFolder.Length > 0
            ? s.OutputFolder
            : Path.GetDirectoryName(job.Source.Path) ?? "";
        string output = Path.Combine(dir, Naming.Apply(s.Pattern, job.Source.Path, job.Target));

        // Two jobs must not aim at the same file. Check against what this very job already holds, so that
        // re-applying the same target does not rename it.
        List<string> taken;
        // Finished, failed and cancelled jobs no longer hold their names, so only jobs that are
        // still going to write count as taken.
        lock (Gate) taken = Jobs.Where(j => j != job && j.State is JobState.Waiting or JobState.Running or JobState.Paused).Select(j => j.Output).ToList();
        // The source counts as taken so that a pattern giving the same name never writes over the
        // file being read.
        taken.Add(job.Source.Path);
        if (taken.Contains(output, StringComparer.OrdinalIgnoreCase)) output = Naming.Unique(output, taken);
        job.Output = output;
        // A new place has not been approved for overwriting, so any earlier approval is cleared.
        job.Overwrite = false;
        job.ReplaceOriginal = s.ReplaceOriginals;
    }

    /// <summary>True when a waiting job would write over something that is already there.</summary>
    public static bool Conflict(Job job) => !job.Overwrite && job.State == JobState.Waiting && File.Exists(job.Output);

    /// <summary>Give a file the next free name that the pattern allows, leaving the old ones alone.</summary>
    public static void Rename(Job job)
    {
        List<string> taken;
        // Unlike PlaceOutput, every other job counts here whatever its state.
        lock (Gate) taken = Jobs.Where(j => j != job).Select(j => j.Output).ToList();
        taken.Add(job.Source.Path);
        job.Output = Naming.Unique(job.Output, taken);
        job.Overwrite = false;
    }

    /// <summary>Put a file on the end of the queue with a plan for getting it to the target.</summary>
    public static Job Add(MediaFile file, Target target, Settings s)
    {
        var job = new Job { Id = Interlocked.Increment(ref _nextId), Source = file, Target = target.Clone() };
        // The hardware choice always comes from the settings, not from the target passed in, so
        // one shared target serves every job.
        job.Target.Hardware = s.Hardware;
        job.Plan = Planner.Make(file, job.Target, Capabilities.Get(false));
        PlaceOutput(job, s);
        lock (Gate) Jobs.Add(job);
        Notify();
        return job;
    }

    /// <summary>Change a job that has not started, and decide where it writes.</summary>
    public static void Retarget(Job job, Target target, Settings s, bool own)
    {
        // A job that is running or done keeps its plan and output, so the name it is writing to
        // cannot change under it.
        if (job.State != JobState.Waiting) return;
        job.Target = target.Clone();
        job.Target.Hardware = s.Hardware;
        job.OwnSettings = own;
        job.Plan = Planner.Make(job.Source, job.Target, Capabilities.Get(false));
        PlaceOutput(job, s);
        Notify();
    }

    public static void Remove(Job job)
    {
        // The running job stays in the list until it ends, so the loop can still record it.
        lock (Gate) if (job != _running) Jobs.Remove(job);
        Notify();
    }

    public static void Move(Job job, int by)
    {
        lock (Gate)
        {
            int i = Jobs.IndexOf(job), to = i + by;
            // A move past either end, or of a job not in the list, is ignored rather than clamped.
            if (i < 0 || to < 0 || to >= Jobs.Count) return;
            Jobs.RemoveAt(i); Jobs.Insert(to, job);
        }
        Notify();
    }

    public static void ClearFinished()
    {
        lock (Gate) Jobs.RemoveAll(j => j.State is JobState.Done or JobState.Failed or JobState.Skipped or JobState.Cancelled);
        Notify();
    }

    public static void Clear()
    {
        lock (Gate) Jobs.RemoveAll(j => j != _running);
        Notify();
    }

    /// <summary>Retry a job that ended or was cancelled. Its target and name stay as they were.</summary>
    public static void Requeue(Job job)
    {
        if (job.State is JobState.Cancelled or JobState.Failed or JobState.Skipped)
            if (job.Plan?.Kind != PlanKind.Refused)
            { job.State = JobState.Waiting; job.Message = ""; job.Progress = 0; }
        Notify();
    }

    public static void Pause() { _converter?.Pause(); if (_running != null) _running.State = JobState.Paused; Notify(); }
    public static void Resume() { _converter?.Resume(); if (_running != null) _running.State = JobState.Running; Notify(); }
    public static void CancelAll() { _stopAfterCurrent = true; _converter?.Cancel(); }
    public static void CancelCurrent() => _converter?.Cancel();
    public static void StopAfterCurrent() => _stopAfterCurrent = true;

    /// <summary>
    /// Run what is waiting, one job at a time, until the queue is empty or all stopped. Calling it while
    /// it is already running does nothing, so the window and the command line can both press it.
    /// </summary>
    public static Task Start()
    {
        lock (Gate)
        {
            // The check and the set sit under the same lock, so two callers cannot both start a
            // loop.
            if (Running) return Task.CompletedTask;
            Running = true;
        }
        Stopped = "";
        _stopAfterCurrent = false;
        Notify();
        return Task.Run(Loop);
    }

    private static void Loop()
    {
        KeepAwake.On();
        try
        {
            while (true)
            {
                // The first waiting job is taken from the top each time, so moves and additions
                // made while running take effect for the next job.
                Job? job; lock (Gate) job = _stopAfterCurrent ? null : Jobs.FirstOrDefault(j => j.State == JobState.Waiting);
                if (job == null) break;

                // Checked before each job, so a trial that ends while the queue is going stops it there.
                Licensing.Reload();
                if (!Licensing.Full)
                {
                    Stopped = "The free trial has ended. The files still waiting were not converted.";
                    Log.Write("The queue stopped: the trial has ended and there is no licence.");
                    break;
                }
                RunOne(job);
            }
        }
        catch (Exception ex) { Log.Write("Queue: " + ex); }
        finally
        {
            KeepAwake.Off();
            // This runs even after an exception, so Running never stays true and Start can run
            // again.
            lock (Gate) { Running = false; _running = null; _converter = null; }
            Notify();
        }
    }

    private static void RunOne(Job job)
    {
        var plan = job.Plan;
        if (plan == null || plan.Kind == PlanKind.Refused)
        {
            job.State = JobState.Skipped;
            job.Message = job.Plan?.Refusal ?? "Nothing to do.";
            Notify();
            return;
        }
        // A file that appeared on disk after the job was placed gets a new name here rather than
        // being written over.
        if (File.Exists(job.Output) && !job.Overwrite) Rename(job);

        var c = new Converter();
        lock (Gate) { _converter = c; _running = job; }
        job.State = JobState.Running;
        job.Progress = 0;
        Notify();

        long last = 0;
        // Progress fires often, so the window is told at most every 250 ms.
        var outcome = c.Run(job, () => { long now = Environment.TickCount64; if (now - last >= 250) { last = now; Notify(); } });

        job.State = outcome.Ok ? JobState.Done : outcome.Cancelled ? JobState.Cancelled : JobState.Failed;
        job.Message = outcome.Message;
        job.Progress = outcome.Ok ? 1 : job.Progress;
        // A cancelled job goes back to waiting so it can be run again, and the queue stops after
        // it instead of moving on to the next job.
        if (outcome.Cancelled) { job.State = JobState.Waiting; job.Message = "Stopped before it finished; nothing was written."; job.Progress = 0; _stopAfterCurrent = true; }
        if (outcome.Ok) Record("Convert", job.Source, job.Output, plan, job.Seconds, job.OutputSize, job.Target);
        else if (!outcome.Cancelled) Log.Write($"Skipped {job.Source.Path}: {outcome.Message}");

        lock (Gate) { _converter = null; _running = null; }
        Notify();
    }

    /// <summary>What a finished operation leaves behind, as words.</summary>
    public static string Describe(MediaFile f)
    {
        var parts = new List<string> { f.Container };
        if (f.Video != null) parts.Add(Names.Codec(f.Video.Codec));
        if (f.Of(Kind.Audio).FirstOrDefault() is { } a) parts.Add(Names.Codec(a.Codec));
        return string.Join(" · ", parts);
    }

    private static string DescribeResult(Plan plan)
    {
        var parts = new List<string> { plan.Target.Spec.Label };
        if (plan.Video is { } v) parts.Add(v.Act == Act.Copy ? Names.Codec(v.Src.Codec) : Containers.FamilyLabel(v.Family));
        if (plan.Audio.FirstOrDefault() is { } a) parts.Add(a.Act == Act.Copy ? Names.Codec(a.Src.Codec) : Containers.FamilyLabel(a.Family));
        return string.Join(" · ", parts);
    }

    /// <summary>Write one row of the conversion history, and remember where it went as the default place.</summary>
    public static void Record(string action, MediaFile source, string output, Plan? plan, double seconds, long outputSize, Target? target, string? to = null, string? kind = null)
    {
        try
        {
            Session.Data.AddHistory(new HistoryRow
            {
                Action = action, Input = source.Path, Output = output,
                From = Describe(source), To = to ?? (plan != null ? DescribeResult(plan) : ""), Kind = kind ?? plan?.ShortKind ?? "",
                Seconds = seconds, BytesBefore = source.Size, BytesAfter = outputSize,
                Target = target?.ToJson() ?? "",
            });
            string folder = Path.GetDirectoryName(output) ?? "";
            if (folder.Length > 0) Session.Data.Change(s => s.LastOutputFolder = folder);
        }
        // The history is a convenience. The conversion it came from has already succeeded and is on disk.
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException) { Log.Write("History: " + ex.Message); }
    }
}
