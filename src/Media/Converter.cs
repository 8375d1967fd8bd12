using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Morph.Core;

namespace Morph.Media;

/// <summary>
/// Runs ffmpeg to carry out a <see cref="Plan"/>, and says what came of it.
///
/// <para>The conversion goes to a working name beside the file it will have, and is only
/// given that name once the whole file has been written and checked: so the name is
/// either the file it was all along or nothing there at all, whether the conversion ended
/// well, or produced something unusable, or was stopped, or died with Morph.</para>
/// </summary>
public sealed class Converter
{
    private Process _process;
    private readonly object _gate = new();
    private volatile bool _cancel;
    private volatile bool _paused;

    /// <summary>True while the conversion is frozen rather than progressing.</summary>
    public bool Paused => _paused;

    /// <summary>Freezes the conversion where it is rather than stopping it, until
    /// <see cref="Resume"/>. The file being written is left exactly as it is, so the
    /// conversion carries on from the same point.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            var p = _process;
            if (p != null && !p.HasExited && !_paused)
            {
                Engine.Suspend(p);
                _paused = true;
            }
        }
    }

    /// <summary>Lets a frozen conversion carry on.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            var p = _process;
            if (p != null && !p.HasExited && _paused)
            {
                Engine.Resume(p);
                _paused = false;
            }
        }
    }

    /// <summary>
    /// Asks the conversion to stop. ffmpeg is told to stop writing and finish the file
    /// it has, which leaves it whole and playable up to that point; a few seconds later
    /// it is ended outright if it has not.
    /// </summary>
    public void Cancel()
    {
        _cancel = true;
        lock (_gate)
        {
            var p = _process;
            if (p != null && !p.HasExited)
            {
                // Writing 'q' to a suspended process would sit unread, so it has to run again
                // before it can act on it.
                if (_paused)
                {
                    // a frozen process cannot be asked to stop: unfreeze first, then ask
                    Engine.Resume(p);
                    _paused = false;
                }
                try
                {
                    // 'q' on ffmpeg's standard input makes it stop and close its output properly;
                    // the kill below is the fallback if it ignores this.
                    p.StandardInput.Write('q');
                    p.StandardInput.Flush();
                }
                catch (Exception e) when (e is IOException or InvalidOperationException) { }
                // The kill runs under the same lock and rereads the current process, so it only
                // kills whatever is running then, which may be a later step's process, or nothing.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2500);
                    lock (_gate)
                    {
                        try
                        {
                            var stubborn = _process;
                            if (stubborn is { HasExited: false })
                                stubborn.Kill(entireProcessTree: true);
                        }
                        catch { }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Moves a cut's start to the nearest keyframe, so the picture needs no work at all.
    /// Only for a clean cut whose picture is copied rather than encoded.
    /// </summary>
    public static void SnapCut(Plan plan)
    {
        if (!plan.CleanCut || plan.Start <= 0)
            return;
        if (plan.Video is not { Act: Act.Copy })
            return;
        plan.Start = NearestKeyFrame(plan.File.Path, plan.Start);
    }

    /// <summary>The keyframe within a minute of <paramref name="time"/> nearest to it; or
    /// that <paramref name="time"/> if there is none to be had.</summary>
    public static double NearestKeyFrame(string path, double time)
    {
        var near = Probe.KeyFrames(path, time - 60, time + 60);
        return near.Count == 0 ? time : near.OrderBy(k => Math.Abs(k - time)).First();
    }

    /// <summary>Runs the conversion described by <paramref name="job"/>'s plan, telling it as it goes.</summary>
    public Outcome Run(Job job, Action changed = null)
    {
        var plan = job.Plan;
        if (plan.Kind == PlanKind.Refused)
            return new Outcome(false, plan.Refusal);

        var watch = Stopwatch.StartNew();
        var working = job.Output + Journal.PartSuffix;
        var note = "";
        var workDir = Paths.NewTempDir();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(job.Output));

            // Checked again after the conversion, since a file may appear at that name in the
            // meantime.
            if (File.Exists(job.Output) && !job.Overwrite)
                return new Outcome(false, Path.GetFileName(job.Output) + " is already there, and Morph does not overwrite files without being told to.");

            // room for it, up front, so a conversion does not fail two thirds of the way in; a
            // network share (\\server\share) is no drive to DriveInfo, so its room is not checked
            var needed = (long)(plan.File.Size * (plan.Kind == PlanKind.Instant ? 1.05 : 0.2));
            var root = Path.GetPathRoot(Path.GetFullPath(job.Output));
            var drive = root.StartsWith(@"\\") ? null : new DriveInfo(root);
            if (drive is { IsReady: true } && drive.AvailableFreeSpace < needed)
                return new Outcome(false, $"There is not enough room on {drive.Name} for the result (about {Fmt.Size(needed)} needed).");

            SnapCut(plan);

            // subtitles burned in are read out first
            string assFile = null;
            if (plan.BurnSub is { TextSubtitle: true })
            {
                assFile = "burn.ass";
                var read = Engine.RunFfmpeg(Builder.ExtractForBurn(plan, Path.Combine(workDir, assFile)));
                if (read.Code != 0)
                    return new Outcome(false, "The subtitles to burn in could not be read: " + LastLine(read.Error));
                // The burned-in subtitles are read from the whole source, so their times are moved
                // back by the cut's start to match the picture that is kept.
                if (plan.Start > 0)
                    ShiftAss(Path.Combine(workDir, assFile), plan.Start);
            }

            // loudness is measured first, since doing it needs a whole pass of its own
            Dictionary<int, Loudness> measured = null;
            if (plan.Target.Normalize)
            {
                measured = [];
                foreach (var sp in plan.Audio.Where(a => a.Act == Act.Encode))
                {
                    job.Message = "Measuring loudness…";
                    changed?.Invoke();
                    var pass = RunEngine(Builder.MeasureLoudness(plan, sp), workDir, null, null);
                    // A cancel during measuring is noticed only once each measuring pass has
                    // ended.
                    if (_cancel)
                        return new Outcome(false, "Stopped.", Cancelled: true);
                    var loud = ParseLoudness(pass.Error);
                    // A stream whose report cannot be read is left out, and the conversion goes on
                    // without a measurement for it.
                    if (loud != null)
                        measured[sp.Src.Index] = loud;
                }
            }

            // where the chapters go on a partial cut, remapped to its own starting point
            string chapters = null;
            if ((plan.Start > 0 || plan.End > 0) && plan.Target.Chapters && plan.Target.Spec.Chapters
                && Builder.CutChapters(plan) is { } made)
            {
                chapters = "chapters.txt";
                File.WriteAllText(Path.Combine(workDir, chapters), made, new UTF8Encoding(false));
            }

            // the conversion proper, to its working name and with its progress reported
            note = Journal.Open(working);
            job.Message = "";
            var expected = plan.ExpectedDuration;
            var result = RunEngine(Builder.Convert(plan, working, assFile, measured, chapters), workDir, expected,
                (done, speed) =>
                {
                    // Held below 1 until the result has passed its check, so a full bar means it
                    // is done.
                    job.Progress = expected > 0 ? Math.Clamp(done / expected, 0, 0.999) : 0;
                    job.Speed = speed;
                    // Speeds at or under 0.01x would give an absurdly long estimate, so none is
                    // shown then.
                    job.Left = speed > 0.01 && expected > 0 ? TimeSpan.FromSeconds(Math.Max(0, (expected - done) / speed)) : TimeSpan.Zero;
                    changed?.Invoke();
                });

            if (_cancel)
            {
                Remove(working);
                return new Outcome(false, "Stopped.", Cancelled: true);
            }
            if (result.Code != 0)
            {
                Remove(working);
                return new Outcome(false, Explain(result.Error));
            }

            var trouble = Verify(working, plan);
            if (trouble != null)
            {
                Remove(working);
                return new Outcome(false, "The result did not pass its check and was removed: " + trouble);
            }

            if (File.Exists(job.Output))
            {
                if (!job.Overwrite)
                {
                    Remove(working);
                    return new Outcome(false, Path.GetFileName(job.Output) + " appeared while the conversion was running; it was left alone.");
                }
                // The existing file is sent to the Recycle Bin rather than deleted, so overwriting
                // it can be undone.
                Shell.Recycle(job.Output);
            }
            // The working file only gets the real name after it passes its check.
            File.Move(working, job.Output);
            // Once renamed there is no unfinished file left, so the note goes and the finally
            // block leaves the result alone.
            Journal.Close(note);
            note = "";
            job.OutputSize = new FileInfo(job.Output).Length;

            // a text subtitle wanted as its own file rather than carried inside the result:
            // taken from the source itself, at the times actually kept
            if (plan.Target.ExtractSrt && !plan.Target.Spec.Animated)
                foreach (var s in plan.File.Of(Kind.Subtitle).Where(s => s.TextSubtitle))
                {
                    var tag = s.Language is { Length: > 0 } lang && lang != "und" ? lang : (s.Ordinal + 1).ToString(CultureInfo.InvariantCulture);
                    var name = Path.Combine(Path.GetDirectoryName(job.Output),
                        Path.GetFileNameWithoutExtension(job.Output) + "." + tag + ".srt");
                    // An existing subtitle of the same name is never written over; a free name is
                    // picked instead.
                    name = Naming.Unique(name);
                    var written = Engine.RunFfmpeg(
                            Builder.ExtractSrt(plan.File.Path, s, name + Journal.PartSuffix, plan.Start, plan.End)).Code == 0;
                    if (written && File.Exists(name + Journal.PartSuffix))
                    {
                        File.Move(name + Journal.PartSuffix, name);
                        job.Extras.Add(name);
                    }
                    else
                        Remove(name + Journal.PartSuffix);
                }

            // the original out of the way only once the result is written and checked, and
            // only when the result is a different file; it goes to the Recycle Bin
            var message = plan.Headline;
            // When the result already sits at the original's path, recycling the original would
            // throw the result away.
            if (job.ReplaceOriginal && !string.Equals(Path.GetFullPath(job.Output),
                    Path.GetFullPath(plan.File.Path), StringComparison.OrdinalIgnoreCase))
            {
                if (Shell.Recycle(plan.File.Path))
                {
                    // and the result takes the original's name, where its format is the
                    // same; one that is not is left carrying the name it was given
                    var wanted = Path.Combine(Path.GetDirectoryName(plan.File.Path),
                        Path.GetFileNameWithoutExtension(plan.File.Path) + plan.Target.Spec.Ext);
                    // The rename only happens within the result's own folder and never onto an
                    // existing file.
                    if (!File.Exists(wanted) && !string.Equals(wanted, job.Output, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(Path.GetDirectoryName(wanted), Path.GetDirectoryName(job.Output),
                                StringComparison.OrdinalIgnoreCase))
                    {
                        File.Move(job.Output, wanted);
                        job.Output = wanted;
                    }
                    message += ". The original is in the Recycle Bin.";
                }
                else
                    message += ". The original could not be moved to the Recycle Bin and was left where it is.";
            }
            job.Seconds = watch.Elapsed.TotalSeconds;
            return new Outcome(true, message, job.Output);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception)
        {
            Remove(working);
            return new Outcome(false, _cancel ? "Stopped." : e.Message, Cancelled: _cancel);
        }
        finally
        {
            // A note still open means the result was never renamed, so the working file is removed
            // as well.
            if (note.Length > 0)
            {
                // the conversion ended somehow this code did not catch: its clean-up has
                // run (or been beaten), so the note must not be left to say it is running
                Remove(working);
                Journal.Close(note);
            }
            job.Seconds = watch.Elapsed.TotalSeconds;
            Paths.RemoveDir(workDir);
        }
    }

    /// <summary>True once the conversion has been asked to stop.</summary>
    public bool Cancelled => _cancel;

    /// <summary>Removes whatever is left at <paramref name="file"/>.</summary>
    public static void Remove(string file)
    {
        // Twenty tries 150 ms apart give about three seconds for ffmpeg to let go of the file
        // after it ends.
        for (int tries = 0; tries < 20; tries++)   // the engine may hold the file a moment
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(150);
            }
        }
    }

    /// <summary>
    /// Runs ffmpeg with its progress streamed back: <paramref name="progress"/> is given
    /// how far the conversion has got through <paramref name="expected"/> seconds of its
    /// output, and how many times playing speed it is going at.
    /// </summary>
    public Engine.Result RunEngine(List<string> args, string workDir, double? expected, Action<double, double> progress)
    {
        // A cancel before a step starts keeps it from launching at all; -2 marks it as never run.
        if (_cancel)
            return new Engine.Result(-2, "", "Stopped.");

        Log.Write("Engine: ffmpeg " + string.Join(" ", args.Select(a => a.Contains(' ') || a.Contains(';') ? "\"" + a + "\"" : a)));
        var p = Engine.Start(Engine.Ffmpeg, args, workDir);
        // Published under the lock so pause, resume and cancel see the running process.
        lock (_gate)
            _process = p;
        // A cancel between the check above and this point found no process to stop, so it is
        // passed on now.
        if (_cancel) Cancel();

        var err = new StringBuilder();
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
                lock (err)
                {
                    // Stderr is capped: past 400,000 characters the oldest 200,000 go, keeping the
                    // end, where errors and the loudness report appear.
                    if (err.Length > 400_000) err.Remove(0, 200_000);
                    err.AppendLine(e.Data);
                }
        };
        p.BeginErrorReadLine();

        var done = 0.0;
        var speed = 0.0;
        try
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                var key = line[..eq];
                var value = line[(eq + 1)..].Trim();
                // A zero or negative out_time_us, as at the start, is skipped so progress does not
                // go backwards.
                if (key == "out_time_us" && long.TryParse(value, out var us) && us > 0)
                    done = us / 1e6;
                else if (key == "speed" && double.TryParse(value.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                    speed = s;
                else if (key == "progress")
                    progress?.Invoke(done, speed);
            }
            // Reading stops when stdout closes; waiting here also lets the async stderr reads
            // finish before the text is taken.
            p.WaitForExit();
        }
        finally
        {
            lock (_gate)
                _process = null;
        }

        var code = p.ExitCode;
        p.Dispose();
        lock (err)
            return new Engine.Result(code, "", err.ToString());
    }

    private static string LastLine(string error) =>
        error.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

    /// <summary>What ffmpeg's output amounts to, as one sentence.</summary>
    public static string Explain(string error)
    {
        if (error.Contains("No space left", StringComparison.OrdinalIgnoreCase))
            return "The disk filled up before the conversion finished.";
        if (error.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            return "Windows would not let Morph write there.";
        if (error.Contains("Invalid data found", StringComparison.OrdinalIgnoreCase))
            return "The file is damaged or incomplete, and could not be read through.";
        if (error.Contains("moov atom not found", StringComparison.OrdinalIgnoreCase))
            return "The file is incomplete: its index is missing.";
        if (error.Contains("codec not currently supported in container", StringComparison.OrdinalIgnoreCase)
            || error.Contains("Could not find tag for codec", StringComparison.OrdinalIgnoreCase))
            return "This format cannot hold one of the tracks as it is after all. Choose MKV, or a preset that converts it.";

        string last = error.Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.Length > 0 && !l.StartsWith("Conversion failed", StringComparison.Ordinal)
                                             && !l.StartsWith("Error opening output", StringComparison.Ordinal)) ?? "";
        // A leading "[name @ address] " tag is removed, leaving only ffmpeg's message.
        if (last.StartsWith('[') && last.IndexOf("] ", StringComparison.Ordinal) is var i and > 0)
            last = last[(i + 2)..];
        return last.Length > 0 ? "The conversion failed: " + last : "The conversion failed.";
    }

    /// <summary>ffmpeg's loudnorm first-pass report, read out of its stderr.</summary>
    private static Loudness ParseLoudness(string stderr)
    {
        // the report is the last JSON object on its own in the output
        int open = stderr.LastIndexOf('{'), close = stderr.LastIndexOf('}');
        if (open < 0 || close < open)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(stderr[open..(close + 1)]);
            var r = doc.RootElement;
            string S(string n) => r.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
            var loud = new Loudness(S("input_i"), S("input_tp"), S("input_lra"), S("input_thresh"), S("target_offset"));
            // All five values must be finite numbers, or the measurement is dropped.
            return new[] { loud.I, loud.TP, loud.LRA, loud.Thresh, loud.Offset }
                       .All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d))
                ? loud : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads an h:mm:ss.cc time from a .ass file as seconds.</summary>
    internal static bool ParseAssTime(string t, out double seconds)
    {
        seconds = 0;
        var parts = t.Trim().Split(':');
        if (parts.Length != 3
            || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
            return false;
        seconds = h * 3600 + m * 60 + sec;
        return true;
    }

    /// <summary>Takes <paramref name="by"/> seconds off every cue in a .ass file, dropping
    /// the ones that end before that point.</summary>
    private static void ShiftAss(string file, double by)
    {
        static string AssTime(double t) =>
            string.Create(CultureInfo.InvariantCulture, $"{(int)(t / 3600)}:{(int)(t / 60) % 60:00}:{t % 60:00.00}");
        var lines = File.ReadAllLines(file);
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith("Dialogue:", StringComparison.Ordinal))
                continue;
            // At most ten fields, so commas in the dialogue text stay within the last field.
            var parts = lines[i].Split(',', 10);
            if (parts.Length >= 10 && ParseAssTime(parts[1], out var start) && ParseAssTime(parts[2], out var end))
            {
                parts[1] = AssTime(Math.Max(0, start - by));
                parts[2] = AssTime(Math.Max(0, end - by));
                // A cue that ended before the cut becomes an empty line; one that straddles it
                // starts at zero.
                lines[i] = end - by <= 0 ? "" : string.Join(",", parts);
            }
        }
        File.WriteAllLines(file, lines);
    }

    /// <summary>
    /// Whether <paramref name="file"/> is what <paramref name="plan"/> should have
    /// produced: it opens at all, it has what was asked of it, and it is the length it
    /// ought to be. Null when it passes; the reason it does not otherwise.
    /// </summary>
    public static string Verify(string file, Plan plan)
    {
        if (plan.Target.Container == "webp")
        {
            // an animated WebP is checked by its header and its animation chunks rather
            // than by its length
            try
            {
                using var fs = File.OpenRead(file);
                var head = new byte[(int)Math.Min(fs.Length, 1024 * 1024)];
                var got = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                var data = head.AsSpan(0, got);
                // Only the first megabyte is searched; a file shorter than 65 bytes always fails.
                return got > 64 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8)
                    && data.IndexOf("ANIM"u8) > 0 && data.IndexOf("ANMF"u8) > 0
                    ? null : "it is not a complete animated WebP";
            }
            catch (IOException e)
            {
                return e.Message;
            }
        }

        var check = Probe.Read(file, format: Containers.Reader(plan.Target.Spec));
        if (check.Error != null)
            return "it cannot be opened (" + check.Error + ")";
        if (plan.Video != null && check.Video == null)
            return "it has no picture";
        int wanted = plan.Audio.Count();
        int heard = check.Of(Kind.Audio).Count();
        if (heard != wanted)
            return $"it has {heard} soundtrack(s) where {wanted} were expected";

        // the right length, with room for what separate tracks ending a frame apart cost
        var expected = plan.ExpectedDuration;
        if (expected > 0 && check.Duration > 0)
        {
            // At least 0.75 s of slack, 1 s for animated formats, or 1% of the length, plus 1 s
            // for a clean cut. A 600 s result may differ by 6 s, a clean cut by 7.
            var allowed = Math.Max(plan.Target.Spec.Animated ? 1 : 0.75, expected * 0.01) + (plan.CleanCut ? 1 : 0);
            if (Math.Abs(check.Duration - expected) > allowed)
                return $"it is {check.Duration.ToString("0.0", CultureInfo.InvariantCulture)} seconds long where {expected.ToString("0.0", CultureInfo.InvariantCulture)} were expected";
        }
        else if (expected > 1 && check.Duration <= 0)
        {
            return "its length cannot be read";
        }
        return null;
    }
}
