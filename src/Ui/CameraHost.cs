using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using RenneLix.Data;
using RenneLix.Platform;
using RenneLix.Recorder;

namespace RenneLix.Ui;

/// <summary>
/// Builds and joins the app's parts for one data folder: prefs, the capture device (the Windows camera
/// or the test source), the runtime, the camera's HTTP endpoint and the model.
/// </summary>
public sealed class CameraHost : IDisposable
{
    public const int TickEveryMs = 500;

    private readonly ICoreLog _log;
    private Timer? _ticker;
    private int _ticking;
    private bool _awake;

    public CameraHost(string dataDir, bool testSource, ICoreLog log)
    {
        _log = log;
        TestSource = testSource;
        Prefs = CameraPrefs.Load(dataDir);
        Auth = new GarvoraAuth(Path.Combine(dataDir, "session"));
        CameraRuntime? runtime = null;
        ICameraDevice device = testSource
            ? new TestSourceDevice(Bus, Preview)
            : WindowsDevice(Bus, Preview, log, message => runtime?.DeviceFailed(message));
        Server = new CameraServer(Bus, Path.Combine(dataDir, "segments"), Prefs.ServerPort, log);
        Runtime = runtime = new CameraRuntime(device, Prefs, log, () => Server.Port);
        Model = new CameraAppModel(Prefs, Runtime, log);
    }

    public CameraPrefs Prefs { get; }
    public GarvoraAuth Auth { get; }
    public PreviewSink Preview { get; } = new();
    /// <summary>The camera's JPEG frames on their way to the live stream.</summary>
    public MjpegFrameBus Bus { get; } = new();
    public CameraServer Server { get; }
    public CameraRuntime Runtime { get; }
    public CameraAppModel Model { get; }
    public bool TestSource { get; }

    /// <summary>The test source needs no permission; a real camera needs Windows' camera privacy switch.</summary>
    public bool CameraGranted => TestSource || CameraAccess.Allowed();

    // Kept apart so that building a host with the test source never touches the WinRT types.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ICameraDevice WindowsDevice(MjpegFrameBus bus, PreviewSink preview, ICoreLog log, Action<string> onFailed) =>
        new MediaCaptureDevice(bus, preview, log, onFailed);

    /// <summary>Starts the camera's HTTP endpoint and the runtime's periodic tick.</summary>
    public void Start()
    {
        Server.Start();
        _ticker = new Timer(_ => _ = TickAsync(), null, 0, TickEveryMs);
    }

    private async Task TickAsync()
    {
        // A tick still running makes the next ones skip rather than queue up.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            await Runtime.TickAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception e)
        {
            _log.Warn("host", "tick failed", e);
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>The runtime runs exactly while the camera screen is up; the PC stays awake while it
    /// runs and keep-awake is on.</summary>
    public void Reconcile()
    {
        bool camera = Model.Screen(CameraGranted) == CameraScreenKind.Camera;
        Runtime.Active = camera;
        KeepAwake(camera && Prefs.KeepAwake);
    }

    private void KeepAwake(bool on)
    {
        if (on == _awake || !OperatingSystem.IsWindows()) return;
        _awake = on;
        SetThreadExecutionState(on ? EsContinuous | EsSystemRequired : EsContinuous);
    }

    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Stops the tick and the endpoint, then closes the open segment and the device.</summary>
    public void Dispose()
    {
        _ticker?.Dispose();
        Server.Dispose();
        Runtime.Active = false;
        Task.Run(() => Runtime.TickAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).Wait();
    }
}
