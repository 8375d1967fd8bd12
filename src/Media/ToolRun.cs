using System.IO;
using Morph.Core;

namespace Morph.Media;

/// <summary>
/// Operations on the finished files: joining several into one, and splitting
/// one into parts.
/// </summary>
public static class ToolRun
{
    // ── Join ──────────────────────────────────────────────────

    /// <summary>
    /// Several finished files into one, in the order given.
    /// Reports what was done and whether it was done without re-encoding.
    /// </summary>
    public static (Outcome, bool stitched) Join(
        IReadOnlyList<MediaFile> files,
        string output,
        Converter converter,
        Action<double, double>? progress = null)
    {
        // Fewer than two files leave nothing to join. The second value is false on every failure.
        if (files.Count < 2)
            return (new(false, "Add at least two files to join."), false);
        foreach (var f in files)
        {
            // The first file that is protected or failed stops the whole join, and the protection
            // check comes before the error check.
            if (f.Drm != null)
                return (new(false, $"{f.Name}: {Drm.Refusal}"), false);
            if (f.Error != null) return (new(false, $"{f.Name}: {f.Error}"), false);
        }

        // Null means the files can be stitched without re-encoding. Otherwise it is the reason,
        // which is quoted in the result message.
        var stitched = Joiner.Differences(files);
        var tmp = Paths.NewTempDir();
        // The engine writes beside the output under a temporary name, which is renamed only after
        // the checks pass.
        var part = output + Journal.PartSuffix;
        var journal = "";
        var since = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // This is inside the try so the finally still removes the temp folder.
            if (File.Exists(output))
                return (new(false, $"{Path.GetFileName(output)} is already there."), false);
            var (argv, spec, error) = Joiner.Build(
                files, part, tmp, stitched, Capabilities.Get());
            if (error != null) return (new(false, error), false);

            var total = files.Sum(f => f.Duration);
            // While the journal is open, the part counts as unfinished, and the finally removes
            // it.
            journal = Journal.Open(part);
            var result = converter.RunEngine(argv, tmp, total, (done, speed)
                => progress?.Invoke(total > 0 ? Math.Clamp(done / total, 0, 0.999) : 0, speed));
            if (converter.Cancelled)
            {
                Converter.Remove(part);
                return (new(false, "Stopped.", "", Cancelled: true), false);
            }
            if (result.Code != 0)
            {
                Converter.Remove(part);
                return (new(false, Converter.Explain(result.Error)), false);
            }

            // Read it back before it takes its final name, so a broken join
            // never lands there.
            var check = Probe.Read(part, default, Containers.Reader(spec));
            if (check.Error != null)
            {
                Converter.Remove(part);
                return (new(false, "The joined file did not pass its check and was removed: " + check.Error), false);
            }
            // A second or one percent of slack, and a little more per clip.
            var slack = Math.Max(1, total * 0.01) + 0.15 * files.Count;
            // A zero total has nothing to compare against, so the length check is skipped.
            if (total > 0 && Math.Abs(check.Duration - total) > slack)
            {
                Converter.Remove(part);
                return (new(false, "The joined file did not pass its check and was removed: "
                    + $"it is {check.Duration:0.0} seconds long where {total:0.0} were expected."), false);
            }

            // If a file appeared at the output since the earlier check, the move throws and the
            // catch removes the part.
            File.Move(part, output);
            Journal.Close(journal);
            // Cleared so the finally neither deletes anything nor closes the journal twice.
            journal = "";
            Work.Record("Join", files[0], output, null, since.Elapsed.TotalSeconds,
                new FileInfo(output).Length,
                null,
                $"{spec.Label} ({files.Count} files)",
                stitched == null ? "Instant" : "Re-encode");
            // The second value is true only when no re-encoding took place.
            return (new(true,
                stitched != null
                    ? $"Joined {files.Count} files. They were re-encoded, because {stitched}."
                    : $"Joined {files.Count} files without re-encoding.",
                output), stitched == null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Converter.Remove(part);
            return (new(false, ex.Message), false);
        }
        finally
        {
            if (journal.Length > 0) { Converter.Remove(part); Journal.Close(journal); }
            Paths.RemoveDir(tmp);
        }
    }

    // ── Split ──────────────────────────────────────────────────

    /// <summary>
    /// One finished file into several, each complete on its own: no cut in
    /// the middle of a picture, so nothing needs re-encoding.
    /// </summary>
    public static (Outcome, List<string>) Split(
        MediaFile f, SplitSpec s, string folder, Converter converter,
        Action<double, double>? progress = null)
    {
        var refusal = Splitter.Check(f, s);
        if (refusal != null) return (new(false, refusal), []);
        var spec = Splitter.SpecFor(f);
        var stem = Path.GetFileNameWithoutExtension(f.Path);
        // Each run owns its own parts, so two splits of the same file in the
        // same folder can never mix theirs.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The random tag keeps this run's files apart from other runs in the same folder.
        var pattern = stem + "." + tag + ".";
        // The engine fills %03d with the part number, so a literal % in the file name is doubled
        // to stay literal.
        var template = Path.Combine(folder,
            pattern.Replace("%", "%%") + "%03d" + Journal.PartSuffix);
        // The same wildcard both lists this run's parts and removes them.
        var star = Path.Combine(folder, pattern + "*" + Journal.PartSuffix);

        var tmp = Paths.NewTempDir();
        var journal = "";
        var since = System.Diagnostics.Stopwatch.StartNew();
        var written = new List<string>();
        try
        {
            Directory.CreateDirectory(folder);
            journal = Journal.Open(star);

            // Each part is cut at the first picture after its share of the
            // file, so a part can come out over the size limit; then the run
            // is repeated aiming lower, up to four more times.
            var aim = 0.94;
            // The first run aims at 94% of the limit. Each retry multiplies by 0.82, giving 0.771,
            // 0.632, 0.518 and 0.425, so there are at most five runs in all.
            var parts = new List<string>();
            for (var attempt = 0; ; attempt++)
            {
                var argv = Splitter.Build(f, s, template, aim);
                var result = converter.RunEngine(
                    argv, tmp, f.Duration, (done, speed)
                        => progress?.Invoke(Math.Clamp(done / f.Duration, 0, 0.999), speed));
                if (converter.Cancelled)
                {
                    DropParts();
                    return (new(false, "Stopped.", "", Cancelled: true), []);
                }
                if (result.Code != 0)
                {
                    DropParts();
                    return (new(false, Converter.Explain(result.Error)), []);
                }
                // Zero-padded numbers make an ordinal sort match the part order, up to 999 parts.
                parts = Directory.GetFiles(folder, Path.GetFileName(star))
                                 .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                // Only size mode retries. After the fifth run, oversized parts are kept and
                // reported in the result.
                if (s.Mode != "size" || parts.All(p => new FileInfo(p).Length <= s.MaxBytes)
                    || attempt == 4) break;
                DropParts();
                aim *= 0.82;
            }
            // An empty list returns here with the journal still open, so the finally cleans up.
            if (parts.Count == 0)
                return (new(false, "No parts were written."), []);

            // Read each before naming it, so a part that did not come out
            // whole stops the run rather than landing in the folder.
            // And together they must add up to the file.
            const double framing = 0.15;
            var total = 0.0;
            foreach (var p in parts)
            {
                var check = Probe.Read(p, default, Containers.Reader(spec));
                if (check.Error != null)
                {
                    DropParts();
                    return (new(false, "A part did not pass its check, so all parts were removed: " + check.Error), []);
                }
                total += check.Duration;
            }
            // This uses the same tolerance as a join. For 3600 s in 4 parts it allows 36 + 0.6 =
            // 36.6 s.
            if (Math.Abs(total - f.Duration) > Math.Max(1, f.Duration * 0.01) + framing * parts.Count)
            {
                DropParts();
                return (new(false, $"The parts add up to {total:0.0} seconds where the file is {f.Duration:0.0}, so they were removed."), []);
            }

            // A part is named by its number, or by its chapter when the file
            // is split by chapters.
            var names = new List<string>();
            for (var i = 0; i < parts.Count; i++)
            {
                // Characters not allowed in file names are cut from the chapter title, giving
                // names like "01 - Intro". Parts beyond the chapter list, or chapters without a
                // title, fall back to "part 001".
                var label = s.Mode == "chapters" && i < f.Chapters.Count && f.Chapters[i].Title.Length > 0
                    ? $"{i + 1:00} - " + string.Concat(f.Chapters[i].Title.Split(Path.GetInvalidFileNameChars())).Trim()
                    : $"part {i + 1:000}";
                // Each new name is checked against the names already given in this run, so equal
                // chapter titles do not collide.
                var name = Naming.Unique(
                    Path.Combine(folder, stem + " - " + label + spec.Ext), names);
                File.Move(parts[i], name);
                names.Add(name);
                written.Add(name);
            }
            // The journal closes only after every part has its final name.
            Journal.Close(journal);
            journal = "";
            var oversized = s.Mode == "size" && written.Any(p => new FileInfo(p).Length > s.MaxBytes);
            Work.Record("Split", f, written[0], null, since.Elapsed.TotalSeconds,
                written.Sum(p => new FileInfo(p).Length), null,
                $"{spec.Label} ({written.Count} parts)", "Instant");
            return (new(true,
                $"Split into {written.Count} parts without re-encoding. Each part starts where the picture can be cut cleanly."
                + (oversized ? " One part is over the size limit: there is no place to cut it sooner." : ""),
                written[0]), written);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            DropParts();
            return (new(false, ex.Message), []);
        }
        finally
        {
            if (journal.Length > 0) { DropParts(); Journal.Close(journal); }
            Paths.RemoveDir(tmp);
        }

        // Removes this run's parts, found by the run's own name, so a
        // neighbour's split is never touched.
        void DropParts()
        {
            // Errors while cleaning up are ignored so they cannot replace the result being
            // returned.
            try { foreach (var p in Directory.GetFiles(folder, Path.GetFileName(star))) Converter.Remove(p); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
