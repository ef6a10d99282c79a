/*
 * Drives CameraRuntime through explicit TickAsync calls and checks the recording lifecycle:
 * segment files, rotation, motion-based dropping, archive trimming and start retry back-off. Hosts
 * come from TestHost with its test frame source. FakeDevice lets a test fail starts, count rebinds
 * and set the motion answer. An open segment is named by its start ms; a finished one adds its
 * duration and, with motion, an _m suffix. Most assertions therefore compare the sorted directory
 * listing. The last tests call MotionDetector, LumaGrid and FrameProcessor directly with
 * hand-built frames and timestamps.
 */
using RenneLix.Data;
using RenneLix.Platform;
using RenneLix.Recorder;
using RenneLix.Ui;

namespace RenneLix.Tests;

public class RecorderTests
{
    private const long T0 = 1_700_000_000_000;

    /// <summary>
    /// Sorted file names only, so assertions can compare lists whatever order the file system
    /// returns.
    /// </summary>
    private static string[] Files(CameraRuntime runtime) =>
        Directory.GetFiles(runtime.SegmentsDir).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task RecordingWritesASegmentRotatesItAndStopClosesIt()
    {
        using CameraHost host = TestHost.OnCameraScreen();
        CameraRuntime runtime = host.Runtime;
        // A 30 s segment length, so rotation falls exactly at T0 + 30_000.
        host.Model.SetSegment(SegmentLength.S30);
        host.Model.SetRecording(true);
        await runtime.TickAsync(T0);
        Assert.True(runtime.ServiceRunning.Value);
        Assert.True(runtime.Recording.Value);
        Assert.Equal(T0, runtime.CurrentSegmentStartMs.Value);
        Assert.Equal([$"{T0}.mp4"], Files(runtime));

        await Task.Delay(300); // the test source writes its frames meanwhile
        // One millisecond short of the segment length, nothing rotates.
        await runtime.TickAsync(T0 + 29_999);
        Assert.Single(Files(runtime));
        await runtime.TickAsync(T0 + 30_000);
        string[] files = Files(runtime);
        Assert.Equal(2, files.Length);
        // The closed segment gains its duration in its name; StartsWith leaves room for a suffix
        // such as the motion marker.
        Assert.StartsWith($"{T0}_30000", files[0]);
        Assert.True(new FileInfo(Path.Combine(runtime.SegmentsDir, files[0])).Length > 0);
        Assert.Equal($"{T0 + 30_000}.mp4", files[1]);

        // Stopping takes effect on the next tick, which closes the open segment.
        host.Model.SetRecording(false);
        await runtime.TickAsync(T0 + 40_000);
        Assert.False(runtime.Recording.Value);
        Assert.Null(runtime.CurrentSegmentStartMs.Value);
        Assert.All(SegmentFile.List(runtime.SegmentsDir), f => Assert.True(f.Finished));
        // BytesUsed equals the summed size of the files left after stopping.
        Assert.Equal(SegmentFile.List(runtime.SegmentsDir).Sum(f => f.Bytes), runtime.BytesUsed.Value);

        // Leaving the camera screen stops the device.
        host.Model.SetMode(AppMode.Viewer);
        // Reconcile applies the mode change to the runtime, and the following tick stops the
        // service.
        host.Reconcile();
        await runtime.TickAsync(T0 + 41_000);
        Assert.False(runtime.ServiceRunning.Value);
    }

    [Fact]
    public async Task OnlyDropsASegmentWithoutMotionAndKeepsOneWithMotion()
    {
        var device = new FakeDevice();
        (CameraRuntime runtime, CameraAppModel model) = device.Join();
        model.SetMotionMode(MotionMode.Only);
        model.SetRecording(true);
        await runtime.TickAsync(T0);
        // With no motion, the first segment is deleted when it rotates, and only the new one
        // remains.
        await runtime.TickAsync(T0 + 60_000);
        Assert.Equal([$"{T0 + 60_000}.mp4"], Files(runtime));

        device.Motion = true;
        await runtime.TickAsync(T0 + 120_000);
        // With motion, the segment is kept and named with its 60 s duration and the _m marker.
        Assert.Equal([$"{T0 + 60_000}_60000_m.mp4", $"{T0 + 120_000}.mp4"], Files(runtime));
    }

    /// <summary>
    /// Three 2 GiB files plus the new segment exceed a 5 GiB archive, so at least one old file must
    /// go. Off removes the oldest (1), while Smart removes the motionless one (2) first even though
    /// it is not the oldest.
    /// </summary>
    [Theory]
    [InlineData(MotionMode.Off, new[] { "2_1000.mp4", "3_1000_m.mp4" })]
    [InlineData(MotionMode.Smart, new[] { "1_1000_m.mp4", "3_1000_m.mp4" })]
    public async Task TrimKeepsTheArchiveUnderItsSizeSmartDroppingMotionlessFirst(MotionMode mode, string[] kept)
    {
        var device = new FakeDevice();
        (CameraRuntime runtime, CameraAppModel model) = device.Join();
        model.SetArchive(ArchiveSize.G5);
        model.SetMotionMode(mode);
        Directory.CreateDirectory(runtime.SegmentsDir);
        foreach (string name in new[] { "1_1000_m.mp4", "2_1000.mp4", "3_1000_m.mp4" })
        {
            using FileStream f = File.Create(Path.Combine(runtime.SegmentsDir, name));
            f.SetLength(2L << 30); // sparse: 2 GiB that take no disk
        }
        model.SetRecording(true);
        await runtime.TickAsync(T0);
        model.SetRecording(false);
        await runtime.TickAsync(T0 + 1_000);
        // The 1 s segment from this run is kept in both cases, so it is added to the expected list
        // before the sorted names are compared.
        Assert.Equal(kept.Append($"{T0}_1000.mp4").Order(), Files(runtime));
        Assert.True(runtime.BytesUsed.Value < runtime.LimitBytes.Value);
    }

    [Fact]
    public async Task AFailedStartCountsDownWithGrowingBackOffAndStartsAgain()
    {
        // Two failures, then a success: starts happen at ticks 0, 2_000 and 6_000.
        var device = new FakeDevice { FailingStarts = 2 };
        (CameraRuntime runtime, _) = device.Join();
        await runtime.TickAsync(0);
        Assert.Equal(CameraRuntime.FirstRetryMs, runtime.RetryingInMs.Value);
        await runtime.TickAsync(1_500);
        // The countdown is the time remaining: 500 left at 1_500 means the first wait is 2_000.
        Assert.Equal(500, runtime.RetryingInMs.Value);
        Assert.Equal(1, device.Starts);
        await runtime.TickAsync(2_000);
        // The second failure doubles the wait, so the next start is due at 2_000 + 4_000 = 6_000.
        Assert.Equal(2 * CameraRuntime.FirstRetryMs, runtime.RetryingInMs.Value);
        await runtime.TickAsync(6_000);
        Assert.Equal(3, device.Starts);
        Assert.True(runtime.ServiceRunning.Value);
        Assert.Null(runtime.RetryingInMs.Value);

        // The device's own failure stops it; the back-off starts over after a good start.
        runtime.DeviceFailed("unplugged");
        await runtime.TickAsync(7_000);
        Assert.False(runtime.ServiceRunning.Value);
        Assert.Equal(CameraRuntime.FirstRetryMs, runtime.RetryingInMs.Value);
    }

    [Fact]
    public async Task ARestartDuringTheCountdownStartsAtTheNextTickAndAFailureCountsDownAgain()
    {
        var device = new FakeDevice { FailingStarts = 10 };
        (CameraRuntime runtime, CameraAppModel model) = device.Join();
        await runtime.TickAsync(0);
        // RequestRestart cuts the countdown short: the tick at 500 starts again instead of waiting
        // until 2_000.
        model.RequestRestart();
        await runtime.TickAsync(500);
        Assert.Equal(2, device.Starts);
        await runtime.TickAsync(1_000);
        Assert.Equal(2, device.Starts);
        // The failure at 500 is the second in a row, so the wait doubles to 4_000 from 500; at
        // 1_000 that leaves 4_000 - 500 = 3_500, with no new start.
        Assert.Equal(2 * CameraRuntime.FirstRetryMs - 500, runtime.RetryingInMs.Value);
    }

    [Fact]
    public async Task CaptureSettingsAndRestartRebindButOtherSettingsDoNot()
    {
        var device = new FakeDevice();
        (CameraRuntime runtime, CameraAppModel model) = device.Join();
        await runtime.TickAsync(0);
        model.SetArchive(ArchiveSize.G50);
        model.SetName("Garten");
        await runtime.TickAsync(1_000);
        // Archive size and name changes leave the capture bound as it is.
        Assert.Equal(0, device.Rebinds);
        model.SetFps(FrameRate.F30);
        await runtime.TickAsync(2_000);
        model.RequestRestart();
        await runtime.TickAsync(3_000);
        // The frame-rate change and the restart each rebind once, giving two.
        Assert.Equal(2, device.Rebinds);
    }

    [Fact]
    public void MotionDetectorFindsChangedFramesHoldsAndForgets()
    {
        // A cell changes when it differs from the previous grid by more than 12, and a frame is
        // motion when more than a quarter of its cells changed. The hold times are checked further
        // down.
        var motion = new MotionDetector(threshold: 12, changedRatio: 0.25f, onHoldMs: 5_000, offHoldMs: 60_000);
        byte[] still = new byte[8], moved = new byte[8];
        moved[0] = moved[1] = 13; // 2 of 8 cells: exactly the ratio, not above it
        motion.Submit(still, 0);
        motion.Submit(moved, 1_000);
        Assert.Null(motion.LastMotionMs());
        moved[2] = 100;
        motion.Submit(moved, 2_000);  // against the previous grid only one cell changed
        Assert.Null(motion.LastMotionMs());
        // Against the last grid three cells now differ (by 13, 13 and 100); 3 of 8 is above the
        // ratio, so 3_000 is a motion frame.
        motion.Submit(still, 3_000);
        Assert.Equal(3_000, motion.LastMotionMs());
        Assert.True(motion.HadMotionBetween(8_000, 9_000));   // held for 5 s after the last moving frame
        Assert.False(motion.HadMotionBetween(8_001, 9_000));
        Assert.False(motion.HadMotionBetween(0, 2_999));

        motion.Submit(still, 68_001);                        // ended more than a minute ago: forgotten
        // The motion ended at 3_000 + 5_000 = 8_000, and 68_001 is 60_001 ms later, past
        // offHoldMs, so no range reports it any more.
        Assert.False(motion.HadMotionBetween(0, 70_000));
    }

    [Fact]
    public void LumaGridAveragesEachCellOverEveryStepthPixel()
    {
        byte[] luma = [10, 99, 30, 99, 50, 99, 70, 99];   // one row of 8, two cells
        // Every second pixel is read, skipping the 99s: the first cell averages 10 and 30 to 20,
        // the second 50 and 70 to 60.
        Assert.Equal([20, 60], MotionDetector.LumaGrid(luma, 8, 1, 8, 2, 1, 2).Select(b => (int)b));
    }

    [Fact]
    public void FrameProcessorThrottlesEachStageOnItsOwn()
    {
        var preview = new PreviewSink();
        var pushed = new List<int>();
        preview.Attach((_, w, _, _) => pushed.Add(w));
        var frames = new FrameProcessor(new MjpegFrameBus(), preview);
        // 32x24 frames at 4 bytes per pixel, matching the 32 * 4 stride passed below; only the
        // frame at 340 is bright, so only it differs from the earlier motion grid.
        byte[] moving = new byte[32 * 24 * 4], dark = new byte[32 * 24 * 4];
        Array.Fill(moving, (byte)255);
        foreach (long t in new long[] { 0, 50, 66, 340 })
            frames.OnFrame(t == 340 ? moving : dark, 32, 24, 32 * 4, T0 + t);
        Assert.Equal(3, pushed.Count);                              // 0, 66 and 340; 50 is too soon
        Assert.Equal(T0 + 340, frames.Motion.LastMotionMs());       // motion ran at 0 and 340, not at 66
        // Detaching the preview stops pushes, even for a frame well past the throttle.
        preview.Attach(null);
        frames.OnFrame(dark, 32, 24, 32 * 4, T0 + 1_000);
        Assert.Equal(3, pushed.Count);
    }
}
