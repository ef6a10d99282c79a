using System;

namespace RenneLix.Platform {
    // The preview tap. A consumer attaches a callback; the FrameProcessor pushes raw BGRA frames to it
    // at ≤15 fps while one is attached. The callback is a single volatile field, so the push path
    // holds no lock.
    public sealed class PreviewSink {
        /// <summary>
        /// Attaching null stops the pushes; the field is read once per push, so a concurrent swap
        /// is harmless.
        /// </summary>
        private volatile Action<byte[], int, int, int>? _frame;
        public bool Wanted => _frame != null;
        public void Attach(Action<byte[], int, int, int>? frame) => _frame = frame;
        /// <summary>
        /// Runs on the frame thread and receives the caller's buffer directly.
        /// </summary>
        internal void Push(byte[] bgra, int width, int height, int stride) => _frame?.Invoke(bgra, width, height, stride);
    }
}
