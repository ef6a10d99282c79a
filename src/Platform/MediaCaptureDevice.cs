/*
 * Wraps one Windows MediaCapture session for a camera. Opening picks a device, initializes it for
 * exclusive CPU-memory capture, chooses a record format, then starts a BGRA frame reader whose
 * frames go to a FrameProcessor for preview and motion state. Start, rebind and stop all run under
 * one semaphore so open and close never interleave, and rebind closes before reopening. Segment
 * recording reuses the open capture and the last config to write low-lag MP4 files. Each file
 * comes back as a handle whose stop also finishes the recording. Capture failures are logged and
 * passed to the constructor's callback.
 */
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Garvora.Core.Support;
using RenneLix.Data;
using RenneLix.Recorder;
using IOPath = System.IO.Path;
using Buffer = Windows.Storage.Streams.Buffer;

namespace RenneLix.Platform;

/// <summary>
/// Windows backend: a single MediaCapture with one BGRA frame reader that
/// feeds preview and motion detection, plus low-lag MP4 segment recording
/// on the same capture session.
/// </summary>
public sealed class MediaCaptureDevice : ICameraDevice, System.IAsyncDisposable
{
    private readonly FrameProcessor _frames;
    private readonly ICoreLog       _log;
    private readonly Action<string> _onFailed;
    private MediaCapture?         _capture;
    private MediaFrameReader?     _reader;
    private CaptureConfig         _config = null!;
    private bool                  _audio;
    /// <summary>
    /// One-slot semaphore around OpenAsync and CloseAsync; those are the only methods that assign
    /// _capture and _reader, so both fields change only while it is held.
    /// </summary>
    private readonly SemaphoreSlim  _gate = new(1, 1);
    /// <summary>
    /// Refreshed on every open, so it stays empty until the first successful enumeration.
    /// </summary>
    private IReadOnlyList<CameraDeviceInfo> _devices = Array.Empty<CameraDeviceInfo>();

    public MediaCaptureDevice(MjpegFrameBus bus, PreviewSink preview, ICoreLog log,
        Action<string> onFailed)
    {
        _frames   = new FrameProcessor(bus, preview);
        _log      = log;
        _onFailed = onFailed;
    }

    /// <summary>
    /// True only while a frame reader started successfully; a capture can be open and able to
    /// record with no reader.
    /// </summary>
    public bool LiveAvailable   => _reader is not null;
    public bool MotionAvailable => _frames.Flowing;
    public long?    LastMotionMs => _frames.Motion.LastMotionMs();
    public bool HadMotionBetween(long fromMs, long toMs) => _frames.Motion.HadMotionBetween(fromMs, toMs);

    public IReadOnlyList<CameraDeviceInfo> Devices() => _devices;

    public async Task StartAsync(CaptureConfig config, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await OpenAsync(config, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RebindAsync(CaptureConfig config, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await CloseAsync();
            await OpenAsync(config, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        // Waits without a token so that disposal always reaches CloseAsync.
        await _gate.WaitAsync();
        try
        {
            await CloseAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public static async Task<IReadOnlyList<CameraDeviceInfo>> ListAsync()
    {
        var all = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        return all.Where(d => d.IsEnabled)
                  .Select(d => new CameraDeviceInfo(d.Id, d.Name, LensOf(d)))
                  .ToList();
    }

    private static LensChoice LensOf(DeviceInformation d) =>
        d.EnclosureLocation?.Panel switch
        {
            Windows.Devices.Enumeration.Panel.Front => LensChoice.Front,
            Windows.Devices.Enumeration.Panel.Back  => LensChoice.Back,
            _                                       => LensChoice.External,
        };

    /// <summary>
    /// Order of preference: an exact id match when the config names one, then the first device with
    /// the configured lens, then the first device at all. Returns null only for an empty list.
    /// Example: an unknown id with Lens Back against [Front, External] falls through both filters
    /// and picks the Front device.
    /// </summary>
    internal static CameraDeviceInfo? Pick(IReadOnlyList<CameraDeviceInfo> devices, CaptureConfig c)
    {
        return devices.FirstOrDefault(d => c.DeviceId is not null && d.Id == c.DeviceId)
            ?? devices.FirstOrDefault(d => d.Lens == c.Lens)
            ?? devices.FirstOrDefault();
    }

    private async Task OpenAsync(CaptureConfig config, CancellationToken ct)
    {
        _devices = await ListAsync();
        // A null pick means no enabled video capture device was found; the exception is keyed by
        // the configured id or, without one, by the lens name.
        var info = Pick(_devices, config)
            ?? throw new CameraException(config.DeviceId ?? config.Lens.ToString(),
                $"Garvora — a camera is not available on this platform.");

        var capture = new MediaCapture();
        var settings = new MediaCaptureInitializationSettings
        {
            VideoDeviceId     = info.Id,
            MediaCategory     = MediaCategory.Other,
            MemoryPreference  = MediaCaptureMemoryPreference.Cpu,
            StreamingCaptureMode = config.CaptureAudio
                ? StreamingCaptureMode.AudioAndVideo
                : StreamingCaptureMode.Video,
            SharingMode       = MediaCaptureSharingMode.ExclusiveControl,
        };
        try
        {
            await capture.InitializeAsync(settings);

            // Attached only after InitializeAsync succeeds, so a capture that fails to initialize
            // never reports through the failure callback.
            capture.Failed += OnCaptureFailed;

            await ApplyFormatAsync(capture, config);
        }
        catch
        {
            // The device was opened for exclusive control; release it so a retry can open it.
            capture.Dispose();
            throw;
        }

        // State is assigned only after initialization and format selection succeed. If either
        // throws, _capture stays null and the new capture is disposed above.
        _config   = config;
        _audio    = config.CaptureAudio;
        _capture  = capture;
        // The reader opens after _capture is set. If it returns null, the session stays open for
        // recording, and only live frames and motion are off.
        _reader   = await OpenReaderAsync(capture);
    }

    /// <summary>
    /// Picks the record format closest to the configured resolution, then the
    /// lowest frame rate that still reaches the configured one.
    /// </summary>
    private static async Task ApplyFormatAsync(MediaCapture capture, CaptureConfig config)
    {
        // Frame rates are compared as doubles from Rate, against the wanted rate from the config.
        var (w, h) = CameraSettingsWire.Resolution(config.Quality);
        var want   = CameraSettingsWire.Fps(config.Fps);
        var candidates = capture.VideoDeviceController
            .GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord)
            .OfType<VideoEncodingProperties>()
            .Where(p => p.Width > 0 && p.Height > 0)
            .ToList();
        // With no usable record formats, the device keeps its default format.
        if (candidates.Count == 0)
        {
            return;
        }
        // Area difference uses long to avoid int overflow. Among equal areas, rates at or above
        // the target rank first, nearest first, and lower rates follow offset by 1000. Example,
        // want 30: 30 fps scores 0, 60 fps scores 30, 15 fps scores 1015. The +0.5 lets 29.97
        // count as reaching 30, scoring -0.03.
        var best = candidates
            .OrderBy(p => Math.Abs((long)p.Width * p.Height - (long)w * h))
            .ThenBy(p => Rate(p) + 0.5 >= want ? Rate(p) - want : 1000 + want - Rate(p))
            .First();
        await capture.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.VideoRecord, best);
    }

    private async Task<MediaFrameReader?> OpenReaderAsync(MediaCapture capture)
    {
        // Only color sources qualify; the record stream is preferred, then preview, then any
        // other, so analysed frames match the recorded format where possible.
        var source = capture.FrameSources.Values
            .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            .OrderBy(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord ? 0
                        : s.Info.MediaStreamType == MediaStreamType.VideoPreview ? 1 : 2)
            .FirstOrDefault();
        if (source is null)
        {
            return null;
        }

        try
        {
            var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            // Realtime mode lets the reader drop frames the handler has not kept up with, so the
            // handler works on recent frames.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrameArrived;
            var status = await reader.StartAsync();
            if (status == MediaFrameReaderStartStatus.Success)
            {
                return reader;
            }
            _log.Warn("capture", "кадры не пошли: " + status, null);
            // On a failed start the handler is detached and the reader disposed, so only a running
            // reader is ever kept.
            reader.FrameArrived -= OnFrameArrived;
            reader.Dispose();
        }
        catch (Exception ex)
        {
            _log.Warn("capture", "кадры: " + ex.Message, null);
        }
        return null;
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            // The frame may be null when none is ready; it is disposed when the handler exits.
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                return;
            }
            // Conversion happens only for non-BGRA8 input; only the converted copy is disposed
            // here, while the original bitmap belongs to the frame.
            using var converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? null
                : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);
            var bgra = converted ?? bitmap;
            var (bytes, stride) = Bytes(bgra);
            // Timestamp is wall-clock milliseconds at arrival, the time base used by motion
            // queries such as HadMotionBetween.
            _frames.OnFrame(bytes, bgra.PixelWidth, bgra.PixelHeight, stride,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception)
        {
        }
    }

    internal static (byte[], int) Bytes(SoftwareBitmap bmp)
    {
        // Assumes 4 bytes per pixel and no row padding. Example: 1280x720 gives stride 5120 and a
        // 3,686,400-byte buffer.
        int stride = bmp.PixelWidth * 4;
        var buffer = new Buffer((uint)(stride * bmp.PixelHeight));
        bmp.CopyToBuffer(buffer);
        var bytes = new byte[(int)buffer.Length];
        using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
        {
            reader.ReadBytes(bytes);
        }
        return (bytes, stride);
    }

    public async Task<ISegmentRecording> StartSegmentAsync(string file, bool audio, CancellationToken ct)
    {
        // Requires an open session; the config read next is the one stored by the last successful
        // open.
        var capture = _capture ?? throw new InvalidOperationException("Camera not started");
        var config  = _config;
        var folder  = await StorageFolder.GetFolderFromPathAsync(IOPath.GetDirectoryName(file));
        // An existing file with the same name is replaced.
        var target  = await folder.CreateFileAsync(IOPath.GetFileName(file), CreationCollisionOption.ReplaceExisting);
        // Audio is recorded only when both the caller asks for it and the session was opened with
        // audio capture.
        var profile = Profile(config, audio && _audio);
        var recording = await capture.PrepareLowLagRecordToStorageFileAsync(profile, target);
        await recording.StartAsync();
        return new Segment(recording);
    }

    internal static MediaEncodingProfile Profile(CaptureConfig config, bool audio)
    {
        // The preset only seeds the MP4 profile; width, height, bitrate and frame rate are then
        // overwritten from the config. Sd maps to VGA, Fhd to 1080p, and anything else to 720p.
        var quality = config.Quality switch
        {
            VideoQuality.Sd   => VideoEncodingQuality.Vga,
            VideoQuality.Fhd  => VideoEncodingQuality.HD1080p,
            _                 => VideoEncodingQuality.HD720p,
        };
        var profile = MediaEncodingProfile.CreateMp4(quality);
        var (w, h) = CameraSettingsWire.Resolution(config.Quality);
        profile.Video.Width  = (uint)w;
        profile.Video.Height = (uint)h;
        profile.Video.Bitrate = (uint)config.TargetBitrate;
        profile.Video.FrameRate.Numerator   = (uint)CameraSettingsWire.Fps(config.Fps);
        profile.Video.FrameRate.Denominator = 1;
        // AAC at 48 kHz, mono, 64 kbps; a null audio entry gives a video-only MP4.
        profile.Audio = audio
            ? AudioEncodingProperties.CreateAac(48000, 1, 64000)
            : null;
        return profile;
    }

    private async Task CloseAsync()
    {
        // _reader is cleared before awaiting the stop, so LiveAvailable turns false at once. The
        // handler is detached before stopping, so no frame reaches the processor during shutdown.
        var reader = _reader;
        _reader = null;
        if (reader is not null)
        {
            reader.FrameArrived -= OnFrameArrived;
            try
            {
                await reader.StopAsync();
            }
            catch (Exception)
            {
            }
            reader.Dispose();
        }
        // Frame state is reset even when no reader existed, so motion and preview state never
        // outlive a session.
        _frames.Reset();
        _capture?.Dispose();
        _capture = null;
    }

    private void OnCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs e)
    {
        // The failure code is logged as eight hex digits alongside the message.
        _log.Warn("capture", $"MediaCapture.Failed 0x{e.Code:X8} {e.Message}", null);
        _onFailed(e.Message);
    }

    /// <summary>
    /// A zero denominator yields 0, which ApplyFormatAsync ranks below any wanted rate.
    /// </summary>
    internal static double Rate(VideoEncodingProperties p) =>
        p.FrameRate.Denominator != 0
            ? (double)p.FrameRate.Numerator / p.FrameRate.Denominator
            : 0d;

    private sealed class Segment : ISegmentRecording
    {
        private readonly LowLagMediaRecording _recording;

        public Segment(LowLagMediaRecording rec)
        {
            _recording = rec;
        }

        public async Task StopAsync()
        {
            try
            {
                await _recording.StopAsync();
            }
            finally
            {
                // FinishAsync runs even if StopAsync throws, so the recording is always released;
                // the stop exception still propagates to the caller.
                await _recording.FinishAsync();
            }
        }
    }
}
