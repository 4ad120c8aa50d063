using System.Globalization;
using Veil.Formats;

namespace Veil.Core;

/// <summary>How Veil writes numbers, sizes, times, and categories.</summary>
public static class Fmt
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>2 400 000 → "2.29 MB". Binary sizes, for people.</summary>
    public static string Size(double bytes)
    {
        // Negative and NaN sizes show as nothing rather than as a wrong number.
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int u = 0;
        // Division stops at TB, so a petabyte shows as "1024 TB". For 2 400 000 bytes: 2343.75 KB,
        // then 2.29 MB.
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        // The decimals shrink as the number grows, so about three figures show (2.29, 22.9, 229).
        // Plain bytes never get decimals.
        string shown = u == 0 || bytes >= 100 ? bytes.ToString("0", CultureInfo.InvariantCulture)
                     : bytes >= 10            ? bytes.ToString("0.0", CultureInfo.InvariantCulture)
                     : bytes.ToString("0.00", CultureInfo.InvariantCulture);
        return shown + " " + units[u];
    }

    /// <summary>KB only, for small changes.</summary>
    public static string Kb(long bytes)
    {
        double kb = bytes / 1024d;
        // Below 100 KB one decimal is kept, so 512 bytes shows as "0.5 KB" and not "1 KB".
        return kb.ToString(bytes < 100 * 1024 ? "0.0" : "0", CultureInfo.InvariantCulture) + " KB";
    }

    /// <summary>"1 item" / "2 items" — never the half-written "1 jpeg(s)".</summary>
    public static string Count(long n, string one, string many) =>
        n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>The date and time, or nothing for an unset one.</summary>
    public static string Date(DateTime t)
    {
        // The default DateTime stands for "not set" and shows as nothing.
        if (t == default) return "";
        return t.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>"−12%" — how much a size moved, or nothing.</summary>
    public static string Change(long before, long after)
    {
        // A zero or negative "before" would divide by zero or flip the sign, so it shows nothing.
        if (before <= 0 || after == before) return "";
        // For 1000 → 880, p is −12 and shows as "−12%". The sign is U+2212, not a hyphen.
        double p = (after - before) * 100.0 / before;
        return (p > 0 ? "+" : "−") + Math.Abs(p).ToString(Math.Abs(p) < 10 ? "0.0" : "0",
                                                          CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>"2 hours 5 minutes" / "41 seconds".</summary>
    public static string Span(TimeSpan t)
    {
        // Each unit is truncated and only the next unit down is added. For 1.9 days: "1 day 21
        // hours", with the minutes dropped.
        if (t.TotalDays >= 1) return Count((long)t.TotalDays, "day", "days")
                                   + (t.Hours > 0 ? " " + Count(t.Hours, "hour", "hours") : "");
        if (t.TotalHours >= 1) return Count((long)t.TotalHours, "hour", "hours")
                                    + (t.Minutes > 0 ? " " + Count(t.Minutes, "minute", "minutes") : "");
        if (t.TotalMinutes >= 1) return Count((long)t.TotalMinutes, "minute", "minutes");
        // Under a minute the seconds are truncated, so 0.4 s shows as "0 seconds".
        return Count((long)t.TotalSeconds, "second", "seconds");
    }

    /// <summary>Pixels as megapixels, in one decimal where it matters.</summary>
    public static string Megapixels(long pixels)
    {
        double mp = pixels / 1_000_000.0;
        // Below 10 MP one decimal is kept: 8 300 000 → "8.3 MP", 12 000 000 → "12 MP".
        return mp.ToString(pixels < 10_000_000 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MP";
    }

    /// <summary>A play length in minutes and seconds.</summary>
    public static string Duration(TimeSpan t)
    {
        // Under 10 s one decimal is kept: 4.25 s → "4.3 s", 42.7 s → "43 s".
        if (t.TotalSeconds < 60) return t.TotalSeconds.ToString(t.TotalSeconds < 10 ? "0.0" : "0",
                                                                CultureInfo.InvariantCulture) + " s";
        if (t.TotalMinutes < 60) return $"{(int)t.TotalMinutes} min {t.Seconds} s";
        return $"{(int)t.TotalHours} h {t.Minutes} min";
    }

    /// <summary>Unix seconds to local time.</summary>
    public static DateTime Local(long unix) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    /// <summary>The current time in Unix seconds.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
