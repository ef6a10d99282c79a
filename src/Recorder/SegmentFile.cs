using System.Globalization;
using System.IO;

namespace RenneLix.Recorder;

/// <summary>
/// One segment file, named by its start time: <c>{startMs}.mp4</c> while it is written, then
/// <c>{startMs}_{durationMs}.mp4</c>, with <c>_m</c> before the extension when it had motion.
/// An open segment has a <see cref="DurationMs"/> of -1.
/// </summary>
public sealed record SegmentFile(string Name, long StartMs, long DurationMs, bool Motion, long Bytes)
{
    public const string Extension = ".mp4";

    public bool Finished => DurationMs >= 0;

    public static string OpenName(long startMs) => startMs.ToString(CultureInfo.InvariantCulture) + Extension;

    public static string FinishedName(long startMs, long durationMs, bool motion) =>
        string.Create(CultureInfo.InvariantCulture, $"{startMs}_{durationMs}{(motion ? "_m" : "")}{Extension}");

    /// <summary>The segments of a folder, oldest first; files of other names are left out.</summary>
    public static List<SegmentFile> List(string dir)
    {
        var list = new List<SegmentFile>();
        if (!Directory.Exists(dir)) return list;
        foreach (FileInfo file in new DirectoryInfo(dir).EnumerateFiles("*" + Extension))
        {
            string[] parts = Path.GetFileNameWithoutExtension(file.Name).Split('_');
            if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long start)) continue;
            long duration = -1;
            if (parts.Length > 1 && !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out duration)) continue;
            list.Add(new SegmentFile(file.Name, start, duration, parts.Length > 2 && parts[2] == "m", file.Length));
        }
        list.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return list;
    }
}
