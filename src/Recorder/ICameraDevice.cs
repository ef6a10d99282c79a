using RenneLix.Data;

namespace RenneLix.Recorder;

/// <summary>
/// The capture device the runtime drives: the Windows camera (<c>MediaCaptureDevice</c>) or the test
/// source. Motion times are in the device's frame clock (Unix milliseconds).
/// </summary>
public interface ICameraDevice
{
    /// <summary>Frames reach the live stream and preview.</summary>
    bool LiveAvailable { get; }
    bool MotionAvailable { get; }
    long? LastMotionMs { get; }
    bool HadMotionBetween(long fromMs, long toMs);
    /// <summary>The devices found at the last start.</summary>
    IReadOnlyList<CameraDeviceInfo> Devices();
    Task StartAsync(CaptureConfig config, CancellationToken ct);
    Task RebindAsync(CaptureConfig config, CancellationToken ct);
    Task StopAsync();
    Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct);
}

/// <summary>One segment file being written.</summary>
public interface ISegmentRecording
{
    Task StopAsync();
}
