/*
 * Holds the camera's recording choices as enums, and turns each choice into the numbers the
 * recorder, the archive estimate and the settings sheet use. In every switch the discard arm
 * returns the value of the record's default (S60, Hd, F15, Balanced, G20), so a default or
 * unlisted value still gets a sensible number.
 */
namespace RenneLix.Data;

/// <summary>The camera's recording settings, as the settings sheet edits them.</summary>
public sealed record CameraSettings(
    string Name,
    SegmentLength Segment = SegmentLength.S60,
    VideoQuality Quality = VideoQuality.Hd,
    FrameRate Fps = FrameRate.F15,
    BitrateMode BitrateMode = BitrateMode.Balanced,
    ArchiveSize Archive = ArchiveSize.G20,
    MotionMode MotionMode = MotionMode.Smart,
    bool AudioOn = false,
    LensChoice Lens = LensChoice.Front);

/// <summary>The choices the settings offer and what each one means in numbers.</summary>
public static class CameraSettingsWire
{
    /// <summary>
    /// Each array lists its enum's values in value order, which here is declaration order, so the
    /// sheet offers them smallest first.
    /// </summary>
    public static readonly SegmentLength[] Segments = Enum.GetValues<SegmentLength>();
    public static readonly VideoQuality[] Qualities = Enum.GetValues<VideoQuality>();
    public static readonly FrameRate[] FpsChoices = Enum.GetValues<FrameRate>();
    public static readonly BitrateMode[] BitrateModes = Enum.GetValues<BitrateMode>();
    public static readonly ArchiveSize[] Archives = Enum.GetValues<ArchiveSize>();
    public static readonly MotionMode[] MotionModes = Enum.GetValues<MotionMode>();

    public static int Seconds(SegmentLength segment) => segment switch
    {
        SegmentLength.S30 => 30,
        SegmentLength.S120 => 120,
        SegmentLength.S300 => 300,
        _ => 60,
    };

    public static int Fps(FrameRate rate) => rate switch
    {
        FrameRate.F10 => 10,
        FrameRate.F24 => 24,
        FrameRate.F30 => 30,
        _ => 15,
    };

    public static int Gib(ArchiveSize archive) => archive switch
    {
        ArchiveSize.G5 => 5,
        ArchiveSize.G10 => 10,
        ArchiveSize.G50 => 50,
        ArchiveSize.G100 => 100,
        _ => 20,
    };

    public static (int Width, int Height) Resolution(VideoQuality quality) => quality switch
    {
        VideoQuality.Sd => (640, 480),
        VideoQuality.Fhd => (1920, 1080),
        _ => (1280, 720),
    };

    /// <summary>
    /// Bits per second: the quality's rate at 30 fps, scaled by the frame rate and the compression
    /// mode (Eco 0.6×, Quality 1.5×).
    /// </summary>
    public static int TargetBitrate(VideoQuality quality, FrameRate fps, BitrateMode mode)
    {
        // The base rate is for 30 fps and is scaled linearly below, so halving the frame rate
        // halves the bitrate.
        double at30 = quality switch
        {
            VideoQuality.Sd => 1_000_000,
            VideoQuality.Fhd => 5_000_000,
            _ => 2_500_000,
        };
        double factor = mode switch
        {
            BitrateMode.Eco => 0.6,
            BitrateMode.Quality => 1.5,
            _ => 1.0,
        };
        // Fhd at F30 with Quality gives 5,000,000 × 30 / 30 × 1.5 = 7,500,000, the largest result,
        // well within int. Hd at F15 with Balanced gives 2,500,000 × 15 / 30 = 1,250,000. The cast
        // drops any fraction.
        return (int)(at30 * Fps(fps) / 30 * factor);
    }

    public static int TargetBitrate(CameraSettings s) => TargetBitrate(s.Quality, s.Fps, s.BitrateMode);
}
