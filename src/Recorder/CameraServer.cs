/*
 * Serves the bridge over raw TCP, one request per connection: an accept loop hands each client to
 * its own task, which reads the request head, splits path from query, dispatches on the path and
 * writes a single response marked Connection: close. Start must run before Port means anything,
 * and Dispose cancels the one shared token that ends the accept loop, every live stream and every
 * pending write.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Garvora.Core.Support;
using RenneLix.Clips;
using RenneLix.Platform;

namespace RenneLix.Recorder;

/// <summary>
/// The camera's HTTP endpoint that the bridge pulls from: <c>/live</c> (multipart MJPEG from the bus),
/// <c>/segments</c> (the finished segments as JSON) and <c>/clip?from=&amp;to=</c> (the range cut from
/// the segments). A plain <see cref="TcpListener"/>, so no URL reservation is needed.
/// </summary>
public sealed class CameraServer : IDisposable
{
    private const string Boundary = "frame";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly MjpegFrameBus _bus;
    private readonly string _segmentsDir;
    private readonly ICoreLog _log;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public CameraServer(MjpegFrameBus bus, string segmentsDir, int port, ICoreLog log)
    {
        _bus = bus;
        _segmentsDir = segmentsDir;
        _log = log;
        // A port of 0 lets the system pick one; Start reads the real number back into Port.
        _listener = new TcpListener(IPAddress.Any, port);
    }

    /// <summary>The port listened on, once started.</summary>
    public int Port { get; private set; }

    public void Start()
    {
        _listener.Start();
        // Read only after Start, because before that a requested port of 0 is still 0.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _log.Info("server", "camera endpoint on port " + Port);
        // Not awaited: the loop runs until Dispose cancels the token or stops the listener.
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or a stopped listener shows up as one of these exceptions and simply
            // ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            // Not awaited, so one long /live stream never holds up new connections; each
            // ServeAsync owns and disposes its client.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string? target = await ReadRequestTargetAsync(stream);
                if (target == null) return;
                // "/clip?from=1000&to=5000" splits into path "/clip" and query
                // "from=1000&to=5000"; without a '?' the query is empty.
                int q = target.IndexOf('?');
                string path = q < 0 ? target : target[..q];
                Dictionary<string, string> query = Query(q < 0 ? "" : target[(q + 1)..]);
                switch (path)
                {
                    case "/live": await LiveAsync(stream); break;
                    // Only finished segments are listed, so the file still being written is left
                    // out.
                    case "/segments":
                        await RespondAsync(stream, "200 OK", "application/json",
                            JsonSerializer.SerializeToUtf8Bytes(SegmentFile.List(_segmentsDir).Where(f => f.Finished), Json));
                        break;
                    case "/clip": await ClipAsync(stream, query); break;
                    default: await RespondAsync(stream, "404 Not Found", "text/plain", "not found"u8.ToArray()); break;
                }
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    private async Task LiveAsync(NetworkStream stream)
    {
        using MjpegFrameBus.Reader reader = _bus.Attach();
        // The header carries no Content-Length; each part states its own, and the stream runs
        // until the client goes away or the token is cancelled.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary={Boundary}\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"), _stop.Token);
        while (true)
        {
            byte[] jpeg = await reader.NextAsync(_stop.Token);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n"), _stop.Token);
            await stream.WriteAsync(jpeg, _stop.Token);
            // The CRLF ends a frame's body before the next boundary line.
            await stream.WriteAsync("\r\n"u8.ToArray(), _stop.Token);
        }
    }

    private async Task ClipAsync(NetworkStream stream, Dictionary<string, string> query)
    {
        // A missing key yields null, which fails TryParse and gives 400; both values are in the
        // same milliseconds as the segments' start times.
        if (!long.TryParse(query.GetValueOrDefault("from"), out long from) || !long.TryParse(query.GetValueOrDefault("to"), out long to))
        {
            await RespondAsync(stream, "400 Bad Request", "text/plain", "from and to are needed"u8.ToArray());
            return;
        }
        // A segment starting at 1000 and lasting 60000, asked for from=31000 to=50000, yields one
        // part with offsets 30000 to 49000.
        IReadOnlyList<ClipPlan.Part> parts = ClipPlan.Plan(SegmentFile.List(_segmentsDir), from, to);
        if (parts.Count == 0)
        {
            await RespondAsync(stream, "404 Not Found", "text/plain", "no recording in that range"u8.ToArray());
            return;
        }
        // A fresh name per request keeps concurrent clip requests from sharing a file.
        string file = Path.Combine(Path.GetTempPath(), "rennelix-clip-" + Guid.NewGuid().ToString("N") + SegmentFile.Extension);
        try
        {
            bool cut;
            // IOException is let through to ServeAsync, which drops the connection without a
            // response; any other failure becomes a 500. Either way the finally removes the temp
            // file.
            try { cut = ClipCutter.Cut(_segmentsDir, parts, file); }
            catch (Exception e) when (e is not IOException)
            {
                _log.Warn("server", "clip cut failed", e);
                cut = false;
            }
            // The whole clip is read into memory so it can be sent with an exact Content-Length.
            if (cut) await RespondAsync(stream, "200 OK", "video/mp4", await File.ReadAllBytesAsync(file));
            else await RespondAsync(stream, "500 Internal Server Error", "text/plain", "clip could not be cut"u8.ToArray());
        }
        finally
        {
            File.Delete(file);
        }
    }

    private async Task RespondAsync(NetworkStream stream, string status, string type, byte[] body)
    {
        // Every response closes the connection, so a client makes one request per connection.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), _stop.Token);
        await stream.WriteAsync(body, _stop.Token);
    }

    /// <summary>The request target of a GET; the head is read up to its blank line (8 KB at most).</summary>
    private async Task<string?> ReadRequestTargetAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time stops exactly at the blank line; the head is capped at 8192
        // bytes, and past that only what was read is parsed.
        while (head.Count < 8192)
        {
            if (await stream.ReadAsync(one, _stop.Token) == 0) return null;
            head.Add(one[0]);
            int n = head.Count;
            if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
        }
        // "GET /live HTTP/1.1" splits into three words; any other method or shape gives null, and
        // ServeAsync then closes without answering.
        string[] line = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0].Split(' ');
        return line.Length == 3 && line[0] == "GET" ? line[1] : null;
    }

    /// <summary>
    /// "from=1&amp;x" becomes from → "1" and x → "", with both names and values percent-decoded.
    /// </summary>
    private static Dictionary<string, string> Query(string query) =>
        query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");

    public void Dispose()
    {
        // Cancelling first lets live streams and writes see the token; stopping the listener then
        // ends a pending accept.
        _stop.Cancel();
        _listener.Stop();
    }
}
