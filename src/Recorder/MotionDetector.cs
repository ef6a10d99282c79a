namespace RenneLix.Recorder;

/// <summary>
/// Motion from a grid of mean luma values per frame: a frame moves when more than
/// <c>changedRatio</c> of the cells changed by more than <c>threshold</c> since the previous grid.
/// A motion event lasts until <c>onHoldMs</c> after its last moving frame; events that ended more
/// than <c>offHoldMs</c> ago are forgotten. Thread-safe.
/// </summary>
public sealed class MotionDetector(int threshold, float changedRatio, long onHoldMs, long offHoldMs)
{
    private readonly object _lock = new();
    private readonly List<(long Start, long Last)> _events = new();
    private byte[]? _previous;
    private long? _lastMotion;

    /// <summary>Mean luma per cell of a <c>cols</c> × <c>rows</c> grid, sampling every <c>step</c>th pixel.</summary>
    public static byte[] LumaGrid(byte[] luma, int w, int h, int stride, int cols, int rows, int step)
    {
        var grid = new byte[cols * rows];
        for (int r = 0; r < rows; r++)
        {
            int y0 = r * h / rows, y1 = Math.Max(y0 + 1, (r + 1) * h / rows);
            for (int c = 0; c < cols; c++)
            {
                int x0 = c * w / cols, x1 = Math.Max(x0 + 1, (c + 1) * w / cols);
                long sum = 0, count = 0;
                for (int y = y0; y < y1 && y < h; y += step)
                    for (int x = x0; x < x1 && x < w; x += step)
                    {
                        sum += luma[y * stride + x];
                        count++;
                    }
                grid[r * cols + c] = (byte)(count == 0 ? 0 : sum / count);
            }
        }
        return grid;
    }

    public void Submit(byte[] grid, long nowMs)
    {
        lock (_lock)
        {
            byte[]? previous = _previous;
            _previous = grid;
            _events.RemoveAll(e => e.Last + onHoldMs < nowMs - offHoldMs);
            if (previous == null || previous.Length != grid.Length) return;
            int changed = 0;
            for (int i = 0; i < grid.Length; i++)
                if (Math.Abs(grid[i] - previous[i]) > threshold) changed++;
            if (changed <= changedRatio * grid.Length) return;
            _lastMotion = nowMs;
            int last = _events.Count - 1;
            if (last >= 0 && nowMs <= _events[last].Last + onHoldMs) _events[last] = (_events[last].Start, nowMs);
            else _events.Add((nowMs, nowMs));
        }
    }

    /// <summary>The time of the last moving frame, or null.</summary>
    public long? LastMotionMs()
    {
        lock (_lock) return _lastMotion;
    }

    /// <summary>Whether a remembered motion event overlaps the range.</summary>
    public bool HadMotionBetween(long fromMs, long toMs)
    {
        lock (_lock) return _events.Any(e => e.Start <= toMs && e.Last + onHoldMs >= fromMs);
    }
}
