namespace RenneLix.Recorder;

/// <summary>
/// JPEG frames from the camera to its MJPEG viewers. Frames are encoded only while
/// <see cref="ViewerCount"/> is above zero; a viewer counts from <see cref="Attach"/> until the
/// returned reader is disposed, and each <see cref="Reader.NextAsync"/> waits for a newer frame.
/// </summary>
public sealed class MjpegFrameBus
{
    private TaskCompletionSource<byte[]> _next = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private byte[]? _latest;
    private int _viewers;

    public int ViewerCount => Volatile.Read(ref _viewers);

    public void Publish(byte[] jpeg)
    {
        Volatile.Write(ref _latest, jpeg);
        Interlocked.Exchange(ref _next, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(jpeg);
    }

    /// <summary>Forgets the last frame, so a new viewer never gets one from before a restart.</summary>
    public void Clear() => Volatile.Write(ref _latest, null);

    public Reader Attach()
    {
        Interlocked.Increment(ref _viewers);
        return new Reader(this);
    }

    public sealed class Reader(MjpegFrameBus bus) : IDisposable
    {
        private byte[]? _last;
        private bool _disposed;

        /// <summary>The newest frame this reader has not had yet; waits for one when there is none.</summary>
        public async Task<byte[]> NextAsync(CancellationToken ct)
        {
            byte[]? latest = Volatile.Read(ref bus._latest);
            if (latest == null || ReferenceEquals(latest, _last))
                latest = await Volatile.Read(ref bus._next).Task.WaitAsync(ct);
            return _last = latest;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Interlocked.Decrement(ref bus._viewers);
        }
    }
}
