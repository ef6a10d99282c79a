// Stand-in for the maker's Garvora.Device.Bridge: the LAN bridge client (pair by PIN, then every call
// pins the bridge's TLS certificate fingerprint), the account's bridge list, and the pairing state.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Garvora.Device.Bridge;

/// <summary>
/// Where pairing stands: running, waiting for the fingerprint to be confirmed, failed with a text,
/// or the paired bridge presented another certificate.
/// </summary>
public sealed record LanPairState(bool Busy = false, string? Confirm = null, string? Error = null, bool CertChanged = false);

/// <summary>A bridge the account knows of.</summary>
public sealed record LanBridgeSuggestion(string Host, int Port, string Name);

/// <summary>What pairing returns: the bridge's token for this device and its certificate's fingerprint.</summary>
public sealed record LanPairResult(string Token, string Fingerprint);

/// <summary>The bridge answered with an HTTP error status.</summary>
public sealed class LanBridgeException(HttpStatusCode status)
    : Exception($"bridge answered {(int)status} {status}")
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>The bridge presented a certificate other than the one pinned at pairing.</summary>
public sealed class LanBridgeCertMismatchException(string expected, string? seen)
    : Exception($"bridge certificate {seen} does not match the paired {expected}");

/// <summary>The account API's list of bridges.</summary>
public static class LanBridgeSuggest
{
    public static async Task<IReadOnlyList<LanBridgeSuggestion>> FetchAsync(
        HttpClient http, string apiBase, string token, string? site, CancellationToken ct)
    {
        string url = apiBase.TrimEnd('/') + "/bridges" + (site == null ? "" : "?site=" + Uri.EscapeDataString(site));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new LanBridgeException(response.StatusCode);
        return await response.Content.ReadFromJsonAsync<List<LanBridgeSuggestion>>(LanBridgeClient.Json, ct) ?? [];
    }
}

/// <summary>
/// HTTPS to one bridge. With a <c>fingerprint</c> every connection must present that certificate
/// (SHA-256, colon-separated hex), else the call throws <see cref="LanBridgeCertMismatchException"/>;
/// without one the first certificate is trusted and can be read from <see cref="SeenFingerprint"/>.
/// </summary>
public sealed class LanBridgeClient : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string? _fingerprint;
    private readonly TimeSpan _timeout;
    private volatile string? _seen;

    public LanBridgeClient(string host, int port, string? fingerprint, string? token, TimeSpan? timeout = null)
    {
        _fingerprint = fingerprint;
        _timeout = timeout ?? TimeSpan.FromSeconds(10);
        var handler = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => Accept(cert) },
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new UriBuilder("https", host, port).Uri,
            Timeout = Timeout.InfiniteTimeSpan, // each call sets its own
        };
        if (token != null) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public string? SeenFingerprint => _seen;

    /// <summary>Pairs with the bridge by its PIN; the certificate of this first contact is trusted.</summary>
    public static async Task<LanPairResult> PairAsync(string host, int port, string pin, CancellationToken ct = default)
    {
        using var client = new LanBridgeClient(host, port, null, null);
        PairAnswer answer = await client.PostJsonAsync<PairAnswer>("pair", new { pin }, ct);
        return new LanPairResult(answer.Token, client.SeenFingerprint!);
    }

    public Task<T> GetJsonAsync<T>(string path, CancellationToken ct = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, path), async r => (await r.Content.ReadFromJsonAsync<T>(Json, ct))!, ct);

    public Task<T> PostJsonAsync<T>(string path, object body, CancellationToken ct = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) },
            async r => (await r.Content.ReadFromJsonAsync<T>(Json, ct))!, ct);

    /// <summary>A streamed body (live stream, clip); the caller disposes the stream. <paramref name="untimed"/>
    /// waits for the answer until <paramref name="ct"/> ends it (a clip that is cut before it is sent).</summary>
    public async Task<Stream> OpenStreamAsync(string path, CancellationToken ct = default, bool untimed = false)
    {
        HttpResponseMessage response = await SendRawAsync(new HttpRequestMessage(HttpMethod.Get, path), ct, untimed);
        return await response.Content.ReadAsStreamAsync(ct);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, Func<HttpResponseMessage, Task<T>> read, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendRawAsync(request, ct);
        return await read(response);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, CancellationToken ct, bool untimed = false)
    {
        HttpResponseMessage response;
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!untimed) timed.CancelAfter(_timeout);
        try
        {
            using (request) response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timed.Token);
        }
        catch (HttpRequestException e) when (e.InnerException is AuthenticationException && _fingerprint != null && _seen != _fingerprint)
        {
            throw new LanBridgeCertMismatchException(_fingerprint, _seen);
        }
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new LanBridgeException(response.StatusCode);
    }

    private bool Accept(X509Certificate? cert)
    {
        if (cert == null) return false;
        _seen = Fingerprint(cert);
        return _fingerprint == null || _seen == _fingerprint;
    }

    /// <summary>SHA-256 of the certificate, as colon-separated upper-case hex.</summary>
    public static string Fingerprint(X509Certificate cert) =>
        string.Join(":", SHA256.HashData(cert.GetRawCertData()).Select(b => b.ToString("X2")));

    public void Dispose() => _http.Dispose();

    private sealed record PairAnswer(string Token);
}
