// Stand-in for the LAN bridge and the account API (the real ones are other programs): HTTPS with a
// self-signed certificate made at start, pairing by PIN with a rate limit, bearer tokens, camera
// registration by heartbeat, the camera list, and a camera's live stream, segments and clips relayed
// from the camera's own endpoint. The account API's bridge list is served over plain HTTP on a
// second port.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Bridge;

public sealed class BridgeServer : IAsyncDisposable
{
    /// <summary>Wrong PINs allowed within <see cref="PinWindow"/> before pairing answers 429.</summary>
    public const int MaxFailedPins = 3;
    public static readonly TimeSpan PinWindow = TimeSpan.FromMinutes(1);

    private readonly object _lock = new();
    private readonly HashSet<string> _tokens = new();
    private readonly Dictionary<string, Camera> _cameras = new();
    private readonly List<DateTimeOffset> _failedPins = new();
    private readonly HttpClient _relay = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly int _maxCameras;
    private readonly TimeSpan _onlineFor;
    private WebApplication _app = null!;

    private BridgeServer(string pin, int maxCameras, TimeSpan onlineFor)
    {
        Pin = pin;
        _maxCameras = maxCameras;
        _onlineFor = onlineFor;
    }

    public string Pin { get; }
    public string Fingerprint { get; private set; } = "";
    public int Port { get; private set; }
    public int AccountPort { get; private set; }

    /// <summary>Starts the bridge on <c>port</c> (HTTPS) and the account API on <c>accountPort</c>
    /// (HTTP), on every address; 0 picks free ports. A camera counts as online while its last
    /// heartbeat is younger than <c>onlineFor</c> (15 s by default).</summary>
    public static async Task<BridgeServer> StartAsync(int port, int accountPort, string pin, int maxCameras = 8,
        TimeSpan? onlineFor = null, bool quiet = true)
    {
        var bridge = new BridgeServer(pin, maxCameras, onlineFor ?? TimeSpan.FromSeconds(15));
        X509Certificate2 cert = SelfSigned();
        bridge.Fingerprint = string.Join(":", SHA256.HashData(cert.RawData).Select(b => b.ToString("X2")));
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        if (quiet) builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Any, port, l => l.UseHttps(cert));
            k.Listen(IPAddress.Any, accountPort);
        });
        WebApplication app = builder.Build();
        bridge.Map(app);
        await app.StartAsync();
        bridge._app = app;
        foreach (string address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses)
        {
            var uri = new Uri(address.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost"));
            if (uri.Scheme == "https") bridge.Port = uri.Port;
            else bridge.AccountPort = uri.Port;
        }
        return bridge;
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=RenneLix bridge stand-in", key, HashAlgorithmName.SHA256);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/pair", (PairRequest body, HttpContext ctx) => Secure(ctx, () => PairResult(body.Pin)));
        app.MapPost("/heartbeat", (Heartbeat body, HttpContext ctx) => Authorized(ctx, token => Results.Json(Register(token, body, ctx))));
        app.MapGet("/cameras", (HttpContext ctx) => Authorized(ctx, _ => Results.Json(List())));
        app.MapGet("/cameras/{id}/{what}", async (string id, string what, HttpContext ctx) =>
            what is not ("live" or "segments" or "clip") ? Results.NotFound()
            : Token(ctx) == null ? Secure(ctx, Results.Unauthorized)
            : await RelayAsync(id, what, ctx));
        app.MapGet("/bridges", (HttpContext ctx) =>
            ctx.Request.IsHttps || string.IsNullOrWhiteSpace(Bearer(ctx))
                ? Results.StatusCode(ctx.Request.IsHttps ? 404 : 401)
                : Results.Json(new[] { new { host = ctx.Request.Host.Host, port = Port, name = Environment.MachineName } }));
    }

    private static IResult Secure(HttpContext ctx, Func<IResult> handle) => ctx.Request.IsHttps ? handle() : Results.NotFound();

    private IResult Authorized(HttpContext ctx, Func<string, IResult> handle) =>
        Secure(ctx, () => Token(ctx) is { } token ? handle(token) : Results.Unauthorized());

    /// <summary>The request's bearer token when this bridge issued it, over HTTPS.</summary>
    private string? Token(HttpContext ctx)
    {
        string? token = Bearer(ctx);
        lock (_lock) return ctx.Request.IsHttps && token != null && _tokens.Contains(token) ? token : null;
    }

    private static string? Bearer(HttpContext ctx)
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
    }

    private IResult PairResult(string? pin)
    {
        lock (_lock)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            _failedPins.RemoveAll(t => now - t > PinWindow);
            if (_failedPins.Count >= MaxFailedPins) return Results.StatusCode(429);
            if (pin != Pin)
            {
                _failedPins.Add(now);
                return Results.Unauthorized();
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens.Add(token);
            return Results.Json(new { token });
        }
    }

    /// <summary>Registers or refreshes a camera: another token's camera id, or a new camera past the
    /// maximum, is refused with its status word.</summary>
    private object Register(string token, Heartbeat body, HttpContext ctx)
    {
        lock (_lock)
        {
            _cameras.TryGetValue(body.CameraId, out Camera? camera);
            if (camera != null && camera.Owner != token) return new { online = true, video = "owned_by_other_device" };
            if (camera == null && _cameras.Count >= _maxCameras) return new { online = true, video = "camera_limit" };
            IPAddress address = ctx.Connection.RemoteIpAddress ?? IPAddress.Loopback;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            _cameras[body.CameraId] = new Camera(token, body.Name, address, body.Port, DateTimeOffset.UtcNow);
            return new { online = true, video = "secure" };
        }
    }

    private object[] List()
    {
        lock (_lock)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return _cameras.Select(c =>
            {
                long age = (long)(now - c.Value.LastSeen).TotalMilliseconds;
                return (object)new { cameraId = c.Key, name = c.Value.Name, online = age < _onlineFor.TotalMilliseconds, lastSeenMs = age, video = "secure" };
            }).ToArray();
        }
    }

    /// <summary>Streams the camera's own answer through, headers as they come.</summary>
    private async Task<IResult> RelayAsync(string id, string what, HttpContext ctx)
    {
        Camera? camera;
        lock (_lock) _cameras.TryGetValue(id, out camera);
        if (camera == null) return Results.NotFound();
        var target = new UriBuilder("http", camera.Address.ToString(), camera.Port, what) { Query = ctx.Request.QueryString.Value ?? "" }.Uri;
        HttpResponseMessage response;
        try
        {
            response = await _relay.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted);
        }
        catch (HttpRequestException)
        {
            return Results.StatusCode(502);
        }
        ctx.Response.RegisterForDispose(response);
        if (!response.IsSuccessStatusCode) return Results.StatusCode((int)response.StatusCode);
        return Results.Stream(await response.Content.ReadAsStreamAsync(ctx.RequestAborted),
            response.Content.Headers.ContentType?.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _relay.Dispose();
    }

    private sealed record Camera(string Owner, string? Name, IPAddress Address, int Port, DateTimeOffset LastSeen);

    public sealed record PairRequest(string? Pin);

    public sealed record Heartbeat(string CameraId, string? Name, int Port);
}
