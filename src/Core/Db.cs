using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Morph.Media;

namespace Morph.Core;

/// <summary>The machine-local state file: settings, presets and history, in one place in the
/// data folder. Separate from the preset files people may share, which belong on disk and stay
/// plain JSON - a portable thing has to live outside the machine.</summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// One connection serves every caller, and each command runs under this lock because a
    /// SqliteConnection is not meant for concurrent use.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // One preset per Target.Goals entry, named after its goal, plus a few by format.
        Target Named(Target t, string name) { t.Name = name; return t; }

        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL keeps a crashed run from corrupting state; busy_timeout waits out another writer.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // A preset is a Target flattened to JSON, exactly as a presets file holds it; builtin rows
        // are the ones Morph ships.
        Exec(@"CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS presets (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, target TEXT NOT NULL,
    builtin INTEGER NOT NULL DEFAULT 0, pinned INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, action TEXT NOT NULL, input TEXT NOT NULL, output TEXT NOT NULL,
    from_format TEXT NOT NULL, to_format TEXT NOT NULL, kind TEXT NOT NULL, seconds REAL NOT NULL, bytes_before INTEGER NOT NULL, bytes_after INTEGER NOT NULL,
    target TEXT NOT NULL DEFAULT '');");
        // The seeded flag is checked, not the table's row count, so built-in presets a user
        // deleted are not put back on the next start.
        if (GetState<string>("presets-seeded") is null)
        {
            // Each goal's preset is saved under the name ForGoal gives it; the tuple's other two
            // fields are unused here.
            foreach (var (goal, _, _) in Target.Goals)
                SavePreset(Target.ForGoal(goal).Name, Target.ForGoal(goal), builtIn: true);
            // Format presets come back unnamed, so Named sets the name before SavePreset clones
            // the Target.
            SavePreset("Soundtrack to MP3", Named(Target.ForFormat("mp3"), "Soundtrack to MP3"), builtIn: true);
            SavePreset("Lossless audio (FLAC)", Named(Target.ForFormat("flac"), "Lossless audio (FLAC)"), builtIn: true);
            SavePreset("Re-wrap as MKV", Named(Target.ForFormat("mkv"), "Re-wrap as MKV"), builtIn: true);
            // Written only after every seed succeeds, so a start that fails midway seeds again
            // next time; the upsert makes repeats harmless.
            SetState("presets-seeded", "1");
        }
    }

    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is sent as DBNull, since a plain null parameter would not bind as SQL NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); }
    }

    public void SetState<T>(string key, T value) => Exec(
        "INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// Missing keys and values that no longer deserialize as T both come back as null, so callers
    /// fall back to defaults instead of failing.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? json;
        lock (_gate) { using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)); json = cmd.ExecuteScalar() as string; }
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<T>(json); } catch { return null; }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <summary>Reads Settings, changes it and writes it back, under the lock so that two
    /// changes at once cannot each write over the other.</summary>
    public void Change(Action<Settings> change)
    {
        lock (_gate)
        {
            var s = LoadSettings();
            change(s);
            SaveSettings(s);
        }
    }

    public List<Preset> Presets()
    {
        var list = new List<Preset>();
        lock (_gate)
        {
            // Built-in presets come first, then the rest in the order they were first saved.
            using var cmd = Cmd("SELECT id, name, target, builtin, pinned FROM presets ORDER BY builtin DESC, id");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var target = Target.FromJson(r.GetString(2));
                list.Add(new Preset
                {
                    Id = r.GetInt64(0), Name = r.GetString(1), Target = target,
                    BuiltIn = r.GetInt64(3) != 0, Pinned = r.GetInt64(4) != 0,
                });
                // Set after the row is read so a name stored inside the JSON cannot disagree with
                // the row's name column.
                target.Name = r.GetString(1); // a preset is its name: the Target carries the name it is saved under
            }
        }
        return list;
    }

    /// <summary>
    /// Loads every preset to find one; names match case-insensitively, like the NOCASE column,
    /// after trimming.
    /// </summary>
    public Preset? FindPreset(string name) => Presets().FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    public void SavePreset(string name, Target target, bool builtIn = false)
    {
        // Cloned so the caller's Target, often the live job settings, keeps its clip bounds, tags
        // and cover.
        var t = target.Clone();
        t.Name = name.Trim();
        t.Start = t.End = 0;        // presets are standing choices, not the one job's clip bounds
        t.Tags = null; t.CoverFile = null; // nor the tags and cover of one file
        // The upsert keeps the row's id and pinned flag; an imported preset sharing a built-in's
        // name turns it into a user preset.
        Exec(@"INSERT INTO presets (name, target, builtin) VALUES (@n, @o, @b)
ON CONFLICT(name) DO UPDATE SET target = excluded.target, builtin = excluded.builtin",
            ("@n", t.Name), ("@o", t.ToJson()), ("@b", builtIn ? 1 : 0));
    }

    public void SetPinned(long id, bool pinned) => Exec("UPDATE presets SET pinned = @p WHERE id = @i", ("@p", pinned ? 1 : 0), ("@i", id));

    public void DeletePreset(long id) => Exec("DELETE FROM presets WHERE id = @i", ("@i", id));

    /// <summary>The presets share format: a plain JSON wrapper around the same Target the
    /// database stores, so a file someone else handed you imports and exports unchanged.</summary>
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private sealed record PresetFile(string Name, Target Target);
    private sealed record PresetBundle(string Kind, int Version, List<PresetFile> Presets);

    public int ExportPresets(string file)
    {
        var all = Presets().Select(p => new PresetFile(p.Name, p.Target)).ToList();
        // UTF-8 without a byte-order mark, so other JSON tools read the file as is.
        File.WriteAllText(file, JsonSerializer.Serialize(new PresetBundle("morph-presets", 1, all), Pretty), new System.Text.UTF8Encoding(false));
        return all.Count;
    }

    /// <summary>Returns the names it added, replaced or found unchanged. A preset whose container
    /// this build does not know is skipped rather than stored, so the list only ever offers what will work.</summary>
    public List<string> ImportPresets(string file)
    {
        PresetBundle? bundle;
        try { bundle = JsonSerializer.Deserialize<PresetBundle>(File.ReadAllText(file)); }
        catch (JsonException) { throw new InvalidDataException("That is not a Morph presets file."); }
        if (bundle is null || bundle.Kind != "morph-presets" || bundle.Presets is null)
            throw new InvalidDataException("That is not a Morph presets file.");
        var imported = new List<string>();
        foreach (var preset in bundle.Presets)
        {
            if (string.IsNullOrWhiteSpace(preset.Name) || preset.Target is null
                || !Containers.All.Any(c => c.Key == preset.Target.Container)) continue;
            var existing = FindPreset(preset.Name);
            if (existing is not null)
            {
                // An identical preset is not written again, but still counts as imported.
                var a = existing.Target.Clone(); var b = preset.Target.Clone();
                // Names are blanked so only the settings are compared; a name differing just by
                // case or spacing is not a change.
                a.Name = b.Name = "";
                if (a.ToJson() == b.ToJson()) { imported.Add(preset.Name.Trim()); continue; }
            }
            SavePreset(preset.Name, preset.Target);
            imported.Add(preset.Name.Trim());
        }
        return imported;
    }

    public void AddHistory(HistoryRow h) => Exec(@"INSERT INTO history (ts, action, input, output, from_format, to_format, kind, seconds, bytes_before, bytes_after, target)
VALUES (@t, @a, @i, @o, @f, @to, @k, @s, @b, @af, @tg)", ("@t", Fmt.Now),
        ("@a", h.Action), ("@i", h.Input), ("@o", h.Output), ("@f", h.From), ("@to", h.To),
        ("@k", h.Kind), ("@s", h.Seconds), ("@b", h.BytesBefore), ("@af", h.BytesAfter), ("@tg", h.Target));

    public List<HistoryRow> History(int limit = 500)
    {
        var list = new List<HistoryRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, ts, action, input, output, from_format, to_format, kind, seconds, bytes_before, bytes_after, target FROM history ORDER BY id DESC LIMIT @l", ("@l", limit));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new HistoryRow
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), Action = r.GetString(2), Input = r.GetString(3), Output = r.GetString(4),
                    From = r.GetString(5), To = r.GetString(6), Kind = r.GetString(7), Seconds = r.GetDouble(8),
                    BytesBefore = r.GetInt64(9), BytesAfter = r.GetInt64(10), Target = r.GetString(11),
                });
        }
        return list;
    }

    /// <summary>The folder of the most recent finished job, so a file dialog opened after a
    /// batch is already in it - otherwise the next thing done is to navigate back there.</summary>
    public string LastOutputFolder()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT output FROM history WHERE output <> '' ORDER BY id DESC LIMIT 1");
            var last = cmd.ExecuteScalar() as string;
            // Empty when no job has produced output yet.
            return last is null ? "" : Path.GetDirectoryName(last) ?? "";
        }
    }

    /// <summary>Removes the row, never a file on disk.</summary>
    public void DeleteHistory(long id) => Exec("DELETE FROM history WHERE id = @i", ("@i", id));

    public void ClearHistory() => Exec("DELETE FROM history");
}
