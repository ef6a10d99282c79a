using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace RenneLix.Viewer;

/// <summary>Reads the JPEG frames of a multipart MJPEG stream (each part with a Content-Length).</summary>
public static class MjpegReader
{
    public static async IAsyncEnumerable<byte[]> FramesAsync(Stream stream, [EnumeratorCancellation] CancellationToken ct)
    {
        while (true)
        {
            int length = -1;
            string? line;
            while ((line = await ReadLineAsync(stream, ct)) != null)
            {
                if (line.Length == 0 && length >= 0) break;
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
            }
            if (line == null) yield break;
            var jpeg = new byte[length];
            await stream.ReadExactlyAsync(jpeg, ct);
            yield return jpeg;
        }
    }

    /// <summary>One line without its CRLF; null at the end of the stream.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one, ct) == 1)
        {
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
        return line.Length > 0 ? line.ToString() : null;
    }
}
