/*
 * Checks RenneLix's app-level behaviour with xunit facts: every string key has a text and
 * formatted strings fill their placeholders, the model picks a screen from mode, sign-in, pairing,
 * camera permission, repair and camera selection, and mode and settings persist to a new host on
 * the same data directory. It also checks the archive-hour estimate, byte and age formatting, and
 * half-resolution luma sampling. Each fact builds its own data, and hosts are disposed through
 * using.
 */
using RenneLix.Data;
using RenneLix.Platform;
using RenneLix.Strings;
using RenneLix.Ui;

namespace RenneLix.Tests;

public class AppTests
{
    [Fact]
    public void EveryKeyHasATextAndFormattedOnesFillTheirPlaceholders()
    {
        // A key whose lookup returns the key unchanged counts as having no text, so every key must
        // resolve to something else.
        Assert.All(CameraStrings.AllKeys, key => Assert.NotEqual(key, CameraStrings.Table.Get(key)));
        Assert.Equal("1 GB von 5 GB belegt", CameraStrings.StorageUsage("1 GB", "5 GB"));
    }

    [Fact]
    public void ScreenFollowsModeSignInPairingPermissionAndSelection()
    {
        using CameraHost host = TestHost.Create();
        CameraAppModel m = host.Model;
        // With no mode chosen yet, the mode picker shows, whatever the camera permission.
        Assert.Equal(CameraScreenKind.ModePicker, m.Screen(host.CameraGranted));
        m.SetMode(AppMode.Camera);
        // The steps run in order: sign-in skipped leads to pairing, pairing skipped leads to the
        // camera, a denied permission gives the permission screen, and RepairBridge forces the
        // repair screen until CancelRepair.
        Assert.Equal(CameraScreenKind.SignIn, m.Screen(true));
        m.SkipSignIn();
        Assert.Equal(CameraScreenKind.Pair, m.Screen(true));
        m.SkipPairing();
        Assert.Equal(CameraScreenKind.Camera, m.Screen(host.CameraGranted));
        Assert.Equal(CameraScreenKind.Permission, m.Screen(false));
        m.RepairBridge();
        Assert.Equal(CameraScreenKind.Repair, m.Screen(true));
        m.CancelRepair();

        // A viewer needs a bridge whether or not pairing was skipped.
        m.SetMode(AppMode.Viewer);
        Assert.Equal(CameraScreenKind.Pair, m.Screen(true));
        m.OpenSignIn();
        Assert.Equal(CameraScreenKind.SignIn, m.Screen(true));
        m.SignInCompleted();
        // The bridge is stored through the first host's prefs. A second host is then built over
        // the same data directory so that its model starts with that bridge.
        host.Prefs.Bridge = new BridgeConfig("bridge", 9101, "AA", "token");
        using CameraHost paired = new(host.Prefs.DataDir, true, TestHost.Log);
        paired.Model.SignInCompleted();
        // With sign-in completed and a bridge stored, a viewer lands on the camera list. Selecting
        // a camera switches it to that camera's detail.
        Assert.Equal(CameraScreenKind.ViewerList, paired.Model.Screen(true));
        paired.Model.SelectedCamera.Value = new CameraDto("cam", null, true, 0, "secure");
        Assert.Equal(CameraScreenKind.ViewerDetail, paired.Model.Screen(true));
    }

    [Fact]
    public void ModeSettingsAndChoicesSurviveANewHost()
    {
        string dir = TestHost.NewDataDir();
        string cameraId;
        // The first host is disposed at the end of this block, before the second host opens the
        // same directory.
        using (CameraHost host = TestHost.Create(dir))
        {
            host.Model.SetMode(AppMode.Camera);
            host.Model.SkipSignIn();
            host.Model.SetQuality(VideoQuality.Fhd);
            host.Model.SetMotionMode(MotionMode.Only);
            // The padded name comes back as "Hof" in the settings checked below, so the name is
            // trimmed on the way in.
            host.Model.SetName("  Hof  ");
            // The device id passed with the lens is persisted too and is read back as
            // Prefs.DeviceId.
            host.Model.SetLens(LensChoice.Back, "dev-1");
            host.Model.SetRecording(true);
            cameraId = host.Prefs.CameraId;
        }
        using var again = new CameraHost(dir, true, TestHost.Log);
        Assert.Equal(AppMode.Camera, again.Model.Mode.Value);
        Assert.True(again.Model.SignInSkipped.Value);
        Assert.Equal(new CameraSettings("Hof", Quality: VideoQuality.Fhd, MotionMode: MotionMode.Only, Lens: LensChoice.Back),
            again.Model.Settings.Value);
        Assert.Equal("dev-1", again.Prefs.DeviceId);
        Assert.True(again.Runtime.RecordingRequested.Value);
        Assert.Equal(cameraId, again.Prefs.CameraId);
    }

    /// <summary>
    /// The expected values are the computed hours rounded to the nearest hour: 38.2 gives 38 and
    /// 59.65 gives 60.
    /// </summary>
    [Fact]
    public void ArchiveEstimateDividesTheArchiveByTheBitrate()
    {
        // 20 GiB at HD 15 fps balanced (1.25 Mbit/s): 171798691840 bits / 1250000 / 3600 = 38.2 h.
        Assert.Equal(38, Formats.EstimatedArchiveHours(new CameraSettings("c")));
        // Eco at SD 10 fps: 200 kbit/s over 5 GiB = 59.65 h.
        Assert.Equal(60, Formats.EstimatedArchiveHours(new CameraSettings("c", Quality: VideoQuality.Sd, Fps: FrameRate.F10,
            BitrateMode: BitrateMode.Eco, Archive: ArchiveSize.G5)));
    }

    [Fact]
    public void FormatsShowBytesAndAges()
    {
        Assert.Equal("512 B", Formats.Bytes(512));
        // 1536 × 1024 × 1024 bytes shows as 1.5 GB, so the units step by 1024.
        Assert.Equal("1.5 GB", Formats.Bytes(1536L * 1024 * 1024));
        string Ago(long ms) => Formats.Ago(ms, "now", s => s + "s", m => m + "m", h => h + "h");
        // 4 999 ms still reads as now. 59 999 ms gives 59s, cut down rather than rounded up to a
        // minute.
        Assert.Equal(["now", "59s", "2m", "3h"], new[] { Ago(4_999), Ago(59_999), Ago(120_000), Ago(3 * 3_600_000 + 1) });
    }

    [Fact]
    public void LumaHalfSamplesEveryOtherPixelWithBt601Weights()
    {
        // 3×2 BGRA: white, red, (dropped); row 1 dropped. Stride has 4 bytes of padding.
        byte[] bgra =
        [
            255, 255, 255, 255, 0, 0, 255, 255, 9, 9, 9, 255, 0, 0, 0, 0,
            1, 1, 1, 255, 1, 1, 1, 255, 1, 1, 1, 255, 0, 0, 0, 0,
        ];
        (byte[] luma, int w, int h) = FrameProcessor.LumaHalf(bgra, 3, 2, 16);
        // Halving 3×2 gives 1×1, so the odd last column and the second row are dropped. The one
        // sample is the white pixel at the top left.
        Assert.Equal((1, 1), (w, h));
        Assert.Equal(255, luma[0]);

        (luma, _, _) = FrameProcessor.LumaHalf(new byte[4 * 4 * 2].Select((_, i) => i % 4 == 2 ? (byte)255 : (byte)0).ToArray(), 4, 2, 16);
        // Every pixel here is pure red (byte 2 of BGRA), and the stride of 16 has no padding. Each
        // of the two samples is 255 × 77 >> 8 = 76, which pins the red weight at 77/256 with a
        // right shift.
        Assert.Equal([(byte)(255 * 77 >> 8), (byte)(255 * 77 >> 8)], luma);
    }
}
