using System.Globalization;

namespace Morph.Core;

/// <summary>The text forms of sizes, times and the like, in one place so they read the same everywhere.</summary>
public static class Fmt
{
    /// <summary>An amount of bytes as a figure humans recognise, e.g. "1.4 GB".</summary>
    public static string Size(double bytes)
    {
        // Negative sizes and NaN give an empty string, so an unknown size shows as blank rather
        // than as a figure.
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        // Whole bytes and figures of 100 or more show no decimals, 10 to 99 show one and smaller
        // ones two, so the text stays about three digits long: 1,500,000 bytes is 1.43 MB.
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// <summary>A span of time as a clock, e.g. "1:05:09" or "12:34".</summary>
    public static string Duration(double seconds, bool tenths = false)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        // Rounding comes before the split into parts, so 59.6 seconds shows as "1:00" and never as
        // "0:60".
        var t = TimeSpan.FromSeconds(tenths ? Math.Round(seconds, 1) : Math.Round(seconds));
        string clock = t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        // Milliseconds / 100 is always one digit here, because the span was rounded to tenths when
        // tenths is set.
        return tenths ? clock + "." + (t.Milliseconds / 100).ToString() : clock;
    }

    /// <summary>A time typed by the user ("1:05:09", "40", "40.5") as seconds, or -1 when it isn't one.</summary>
    public static double ParseTime(string text)
    {
        text = text.Trim().Replace(',', '.');
        if (text.Length == 0) return -1;
        double total = 0;
        // Each part multiplies what came before by 60, so "1:05:09" is (1 × 60 + 5) × 60 + 9 =
        // 3909 seconds, and a bare "40.5" is 40.5.
        foreach (string part in text.Split(':'))
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v < 0) return -1;
            else total = total * 60 + v;
        return total;
    }

    /// <summary>A count with the right word after it, singular or not.</summary>
    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>A date and time as text, or nothing when it is unset.</summary>
    public static string Date(DateTime t) => t == default ? "" : t.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A timestamp from the library, as the clock reads it.</summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    /// <summary>The time as the library's timestamp (it stores them in UTC).</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>How much smaller the result is, as a figure humans agree with: "2% smaller", "50% smaller".</summary>
    public static string Change(long before, long after)
    {
        if (before <= 0) return "";
        // Positive means smaller: 1000 before and 980 after gives 2, while 1000 before and 1200
        // after gives -20, which shows as "20% larger".
        double by = (before - after) * 100.0 / before;
        return by >= 0.5 ? $"{by:0}% smaller" : by <= -0.5 ? $"{-by:0}% larger" : "the same size";
    }

    /// <summary>A size typed as "650mb" or "1.4gb" (or a bare number of megabytes) in bytes, or 0 when it isn't one.</summary>
    public static long ParseSize(string text)
    {
        // Spaces go first, so "1.4 gb" reads the same as "1.4gb".
        text = text.Trim().ToLowerInvariant().Replace(" ", "");
        if (text.Length == 0) return 0;
        double unit = 1024.0 * 1024;
        // Two-letter suffixes are tried before the one-letter ones, so "650mb" never has only its
        // "b" taken off.
        foreach (var (suffix, size) in new (string Suffix, double Size)[]
            { ("kb", 1024), ("mb", 1024.0 * 1024), ("gb", 1024.0 * 1024 * 1024), ("k", 1024), ("m", 1024.0 * 1024), ("g", 1024.0 * 1024 * 1024), ("b", 1) })
            if (text.EndsWith(suffix, StringComparison.Ordinal)) { unit = size; text = text[..^suffix.Length]; break; }
        // Zero, negative and unreadable amounts all give 0, which doubles as the "not a size"
        // answer.
        return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? (long)(v * unit) : 0;
    }
}
