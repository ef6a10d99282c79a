namespace RenneLix.Data;

/// <summary>One capture device as the system lists it.</summary>
public sealed record CameraDeviceInfo(string Id, string Name, LensChoice Lens);

/// <summary>What the capture device is opened with; a change of any part rebinds it.</summary>
public sealed record CaptureConfig(
    string? DeviceId, LensChoice Lens, VideoQuality Quality, FrameRate Fps, int TargetBitrate, bool CaptureAudio);

/// <summary>A camera could not be opened or used.</summary>
public sealed class CameraException(string camera, string message) : Exception(message)
{
    public string Camera { get; } = camera;
}

/// <summary>The paired bridge: where it is, its certificate's fingerprint and this device's token.</summary>
public sealed record BridgeConfig(string Host, int Port, string Fingerprint, string Token);

/// <summary>One camera as the bridge lists it. <c>LastSeenMs</c> is how long ago the bridge last heard
/// from it; <c>Video</c> is the bridge's word for its video status.</summary>
public sealed record CameraDto(string CameraId, string? Name, bool Online, long LastSeenMs, string? Video);
