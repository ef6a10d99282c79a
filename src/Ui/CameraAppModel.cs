/*
 * Holds the app state the views observe and starts the lasting parts from CameraPrefs, writing
 * lasting changes to the prefs and then to the matching observable. Screen turns the mode,
 * sign-in, repair and pairing flags into the screen to show. Pairing takes two steps: PairBridge
 * puts the PIN exchange's token and fingerprint into a pending config, and
 * ConfirmBridgeFingerprint saves it. Bridge calls go through CallBridgeAsync, which shares one
 * client per bridge config under a lock. A certificate mismatch there, or a runtime bridge change
 * that reports one, sets Pair.CertChanged.
 */
using Garvora.Core.Support;
using Garvora.Device.Bridge;
using RenneLix.Data;
using RenneLix.Recorder;
using RenneLix.Strings;
using RenneLix.Viewer;

namespace RenneLix.Ui;

/// <summary>
/// The app's state as the views see it: mode, settings, account, bridge pairing and the viewer's
/// camera list. Every lasting change is saved through <see cref="CameraPrefs"/>.
/// </summary>
public sealed class CameraAppModel
{
    private readonly CameraPrefs _prefs;
    private readonly CameraRuntime _runtime;
    private readonly ICoreLog _log;
    /// <summary>
    /// Guards _client and _clientFor together, so the client for a bridge is built and swapped in
    /// one step.
    /// </summary>
    private readonly object _clientLock = new();
    /// <summary>
    /// The pairing result that waits for the user to confirm its fingerprint; it is null at any
    /// other time.
    /// </summary>
    private BridgeConfig? _pending;
    private LanBridgeClient? _client;
    /// <summary>
    /// The Bridge value the current _client was built from; when Bridge.Value differs from it, the
    /// next call builds a new client.
    /// </summary>
    private BridgeConfig? _clientFor;

    public CameraAppModel(CameraPrefs prefs, CameraRuntime runtime, ICoreLog log)
    {
        _prefs = prefs;
        _runtime = runtime;
        _log = log;
        Mode = new(prefs.Mode);
        Settings = new(prefs.Settings);
        Bridge = new(prefs.Bridge);
        PairSkipped = new(prefs.PairSkipped);
        SignInSkipped = new(prefs.SignInSkipped);
        // Only certificate changes are acted on here, and MarkCertChanged ignores them while no
        // bridge is paired.
        runtime.Bridge.Changed += r =>
        {
            if (r.CertChanged) MarkCertChanged();
        };
    }

    public Observable<AppMode?> Mode { get; }
    public Observable<CameraSettings> Settings { get; }
    public Observable<BridgeConfig?> Bridge { get; }
    public Observable<bool> PairSkipped { get; }
    public Observable<bool> Repairing { get; } = new(false);
    public Observable<bool> SignedIn { get; } = new(false);
    public Observable<bool> SignInSkipped { get; }
    public Observable<bool> SigningIn { get; } = new(false);
    public Observable<CameraDto?> SelectedCamera { get; } = new(null);
    public Observable<LanPairState> Pair { get; } = new(new LanPairState());
    public Observable<ViewerState> Viewer { get; } = new(new ViewerState([], null));

    /// <summary>The paired bridge presented another certificate and no repair is under way.</summary>
    public bool ShowCertChanged => Pair.Value.CertChanged && !Repairing.Value;

    public CameraScreenKind Screen(bool granted)
    {
        // The checks run in order, so a missing mode wins over everything else, even when signed
        // in.
        if (Mode.Value is not { } mode) return CameraScreenKind.ModePicker;
        if (!SignedIn.Value && !SignInSkipped.Value) return CameraScreenKind.SignIn;
        if (Repairing.Value) return CameraScreenKind.Repair;
        // In viewer mode PairSkipped is ignored: without a bridge the viewer always lands on Pair.
        if (mode == AppMode.Viewer)
        {
            if (Bridge.Value == null) return CameraScreenKind.Pair;
            return SelectedCamera.Value != null ? CameraScreenKind.ViewerDetail : CameraScreenKind.ViewerList;
        }
        // In recorder mode with no bridge and PairSkipped false this returns Pair; with
        // PairSkipped true and granted false it returns Permission.
        if (Bridge.Value == null && !PairSkipped.Value) return CameraScreenKind.Pair;
        return granted ? CameraScreenKind.Camera : CameraScreenKind.Permission;
    }

    public void SetMode(AppMode mode)
    {
        _prefs.Mode = mode;
        Mode.Value = mode;
    }

    /// <summary>Starts or stops recording; kept so a restart (or autostart) records again.</summary>
    public void SetRecording(bool on)
    {
        _prefs.RecordingRequested = on;
        _runtime.RecordingRequested.Value = on;
    }

    public void SetName(string name) => Change(s => s with { Name = name.Trim() });
    public void SetSegment(SegmentLength segment) => Change(s => s with { Segment = segment });
    public void SetQuality(VideoQuality quality) => Change(s => s with { Quality = quality });
    public void SetFps(FrameRate fps) => Change(s => s with { Fps = fps });
    public void SetBitrateMode(BitrateMode mode) => Change(s => s with { BitrateMode = mode });
    public void SetArchive(ArchiveSize archive) => Change(s => s with { Archive = archive });
    public void SetMotionMode(MotionMode mode) => Change(s => s with { MotionMode = mode });
    public void SetAudioOn(bool on) => Change(s => s with { AudioOn = on });

    public void SetLens(LensChoice lens, string? deviceId)
    {
        _prefs.DeviceId = deviceId;
        Change(s => s with { Lens = lens });
    }

    private void Change(Func<CameraSettings, CameraSettings> change)
    {
        // The with-expressions in the setters replace one field and keep the rest. For example,
        // SetName("  Porch ") stores "Porch" and leaves the other settings unchanged.
        CameraSettings next = change(Settings.Value);
        _prefs.Settings = next;
        Settings.Value = next;
    }

    public void RequestRestart() => _runtime.RequestRestart();

    public void SignInCompleted()
    {
        SigningIn.Value = false;
        SignedIn.Value = true;
    }

    public void SignedOut() => SignedIn.Value = false;

    public void OpenSignIn() => SetSignInSkipped(false);

    public void SkipSignIn() => SetSignInSkipped(true);

    private void SetSignInSkipped(bool skipped)
    {
        _prefs.SignInSkipped = skipped;
        SignInSkipped.Value = skipped;
    }

    public void SkipPairing() => SetPairSkipped(true);

    public void OpenPairing() => SetPairSkipped(false);

    private void SetPairSkipped(bool skipped)
    {
        _prefs.PairSkipped = skipped;
        PairSkipped.Value = skipped;
    }

    /// <summary>Pairs by PIN: busy, then the bridge's fingerprint waits in <c>Pair.Confirm</c> for
    /// <see cref="ConfirmBridgeFingerprint"/>.</summary>
    public async Task PairBridge(string host, int port, string pin)
    {
        // Cleared first so a result from an earlier attempt cannot be confirmed while this one
        // runs.
        _pending = null;
        // This exact instance marks the attempt. CancelRepair, UnpairBridge or a new PairBridge
        // replace Pair.Value, and the reference checks below then drop this attempt's outcome.
        LanPairState busy = Pair.Value with { Busy = true, Error = null, Confirm = null };
        Pair.Value = busy;
        try
        {
            LanPairResult result = await LanBridgeClient.PairAsync(host, port, pin);
            if (!ReferenceEquals(Pair.Value, busy)) return; // cancelled meanwhile
            _pending = new BridgeConfig(host, port, result.Fingerprint, result.Token);
            Pair.Value = Pair.Value with { Busy = false, Confirm = result.Fingerprint };
        }
        catch (Exception e)
        {
            _log.Warn("pair", "pairing failed: " + e.Message);
            // A 401 reads as a wrong PIN and a 429 as rate limiting. Any other status, and any
            // exception that is not a LanBridgeException, reads as a network error.
            string error = e switch
            {
                LanBridgeException { Status: System.Net.HttpStatusCode.Unauthorized } => CameraStrings.ErrInvalidPin,
                LanBridgeException { Status: System.Net.HttpStatusCode.TooManyRequests } => CameraStrings.ErrRateLimited,
                _ => CameraStrings.ErrNetwork,
            };
            // The error is shown only if this attempt is still the current one.
            if (ReferenceEquals(Pair.Value, busy)) Pair.Value = Pair.Value with { Busy = false, Error = error };
        }
    }

    /// <summary>Yes saves the bridge and ends a repair; no forgets the pairing.</summary>
    public void ConfirmBridgeFingerprint(bool matches)
    {
        // Taking and clearing the pending config means one result is confirmed at most once. A
        // second yes finds nothing and falls to the else branch.
        BridgeConfig? pending = _pending;
        _pending = null;
        if (matches && pending != null)
        {
            _prefs.Bridge = pending;
            Bridge.Value = pending;
            // A fresh state also clears CertChanged, so the certificate-changed card goes away
            // after a successful re-pair.
            Pair.Value = new LanPairState();
            Repairing.Value = false;
        }
        else
        {
            // A rejection keeps Error and CertChanged as they are and only hides the fingerprint
            // prompt.
            Pair.Value = Pair.Value with { Confirm = null };
        }
    }

    public void UnpairBridge()
    {
        _prefs.Bridge = null;
        Bridge.Value = null;
        Pair.Value = new LanPairState();
        // The list is emptied so the unpaired bridge's cameras do not stay on screen.
        Viewer.Value = new ViewerState([], null);
    }

    /// <summary>
    /// Only the flag changes; Screen then shows Repair, and Pair keeps its CertChanged.
    /// </summary>
    public void RepairBridge() => Repairing.Value = true;

    /// <summary>Drops the repair's pending pairing; the certificate-changed card comes back as it was.</summary>
    public void CancelRepair()
    {
        _pending = null;
        // CertChanged is left set, so ShowCertChanged is true again once Repairing is false.
        Pair.Value = Pair.Value with { Busy = false, Confirm = null, Error = null };
        Repairing.Value = false;
    }

    private void MarkCertChanged()
    {
        if (Bridge.Value != null) Pair.Value = Pair.Value with { CertChanged = true };
    }

    /// <summary>The bridge's camera list into <see cref="Viewer"/>; on failure the error, with the last list kept.</summary>
    public async Task RefreshCamerasAsync()
    {
        // With no bridge nothing happens; CallBridgeAsync would throw here.
        if (Bridge.Value == null) return;
        try
        {
            List<CameraDto> list = await CallBridgeAsync(c => c.GetJsonAsync<List<CameraDto>>("cameras"));
            // A successful refresh also clears any earlier error.
            Viewer.Value = new ViewerState(list, null);
        }
        catch (Exception e)
        {
            _log.Warn("viewer", "camera list: " + e.Message);
            Viewer.Value = Viewer.Value with { Error = e.Message };
        }
    }

    /// <summary>
    /// A call to the paired bridge, through one client per pairing. A certificate other than the
    /// paired one sets the certificate-changed state before the error goes on.
    /// </summary>
    public async Task<T> CallBridgeAsync<T>(Func<LanBridgeClient, Task<T>> call)
    {
        LanBridgeClient client;
        lock (_clientLock)
        {
            // Bridge is read inside the lock, so the client always matches the config it is
            // checked against. With no bridge this throws InvalidOperationException.
            BridgeConfig bridge = Bridge.Value ?? throw new InvalidOperationException("no bridge paired");
            if (bridge != _clientFor)
            {
                // When the pairing changes, the client for the previous bridge is disposed before
                // its replacement takes over.
                _client?.Dispose();
                _client = new LanBridgeClient(bridge.Host, bridge.Port, bridge.Fingerprint, bridge.Token);
                _clientFor = bridge;
            }
            // The client is taken out of the lock, so the awaited call below does not hold it.
            client = _client!;
        }
        try
        {
            return await call(client);
        }
        catch (LanBridgeCertMismatchException)
        {
            // The state is marked and the exception rethrown, so callers still see the call fail.
            MarkCertChanged();
            throw;
        }
    }

    /// <summary>The heartbeat's video status; null while offline or for an unknown word.</summary>
    public static VideoStatus? VideoStatusOf(CameraRuntime.Registration registration) =>
        registration.Online ? VideoStatusWire.Parse(registration.Video) : null;

    /// <summary>Secure video needs nothing; a camera that reports no status needs an update; any
    /// other status needs TLS pairing.</summary>
    public static ViewerBlock? ViewerBlockOf(CameraDto camera) => camera.Video switch
    {
        "secure" => null,
        null => ViewerBlock.NeedsUpdate,
        _ => ViewerBlock.NeedsTlsPair,
    };
}
