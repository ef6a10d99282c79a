/*
 * Checks the viewer side. A second host in viewer mode, paired with the same BridgeServer, lists
 * cameras, opens live MJPEG and reads segment metadata through the bridge. ViewerAsync builds that
 * viewer and asserts it lands on the camera list once paired. Camera hosts tick and await their
 * heartbeat before the viewer queries, so the bridge has registered them. ClipPlan is tested on
 * its own with hand-made segments.
 */
using Bridge;
using RenneLix.Clips;
using RenneLix.Data;
using RenneLix.Recorder;
using RenneLix.Ui;
using RenneLix.Viewer;

namespace RenneLix.Tests;

public class ViewerTests
{
    private const long T0 = 1_700_000_000_000;

    private static async Task<CameraHost> ViewerAsync(BridgeServer bridge)
    {
        CameraHost viewer = TestHost.Create();
        viewer.Model.SetMode(AppMode.Viewer);
        viewer.Model.SkipSignIn();
        await BridgeTests.PairAsync(viewer, bridge);
        Assert.Equal(CameraScreenKind.ViewerList, viewer.Model.Screen(true));
        return viewer;
    }

    [Fact]
    public async Task TheCameraListShowsOnlineAndOfflineCamerasAndKeepsItOnAnError()
    {
        // A 500 ms onlineFor; the 600 ms wait below outlasts it, so the camera turns offline.
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456", onlineFor: TimeSpan.FromMilliseconds(500));
        using CameraHost camera = TestHost.OnCameraScreen();
        camera.Model.SetName("Einfahrt");
        await BridgeTests.PairAsync(camera, bridge);
        using CameraHost viewer = await ViewerAsync(bridge);
        await camera.Runtime.TickAsync(T0);
        await camera.Runtime.Heartbeat;

        await viewer.Model.RefreshCamerasAsync();
        CameraDto listed = viewer.Model.Viewer.Value.List.Single();
        Assert.Equal((camera.Prefs.CameraId, "Einfahrt", true), (listed.CameraId, listed.Name, listed.Online));
        Assert.Null(CameraAppModel.ViewerBlockOf(listed));

        await Task.Delay(600);
        await viewer.Model.RefreshCamerasAsync();
        listed = viewer.Model.Viewer.Value.List.Single();
        Assert.False(listed.Online);
        Assert.InRange(listed.LastSeenMs, 500, 60_000);

        await bridge.DisposeAsync();
        await viewer.Model.RefreshCamerasAsync();
        Assert.NotNull(viewer.Model.Viewer.Value.Error);
        // A failed refresh sets Error but keeps the last list rather than clearing it.
        Assert.Equal(listed, viewer.Model.Viewer.Value.List.Single());
    }

    [Fact]
    public void ViewerBlockOfNeedsAnUpdateWithoutStatusAndTlsPairingForAnyOther()
    {
        // A null last field means the camera needs an update; another value, such as the one here,
        // needs TLS pairing.
        Assert.Equal(ViewerBlock.NeedsUpdate, CameraAppModel.ViewerBlockOf(new CameraDto("c", null, true, 0, null)));
        Assert.Equal(ViewerBlock.NeedsTlsPair, CameraAppModel.ViewerBlockOf(new CameraDto("c", null, true, 0, "bridge_old")));
    }

    [Fact]
    public async Task LiveFramesAndFinishedSegmentsReachTheViewerThroughTheBridge()
    {
        await using BridgeServer bridge = await BridgeServer.StartAsync(0, 0, "123456");
        using CameraHost camera = TestHost.OnCameraScreen();
        // Started explicitly, unlike in the other tests, because this test reads live frames and
        // segments from the camera.
        camera.Server.Start();
        await BridgeTests.PairAsync(camera, bridge);
        camera.Model.SetRecording(true);
        await camera.Runtime.TickAsync(T0);
        // Recording from T0 to T0 + 60_000 gives one finished 60 s segment, the one the viewer
        // expects to list.
        await camera.Runtime.TickAsync(T0 + 60_000);
        await camera.Runtime.Heartbeat;
        using CameraHost viewer = await ViewerAsync(bridge);
        string id = camera.Prefs.CameraId;

        List<SegmentFile> segments = await viewer.Model.CallBridgeAsync(c => c.GetJsonAsync<List<SegmentFile>>($"cameras/{id}/segments"));
        Assert.Equal((T0, 60_000L), (segments.Single().StartMs, segments.Single().DurationMs));

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Publishes minimal JPEGs every 50 ms until cancelled: start and end markers around one
        // counter byte. This way the stream has frames to relay whenever it connects.
        _ = Task.Run(async () =>
        {
            for (byte n = 1; !cts.IsCancellationRequested; n++)
            {
                camera.Bus.Publish([0xFF, 0xD8, n, 0xFF, 0xD9]);
                await Task.Delay(50);
            }
        });
        await using Stream live = await viewer.Model.CallBridgeAsync(c => c.OpenStreamAsync($"cameras/{id}/live", cts.Token));
        var frames = new List<byte[]>();
        await foreach (byte[] jpeg in MjpegReader.FramesAsync(live, cts.Token))
        {
            frames.Add(jpeg);
            if (frames.Count == 3) break;
        }
        // One open live stream counts as exactly one viewer on the camera's bus.
        Assert.Equal(1, camera.Bus.ViewerCount);
        cts.Cancel();
        Assert.All(frames, f => Assert.Equal([0xFF, 0xD8], f[..2]));
        // Rising counter bytes show the frames arrive in the order they were published.
        Assert.True(frames[2][2] > frames[1][2] && frames[1][2] > frames[0][2]);
    }

    [Fact]
    public void ClipPlanCutsTheRangeFromEachOverlappingSegment()
    {
        // c has a duration of -1 and yields no part, even though its start at 5_000 lies inside
        // 3_000 to 6_000.
        SegmentFile[] segments = [new("a", 1_000, 1_000, false, 1), new("b", 2_000, 1_000, true, 1), new("c", 5_000, -1, false, 1)];
        // Parts are offsets within each segment: 1_500 to 2_200 takes a from 500 to its end at
        // 1_000, and b from 0 to 200.
        Assert.Equal([new ClipPlan.Part("a", 500, 1_000), new ClipPlan.Part("b", 0, 200)], ClipPlan.Plan(segments, 1_500, 2_200));
        Assert.Equal([new ClipPlan.Part("b", 100, 300)], ClipPlan.Plan(segments, 2_100, 2_300));
        Assert.Empty(ClipPlan.Plan(segments, 3_000, 6_000));
    }
}
