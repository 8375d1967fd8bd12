namespace Morph.Media;

/// <summary>What a result is called, and a free name when that one is taken.</summary>
public static class Naming
{
    /// <summary>The result's file name from the pattern: {name}, {format}, {preset} and {date} filled in.</summary>
    public static string Apply(string pattern, string sourcePath, Target target)
    {
        var name = pattern
            .Replace("{name}", Path.GetFileNameWithoutExtension(sourcePath), StringComparison.OrdinalIgnoreCase)
            .Replace("{format}", target.Spec.Label, StringComparison.OrdinalIgnoreCase)
            .Replace("{preset}", target.Name, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase);
        // A preset called "TV / streaming" must not put a folder into the name.
        return string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim() + target.Spec.Ext;
    }

    /// <summary>The path itself when nothing has it, else "name (2).ext", "name (3).ext"…</summary>
    public static string Unique(string path, IEnumerable<string>? taken = null)
    {
        var used = new HashSet<string>(taken ?? [], StringComparer.OrdinalIgnoreCase);
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = path;
        for (var n = 2; used.Contains(candidate) || File.Exists(candidate); n++)
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
        return candidate;
    }
}
