using RenneLix.Recorder;

namespace RenneLix.Clips;

/// <summary>Which parts of which segments make up a time range.</summary>
public static class ClipPlan
{
    /// <summary>A segment's share of the range, as offsets from the segment's start.</summary>
    public sealed record Part(string Name, long StartOffsetMs, long EndOffsetMs);

    /// <summary>One part per finished segment that overlaps <c>[fromMs, toMs)</c>, in time order.</summary>
    public static IReadOnlyList<Part> Plan(IEnumerable<SegmentFile> segments, long fromMs, long toMs) =>
        segments
            .Where(s => s.Finished && s.StartMs < toMs && s.StartMs + s.DurationMs > fromMs)
            .OrderBy(s => s.StartMs)
            .Select(s => new Part(s.Name, Math.Max(0, fromMs - s.StartMs), Math.Min(s.DurationMs, toMs - s.StartMs)))
            .ToList();
}
