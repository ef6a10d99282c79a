using System.IO;
using System.Net.Http;
using Garvora.Core.Support;
using Garvora.Device.Bridge;
using RenneLix.Data;

namespace RenneLix.Recorder;

/// <summary>
/// Runs one <see cref="ICameraDevice"/> while <see cref="Active"/>: records segments while recording is
/// requested, drops and trims them by the motion mode and archive size, restarts a failed device
/// with a growing back-off, rebinds it when the capture settings change, and sends the heartbeat to
/// the paired bridge. Everything happens in <see cref="TickAsync"/>, called periodically with the time.
/// </summary>
public sealed class CameraRuntime
{
    public const long HeartbeatEveryMs = 5_000;
    public const long FirstRetryMs = 2_000;
    public const long MaxRetryMs = 60_000;

    /// <summary>What the bridge said to the last heartbeat; <c>CertChanged</c> when it presented
    /// another certificate than the paired one.</summary>
    public sealed record Registration(bool Online, string? Video, bool CertChanged = false);

    private readonly ICameraDevice _device;
    private readonly CameraPrefs _prefs;
    private readonly ICoreLog _log;
    private readonly Func<int> _serverPort;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _failed, _restart;
    private bool _running;
    private CaptureConfig? _config;
    private long _retryAt, _backoff;
    private ISegmentRecording? _segment;
    private long _segmentStart;
    private long _nextHeartbeat;
    private Task _heartbeat = Task.CompletedTask;
    private LanBridgeClient? _client;
    private BridgeConfig? _clientFor;

    public CameraRuntime(ICameraDevice device, CameraPrefs prefs, ICoreLog log, Func<int> serverPort)
    {
        _device = device;
        _prefs = prefs;
        _log = log;
        _serverPort = serverPort;
        SegmentsDir = Path.Combine(prefs.DataDir, "segments");
        RecordingRequested = new(prefs.RecordingRequested);
    }

    public string SegmentsDir { get; }

    /// <summary>Whether the device should run (the camera screen is up).</summary>
    public bool Active { get; set; }

    public Observable<bool> RecordingRequested { get; }
    public Observable<bool> Recording { get; } = new(false);
    public Observable<long?> LastMotionMs { get; } = new(null);
    public Observable<long?> CurrentSegmentStartMs { get; } = new(null);
    public Observable<long> BytesUsed { get; } = new(0);
    public Observable<long> LimitBytes { get; } = new(0);
    public Observable<bool> LiveAvailable { get; } = new(false);
    public Observable<bool> ServiceRunning { get; } = new(false);
    public Observable<long?> RetryingInMs { get; } = new(null);
    public Observable<Registration> Bridge { get; } = new(new Registration(false, null));
    public Observable<IReadOnlyList<CameraDeviceInfo>> AvailableDevices { get; } = new(Array.Empty<CameraDeviceInfo>());

    /// <summary>The last heartbeat sent; done once its answer is applied.</summary>
    internal Task Heartbeat => _heartbeat;

    /// <summary>Rebinds the device at the next tick, or starts it then during a reconnect countdown.</summary>
    public void RequestRestart() => _restart = true;

    /// <summary>The device's failure callback: the next tick stops it and starts it again after a back-off.</summary>
    public void DeviceFailed(string message)
    {
        _log.Warn("runtime", "device failed: " + message);
        _failed = true;
    }

    public async Task TickAsync(long nowMs)
    {
        await _gate.WaitAsync();
        try
        {
            CameraSettings settings = _prefs.Settings;
            if (Active) await RunDeviceAsync(nowMs, Config(settings));
            else if (_running || _backoff != 0) await ShutdownAsync(nowMs);
            if (_running) await RecordAsync(nowMs, settings);
            Publish(settings);
            // One heartbeat at a time, beside the ticks: a bridge that doesn't answer holds none of them up.
            if (Active && _heartbeat.IsCompleted) _heartbeat = HeartbeatAsync(nowMs, settings);
        }
        finally
        {
            _gate.Release();
        }
    }

    private CaptureConfig Config(CameraSettings s) =>
        new(_prefs.DeviceId, s.Lens, s.Quality, s.Fps, CameraSettingsWire.TargetBitrate(s), s.AudioOn);

    private async Task RunDeviceAsync(long now, CaptureConfig want)
    {
        if (_running && _failed)
        {
            await CloseSegmentAsync(now);
            try { await _device.StopAsync(); } catch (Exception e) { _log.Warn("runtime", "stop after failure", e); }
            _running = false;
            BackOff(now);
        }
        if (!_running)
        {
            if (now < _retryAt && !_restart)
            {
                RetryingInMs.Value = _retryAt - now;
                return;
            }
            try
            {
                await _device.StartAsync(want, CancellationToken.None);
                _running = true;
                _config = want;
                _failed = _restart = false;
                _backoff = 0;
                RetryingInMs.Value = null;
            }
            catch (Exception e)
            {
                _log.Warn("runtime", "start failed", e);
                BackOff(now);
            }
            return;
        }
        if (_restart || want != _config)
        {
            // The segment is recorded on the capture session that the rebind replaces.
            await CloseSegmentAsync(now);
            _restart = false;
            try
            {
                await _device.RebindAsync(want, CancellationToken.None);
                _config = want;
            }
            catch (Exception e)
            {
                _log.Warn("runtime", "rebind failed", e);
                _running = false;
                BackOff(now);
            }
        }
    }

    /// <summary>Waits before the next start: 2 s after the first failure, doubling up to a minute.</summary>
    private void BackOff(long now)
    {
        _failed = _restart = false;
        _backoff = _backoff == 0 ? FirstRetryMs : Math.Min(_backoff * 2, MaxRetryMs);
        _retryAt = now + _backoff;
        RetryingInMs.Value = _backoff;
    }

    private async Task ShutdownAsync(long now)
    {
        await CloseSegmentAsync(now);
        try { await _device.StopAsync(); } catch (Exception e) { _log.Warn("runtime", "stop", e); }
        _running = false;
        _failed = _restart = false;
        _backoff = _retryAt = 0;
        RetryingInMs.Value = null;
    }

    private async Task RecordAsync(long now, CameraSettings s)
    {
        if (_segment != null && (!RecordingRequested.Value || now - _segmentStart >= CameraSettingsWire.Seconds(s.Segment) * 1000L))
            await CloseSegmentAsync(now);
        if (_segment != null || !RecordingRequested.Value) return;
        try
        {
            Directory.CreateDirectory(SegmentsDir);
            _segment = await _device.StartSegmentAsync(Path.Combine(SegmentsDir, SegmentFile.OpenName(now)), s.AudioOn, CancellationToken.None);
            _segmentStart = now;
        }
        catch (Exception e)
        {
            _log.Warn("runtime", "segment start failed", e);
            _failed = true;
        }
    }

    /// <summary>Stops the segment, names it with its duration and motion, drops it when Only finds no
    /// motion in it, then trims the archive.</summary>
    private async Task CloseSegmentAsync(long now)
    {
        ISegmentRecording? segment = _segment;
        if (segment == null) return;
        _segment = null;
        try { await segment.StopAsync(); } catch (Exception e) { _log.Warn("runtime", "segment stop", e); }
        string open = Path.Combine(SegmentsDir, SegmentFile.OpenName(_segmentStart));
        if (!File.Exists(open)) return;
        CameraSettings s = _prefs.Settings;
        bool motion = s.MotionMode != MotionMode.Off && _device.HadMotionBetween(_segmentStart, now);
        if (s.MotionMode == MotionMode.Only && !motion) File.Delete(open);
        else File.Move(open, Path.Combine(SegmentsDir, SegmentFile.FinishedName(_segmentStart, now - _segmentStart, motion)));
        Trim(s);
    }

    /// <summary>Deletes finished segments until the folder is under the archive size: with Smart the
    /// motion-less ones first, else (and then) the oldest.</summary>
    private void Trim(CameraSettings s)
    {
        long limit = LimitOf(s);
        List<SegmentFile> all = SegmentFile.List(SegmentsDir);
        long total = all.Sum(f => f.Bytes);
        IEnumerable<SegmentFile> order = all.Where(f => f.Finished);
        if (s.MotionMode == MotionMode.Smart) order = order.OrderBy(f => f.Motion).ThenBy(f => f.StartMs);
        foreach (SegmentFile f in order)
        {
            if (total < limit) break;
            File.Delete(Path.Combine(SegmentsDir, f.Name));
            total -= f.Bytes;
            _log.Info("runtime", "archive full, deleted " + f.Name);
        }
    }

    private void Publish(CameraSettings s)
    {
        ServiceRunning.Value = _running;
        LiveAvailable.Value = _running && _device.LiveAvailable;
        AvailableDevices.Value = _device.Devices();
        LastMotionMs.Value = s.MotionMode == MotionMode.Off ? null : _device.LastMotionMs;
        Recording.Value = _segment != null;
        CurrentSegmentStartMs.Value = _segment != null ? _segmentStart : null;
        BytesUsed.Value = SegmentFile.List(SegmentsDir).Sum(f => f.Bytes);
        LimitBytes.Value = LimitOf(s);
    }

    private static long LimitOf(CameraSettings s) => CameraSettingsWire.Gib(s.Archive) * 1024L * 1024 * 1024;

    /// <summary>Every few seconds while paired: tells the bridge this camera's id, name and port.</summary>
    private async Task HeartbeatAsync(long now, CameraSettings s)
    {
        BridgeConfig? bridge = _prefs.Bridge;
        if (bridge != _clientFor)
        {
            _client?.Dispose();
            _client = bridge == null ? null : new LanBridgeClient(bridge.Host, bridge.Port, bridge.Fingerprint, bridge.Token, TimeSpan.FromSeconds(5));
            _clientFor = bridge;
            _nextHeartbeat = now;
        }
        if (_client == null)
        {
            Bridge.Value = new Registration(false, null);
            return;
        }
        if (now < _nextHeartbeat) return;
        _nextHeartbeat = now + HeartbeatEveryMs;
        try
        {
            Bridge.Value = await _client.PostJsonAsync<Registration>("heartbeat",
                new { cameraId = _prefs.CameraId, name = s.Name, port = _serverPort() });
        }
        catch (LanBridgeCertMismatchException e)
        {
            _log.Warn("runtime", e.Message);
            Bridge.Value = new Registration(false, null, CertChanged: true);
        }
        catch (Exception e) when (e is HttpRequestException or LanBridgeException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.Warn("runtime", "heartbeat: " + e.Message);
            Bridge.Value = new Registration(false, null);
        }
    }
}
