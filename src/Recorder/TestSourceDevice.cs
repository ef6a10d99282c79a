// Stand-in for a webcam (--test-source): no hardware, a generated pattern; see the class summary.
using System.IO;
using RenneLix.Data;
using RenneLix.Platform;
using RenneLix.Strings;

namespace RenneLix.Recorder;

/// <summary>
/// Stand-in for a camera (<c>--test-source</c>): no hardware. A timer makes a 320×240 BGRA pattern with
/// a moving bar at ~15 fps and hands it to a <see cref="FrameProcessor"/>, so preview, motion and the
/// live stream work as with a real camera. Its segment files hold the frames' half-size luma, one
/// frame after another: plain data, not a playable video.
/// </summary>
public sealed class TestSourceDevice : ICameraDevice
{
    public const string DeviceId = "test-source";
    private const int Width = 320, Height = 240, FrameEveryMs = 66;

    private readonly FrameProcessor _frames;
    private readonly object _lock = new();
    private Timer? _timer;
    private FileStream? _segment;
    private int _frame;

    public TestSourceDevice(MjpegFrameBus bus, PreviewSink preview) => _frames = new FrameProcessor(bus, preview);

    public bool LiveAvailable => _timer != null;
    public bool MotionAvailable => _frames.Flowing;
    public long? LastMotionMs => _frames.Motion.LastMotionMs();
    public bool HadMotionBetween(long fromMs, long toMs) => _frames.Motion.HadMotionBetween(fromMs, toMs);

    public IReadOnlyList<CameraDeviceInfo> Devices() => [new(DeviceId, CameraStrings.TestSource, LensChoice.External)];

    public Task StartAsync(CaptureConfig config, CancellationToken ct)
    {
        lock (_lock) _timer ??= new Timer(_ => Frame(), null, 0, FrameEveryMs);
        return Task.CompletedTask;
    }

    public async Task RebindAsync(CaptureConfig config, CancellationToken ct)
    {
        await StopAsync();
        await StartAsync(config, ct);
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _frames.Reset();
        }
        return Task.CompletedTask;
    }

    public Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct)
    {
        lock (_lock)
        {
            if (_timer == null) throw new InvalidOperationException("Camera not started");
            var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
            _segment = stream;
            return Task.FromResult<ISegmentRecording>(new Segment(this, stream));
        }
    }

    private void Frame()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            int bar = _frame++ * 4 % Width;
            const int stride = Width * 4;
            var bgra = new byte[stride * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int p = y * stride + x * 4;
                    byte v = x >= bar && x < bar + 16 ? (byte)255 : (byte)(40 + y * 80 / Height);
                    bgra[p] = bgra[p + 1] = bgra[p + 2] = v;
                    bgra[p + 3] = 255;
                }
            _frames.OnFrame(bgra, Width, Height, stride, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _segment?.Write(FrameProcessor.LumaHalf(bgra, Width, Height, stride).luma);
        }
    }

    private sealed class Segment(TestSourceDevice device, FileStream stream) : ISegmentRecording
    {
        public Task StopAsync()
        {
            lock (device._lock)
            {
                if (device._segment == stream) device._segment = null;
                stream.Dispose();
            }
            return Task.CompletedTask;
        }
    }
}
