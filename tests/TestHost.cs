using Garvora.Core.Support;
using RenneLix.Data;
using RenneLix.Recorder;
using RenneLix.Ui;

namespace RenneLix.Tests;

/// <summary>Hosts on throw-away data folders, built as the app builds them, with the test source.</summary>
internal static class TestHost
{
    public static readonly ICoreLog Log = new NullLog();

    public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "rennelix-tests", Guid.NewGuid().ToString("N"));

    /// <summary>A host whose camera endpoint takes a free port.</summary>
    public static CameraHost Create(string? dataDir = null)
    {
        dataDir ??= NewDataDir();
        CameraPrefs.Load(dataDir).ServerPort = 0;
        return new CameraHost(dataDir, testSource: true, Log);
    }

    /// <summary>A host on the camera screen: camera mode, sign-in and pairing skipped.</summary>
    public static CameraHost OnCameraScreen()
    {
        CameraHost host = Create();
        host.Model.SetMode(AppMode.Camera);
        host.Model.SkipSignIn();
        host.Model.SkipPairing();
        host.Reconcile();
        return host;
    }

    private sealed class NullLog : ICoreLog
    {
        public void Info(string tag, string message) { }
        public void Warn(string tag, string message, Exception? error = null) { }
    }
}

/// <summary>A device whose starts can fail and whose motion answer is set by the test.</summary>
internal sealed class FakeDevice : ICameraDevice
{
    public int FailingStarts, Starts, Rebinds;
    public bool Motion;

    public bool LiveAvailable => true;
    public bool MotionAvailable => true;
    public long? LastMotionMs => null;
    public bool HadMotionBetween(long fromMs, long toMs) => Motion;
    public IReadOnlyList<CameraDeviceInfo> Devices() => [];

    public Task StartAsync(CaptureConfig config, CancellationToken ct)
    {
        Starts++;
        return FailingStarts-- > 0 ? Task.FromException(new CameraException("fake", "no camera")) : Task.CompletedTask;
    }

    public Task RebindAsync(CaptureConfig config, CancellationToken ct)
    {
        Rebinds++;
        return Task.CompletedTask;
    }

    public Task StopAsync() => Task.CompletedTask;

    public Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct)
    {
        File.WriteAllBytes(file, new byte[10]);
        return Task.FromResult<ISegmentRecording>(new Segment());
    }

    private sealed class Segment : ISegmentRecording
    {
        public Task StopAsync() => Task.CompletedTask;
    }

    /// <summary>A runtime and model on this device, joined as <see cref="CameraHost"/> joins them.</summary>
    public (CameraRuntime Runtime, CameraAppModel Model) Join()
    {
        var prefs = CameraPrefs.Load(TestHost.NewDataDir());
        var runtime = new CameraRuntime(this, prefs, TestHost.Log, () => 0) { Active = true };
        return (runtime, new CameraAppModel(prefs, runtime, TestHost.Log));
    }
}
