using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenneLix.Recorder;

namespace RenneLix.Platform {
    // What happens to every BGRA frame on its way out: motion analysis at ~3 fps, JPEG publishing while
    // an MJPEG viewer is waiting, and the low-rate preview publish (raw BGRA at ~15 fps).
    public sealed class FrameProcessor {
        public const long MotionEveryMs = 333;                                            // ~3 fps
        public const long MjpegEveryMs = 140;                                             // ~7 fps cap
        public const long PreviewEveryMs = 66;                                            // ~15 fps cap
        public const int MjpegWidth = 640, MjpegHeight = 480;                            // VGA
        public const int JpegQuality = 60;

        private readonly MjpegFrameBus _bus;
        private readonly PreviewSink _preview;
        /// <summary>
        /// Threshold, changed ratio and hold times are passed as given; the on and off holds are in
        /// milliseconds, five seconds and ten minutes.
        /// </summary>
        private readonly MotionDetector _motion = new(threshold: 12, changedRatio: 0.02f, onHoldMs: 5000, offHoldMs: 600000);
        private long _lastMotion, _lastJpeg, _lastPreview;
        private volatile bool _gotFrames;                                                // set on the first frame — `enabled` isn't enough to know it's flowing

        public FrameProcessor(MjpegFrameBus bus, PreviewSink preview) { _bus = bus; _preview = preview; }

        public MotionDetector Motion => _motion;
        public bool Flowing => _gotFrames;

        public void Reset() { _gotFrames = false; _bus.Clear(); }

        public void OnFrame(byte[] bgra, int width, int height, int stride, long nowMs) {
            // Set before any throttling so Flowing turns true on the very first frame.
            _gotFrames = true;
            // Each stage keeps its own timestamp, so throttling one never delays another.
            if (nowMs - _lastMotion >= MotionEveryMs) {
                _lastMotion = nowMs;
                (byte[] half, int hw, int hh) = LumaHalf(bgra, width, height, stride);
                // The half-size luma is passed with its width as stride, since LumaHalf packs rows
                // without padding.
                _motion.Submit(MotionDetector.LumaGrid(half, hw, hh, hw, 16, 12, 2), nowMs);
            }
            // Encoding only runs while a viewer is connected; a failed encode drops that frame
            // instead of breaking the frame path.
            if (_bus.ViewerCount > 0 && nowMs - _lastJpeg >= MjpegEveryMs) {
                _lastJpeg = nowMs;
                try { _bus.Publish(Jpeg(bgra, width, height, stride, MjpegWidth, MjpegHeight, JpegQuality)); } catch (Exception) { }
            }
            if (_preview.Wanted && nowMs - _lastPreview >= PreviewEveryMs) {
                _lastPreview = nowMs;
                _preview.Push(bgra, width, height, stride);
            }
        }

        // Half-size BT.601 luma (cheap, enough for motion detection).
        internal static (byte[] luma, int w, int h) LumaHalf(byte[] bgra, int width, int height, int stride) {
            // At least 1×1 so a one-pixel-wide or tall frame still yields a grid; odd last columns
            // and rows are dropped.
            int w = Math.Max(1, width / 2), h = Math.Max(1, height / 2);
            var luma = new byte[w * h];
            for (int y = 0; y < h; y++) {
                int srcRow = y * 2 * stride;
                for (int x = 0; x < w; x++) {
                    int p = srcRow + x * 2 * 4;                                          // BGRA, sample the top-left of each 2×2 block
                    // Integer weights 29, 150 and 77 sum to 256, so the shift by 8 keeps white at
                    // 255.
                    luma[y * w + x] = (byte)((bgra[p] * 29 + bgra[p + 1] * 150 + bgra[p + 2] * 77) >> 8);
                }
            }
            return (luma, w, h);
        }

        // JPEG via WPF's JpegBitmapEncoder, scaled down to fit maxW × maxH.
        public static byte[] Jpeg(byte[] bgra, int width, int height, int stride, int maxW, int maxH, int quality) {
            BitmapSource src = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, stride);
            // Only ever shrinks: for 1920×1080 into 640×480 the scale is min(0.333, 0.444) =
            // 0.333, giving 640×360.
            double scale = Math.Min(1.0, Math.Min((double)maxW / width, (double)maxH / height));
            if (scale < 1.0) src = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
    }
}
