using System.Globalization;

namespace RenneLix.Data;

/// <summary>Numbers as the views show them.</summary>
public static class Formats
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>A byte count in binary units with at most one decimal, e.g. "1.5 GB".</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    /// <summary>How many hours the archive holds at the settings' bitrate, rounded to whole hours.</summary>
    public static long EstimatedArchiveHours(CameraSettings s)
    {
        double bits = CameraSettingsWire.Gib(s.Archive) * 1024d * 1024 * 1024 * 8;
        return (long)Math.Round(bits / CameraSettingsWire.TargetBitrate(s) / 3600);
    }

    /// <summary>An age: under 5 s just now, then seconds, minutes, hours.</summary>
    public static string Ago(long ageMs, string justNow, Func<long, string> seconds, Func<long, string> minutes, Func<long, string> hours)
    {
        long s = Math.Max(0, ageMs) / 1000;
        if (s < 5) return justNow;
        if (s < 60) return seconds(s);
        if (s < 3600) return minutes(s / 60);
        return hours(s / 3600);
    }
}
