/*
 * Exercises pairing a camera host with an in-process BridgeServer and the heartbeat that follows
 * it. Each test starts a server with a known pin and builds a host through TestHost. It then
 * drives the host through the model's pairing calls and the runtime's TickAsync, awaiting the
 * Heartbeat task before reading the bridge state. PairAsync is the two-step pairing the tests
 * share: the pin exchange, then a yes to the fingerprint prompt. Times are passed in as
 * milliseconds from T0, so the tests set heartbeat and tick spacing themselves.
 */
using System.Net;
using System.Net.Sockets;
using Bridge;
using Garvora.Device.Bridge;
using RenneLix.Data;
using RenneLix.Recorder;
using RenneLix.Strings;
using RenneLix.Ui;

namespace RenneLix.Tests;

public class BridgeTests
{
    /// <summary>
    /// Fixed base time in epoch milliseconds; later ticks add multiples of the runtime's intervals
    /// to it.
    /// </summary>
    private const long T0 = 1_700_000_000_000;

    /// <summary>
    /// The confirm call has to follow PairBridge, because PairBridge is what leaves the model
    /// waiting in a Confirm state.
    /// </summary>
    internal static async Task PairAsync(CameraHost host, BridgeServer bridge)
    {
        await host.Model.PairBridge("localhost", bridge.Port, bridge.Pin);
        host.Model.ConfirmBridgeFingerprint(true);
    }

    [Fact]
    public async Task AWrongPinIsRefusedAndRepeatedOnesAreRateLimited()
    {
        // Port 0 lets the server take a free port, which the tests read back through bridge.Port.
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost host = TestHost.OnCameraScreen();
        // Exactly MaxFailedPins wrong attempts each come back as an invalid pin; the limit only
        // bites on the next try.
        for (int i = 0; i < BridgeServer.MaxFailedPins; i++)
        {
            await host.Model.PairBridge("localhost", bridge.Port, "000000");
            Assert.Equal(new LanPairState(Error: CameraStrings.ErrInvalidPin), host.Model.Pair.Value);
        }
        // Once the limit is reached even the correct pin is refused, and no bridge is saved.
        await host.Model.PairBridge("localhost", bridge.Port, bridge.Pin);
        Assert.Equal(CameraStrings.ErrRateLimited, host.Model.Pair.Value.Error);
        Assert.Null(host.Model.Bridge.Value);

        // With the server gone, the same call is reported as a network error, distinct from both
        // pin errors.
        await bridge.DisposeAsync();
        await host.Model.PairBridge("localhost", bridge.Port, bridge.Pin);
        Assert.Equal(CameraStrings.ErrNetwork, host.Model.Pair.Value.Error);
    }

    [Fact]
    public async Task TheRightPinAsksToConfirmTheFingerprintAndOnlyYesSavesTheBridge()
    {
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost host = TestHost.OnCameraScreen();
        await host.Model.PairBridge("localhost", bridge.Port, bridge.Pin);
        // A correct pin does not pair yet: the model stops at a Confirm state carrying the
        // server's fingerprint.
        Assert.Equal(new LanPairState(Confirm: bridge.Fingerprint), host.Model.Pair.Value);
        // Declining leaves no bridge in either the model or the stored prefs.
        host.Model.ConfirmBridgeFingerprint(false);
        Assert.Null(host.Model.Bridge.Value);
        Assert.Null(host.Prefs.Bridge);

        await PairAsync(host, bridge);
        Assert.Equal(new LanPairState(), host.Model.Pair.Value);
        // Reloading prefs from disk shows the fingerprint was persisted, not just held in memory.
        Assert.Equal(bridge.Fingerprint, CameraPrefs.Load(host.Prefs.DataDir).Bridge!.Fingerprint);
    }

    [Fact]
    public async Task HeartbeatRegistersTheCameraAndAnotherDeviceCannotTakeItsId()
    {
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost host = TestHost.OnCameraScreen();
        await PairAsync(host, bridge);
        // Before any heartbeat the bridge state yields no video status.
        Assert.Null(CameraAppModel.VideoStatusOf(host.Runtime.Bridge.Value));
        // The tick starts a heartbeat without waiting for it; awaiting Heartbeat lets it finish
        // before the state is read.
        await host.Runtime.TickAsync(T0);
        await host.Runtime.Heartbeat;
        Assert.True(host.Runtime.Bridge.Value.Online);
        Assert.Equal(VideoStatus.Secure, CameraAppModel.VideoStatusOf(host.Runtime.Bridge.Value));

        // A second device with the same camera id, paired under its own token.
        string otherDir = TestHost.NewDataDir();
        Directory.CreateDirectory(otherDir);
        // Copying prefs.json gives the second host the first host's camera id, so its heartbeat
        // claims an id the bridge already registered.
        File.Copy(Path.Combine(host.Prefs.DataDir, "prefs.json"), Path.Combine(otherDir, "prefs.json"));
        using CameraHost other = TestHost.Create(otherDir);
        other.Reconcile();
        await PairAsync(other, bridge);
        await other.Runtime.TickAsync(T0);
        await other.Runtime.Heartbeat;
        // The first registration keeps the id, and the second device is told the camera belongs to
        // another.
        Assert.Equal(VideoStatus.OwnedByOtherDevice, CameraAppModel.VideoStatusOf(other.Runtime.Bridge.Value));
    }

    [Fact]
    public async Task ABridgeThatNeverAnswersHoldsUpNoTick()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start(); // connections are accepted by the system and never answered
        using CameraHost host = TestHost.OnCameraScreen();
        // Pairing is written straight into prefs and points at the silent port, so the runtime
        // tries that port on the next tick without a pin exchange.
        host.Prefs.Bridge = new BridgeConfig("localhost", ((IPEndPoint)silent.LocalEndpoint).Port, "AA", "token");
        host.Model.SetRecording(true);
        // WaitAsync fails the test if a tick takes over two seconds, so recording must change
        // without waiting on the bridge.
        await host.Runtime.TickAsync(T0).WaitAsync(TimeSpan.FromSeconds(2));
        Assert.True(host.Runtime.Recording.Value);
        host.Model.SetRecording(false);
        await host.Runtime.TickAsync(T0 + CameraHost.TickEveryMs).WaitAsync(TimeSpan.FromSeconds(2));
        Assert.False(host.Runtime.Recording.Value);
        // The heartbeat is still pending, which shows the ticks went on without it.
        Assert.False(host.Runtime.Heartbeat.IsCompleted);
        silent.Stop();
    }

    [Fact]
    public async Task AnotherCertificateShowsCertChangedUntilTheBridgeIsPairedAgain()
    {
        // Not under await using, because the test disposes it early to free the port for the
        // second server.
        BridgeServer first = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost host = TestHost.OnCameraScreen();
        await PairAsync(host, first);
        await host.Runtime.TickAsync(T0);
        await host.Runtime.Heartbeat;
        Assert.False(host.Model.ShowCertChanged);
        int port = first.Port;
        await first.DisposeAsync();

        // The second server reuses the port but presents another certificate, so the stored
        // fingerprint no longer matches.
        await using BridgeServer second = await BridgeServer.StartAsync(port, 0, "654321");
        // A full heartbeat interval later, the next heartbeat goes to the new server.
        await host.Runtime.TickAsync(T0 + CameraRuntime.HeartbeatEveryMs);
        await host.Runtime.Heartbeat;
        Assert.True(host.Model.ShowCertChanged);
        Assert.False(host.Runtime.Bridge.Value.Online);

        // Back from a repair whose fingerprint waits drops that pairing and brings the card back as it was.
        host.Model.RepairBridge();
        await host.Model.PairBridge("localhost", second.Port, second.Pin);
        host.Model.CancelRepair();
        // The cancelled repair drops its pending fingerprint, so Pair holds only the CertChanged
        // flag again.
        Assert.Equal(new LanPairState(CertChanged: true), host.Model.Pair.Value);
        Assert.True(host.Model.ShowCertChanged);

        host.Model.RepairBridge();
        // While a repair is under way the screen is Repair and the warning card is hidden.
        Assert.Equal(CameraScreenKind.Repair, host.Model.Screen(true));
        Assert.False(host.Model.ShowCertChanged);
        await PairAsync(host, second);
        Assert.Equal(CameraScreenKind.Camera, host.Model.Screen(true));
        Assert.False(host.Model.ShowCertChanged);
        // With the new fingerprint saved, the next heartbeat reaches the second server and the
        // bridge comes online.
        await host.Runtime.TickAsync(T0 + 2 * CameraRuntime.HeartbeatEveryMs);
        await host.Runtime.Heartbeat;
        Assert.True(host.Runtime.Bridge.Value.Online);
    }

    [Fact]
    public async Task SuggestionsListTheAccountsBridge()
    {
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost host = TestHost.Create();
        await host.Auth.Gateway.SignInAsync();
        // The variable is set before ApiBase is read below, and the test expects the suggestion to
        // come from the server's account port.
        Environment.SetEnvironmentVariable("GARVORA_API_BASE", $"http://localhost:{bridge.AccountPort}");
        using var http = new HttpClient();
        IReadOnlyList<LanBridgeSuggestion> list = await LanBridgeSuggest.FetchAsync(http,
            (await host.Auth.Sessions.BrandAsync()).ApiBase, (await host.Auth.Sessions.CurrentIdTokenAsync())!, null, default);
        // The account's single suggestion must name the bridge's host and port.
        Assert.Equal(("localhost", bridge.Port), (list.Single().Host, list.Single().Port));
    }
}
