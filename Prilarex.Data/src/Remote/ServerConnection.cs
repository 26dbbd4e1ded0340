using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Prilarex.Data.Remote;

/// <summary>
/// A counter's HTTPS connection to the shop's server: its address, the certificate fingerprint the
/// counter was paired with (no other certificate is accepted), the device token from pairing and
/// the session token of whoever is signed in. Every call either returns the server's answer or
/// throws: a <see cref="PrilarexException"/> for the shop's own rules, a
/// <see cref="ServerUnavailableException"/> for the link or the server.
/// </summary>
public sealed class ServerConnection : IDisposable
{
    /// <summary>What a counter says when the server does not know a request: it runs an older program.</summary>
    public const string OlderMainComputer =
        "The Melrotro Prilarex server computer runs an older version: update it, then try again.";

    /// <summary>The header carrying the signed-in session, apart from the device token.</summary>
    public const string SessionHeader = "X-Prilarex-Session";

    /// <summary>The header carrying the one-time code the server gave for moving a shop to it.</summary>
    public const string MigrationHeader = "X-Prilarex-Migration-Code";

    /// <summary>How long an ordinary call may take before the server counts as unreachable.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    /// <summary>
    /// A connection to <paramref name="baseAddress"/>. Without a <paramref name="handler"/> the
    /// server's certificate must match <paramref name="thumbprint"/>; a given handler (a test's)
    /// decides that itself.
    /// </summary>
    public ServerConnection(Uri baseAddress, string deviceToken, string thumbprint, HttpMessageHandler? handler = null)
    {
        BaseAddress = baseAddress;
        Thumbprint = thumbprint;
        handler ??= new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = { RemoteCertificateValidationCallback =
                delegate(object _, X509Certificate? cert, X509Chain? _, SslPolicyErrors _)
                { return cert is not null && Pinned(cert.GetCertHashString(HashAlgorithmName.SHA256), thumbprint); } },
        };
        // Each call sets its own time limit, so a long upload and a quick question share one client.
        _http = new HttpClient(handler, disposeHandler: true) { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
    }

    /// <summary>The server's address, ending in a slash.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The SHA-256 fingerprint of the server's certificate the counter was paired with.</summary>
    public string Thumbprint { get; }

    /// <summary>The signed-in session's token; null while nobody is signed in.</summary>
    public string? SessionToken { get; set; }

    /// <summary>Where failed calls are written down; none by default.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Whether a certificate fingerprint is the pinned one. Colons, spaces and letter case do not
    /// matter; an empty fingerprint on either side never matches.
    /// </summary>
    public static bool Pinned(string? seen, string? thumbprint)
    {
        static string Plain(string? hex) => new((hex ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
        var (a, b) = (Plain(seen), Plain(thumbprint));
        return a.Length > 0 && a == b;
    }

    /// <summary>Asks the server for <paramref name="path"/> and reads its answer.</summary>
    public async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        using var resp = await CallAsync(req, CallTimeout, cancellationToken);
        return await ReadAsync<T>(req, resp, cancellationToken);
    }

    /// <summary>Sends <paramref name="body"/> to <paramref name="path"/> and reads the server's answer.</summary>
    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Rpc.Json) };
        using var resp = await CallAsync(req, CallTimeout, cancellationToken);
        return await ReadAsync<T>(req, resp, cancellationToken);
    }

    /// <summary>A call whose answer carries nothing to read, such as ending a session.</summary>
    public async Task SendAsync(HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body, options: Rpc.Json);
        using var resp = await CallAsync(req, CallTimeout, cancellationToken);
    }

    /// <summary>
    /// A request made whole by the caller (a file upload, say), sent with the server's one-time
    /// <paramref name="migrationCode"/> and a time limit of its own; the answer comes back as text.
    /// </summary>
    public async Task<string> SendRawAsync(HttpRequestMessage request, string migrationCode, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        request.Headers.Remove(MigrationHeader);
        request.Headers.Add(MigrationHeader, migrationCode);
        using var resp = await CallAsync(request, timeout, cancellationToken);
        return await resp.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Sends one request with the session, within <paramref name="timeout"/>, and returns a
    /// successful answer; every failure becomes the exception its callers expect.
    /// </summary>
    private async Task<HttpResponseMessage> CallAsync(HttpRequestMessage req, TimeSpan timeout, CancellationToken ct)
    {
        req.Headers.Remove(SessionHeader);
        if (SessionToken is { } session) req.Headers.Add(SessionHeader, session);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, limit.Token); }
        catch (HttpRequestException e)
        {
            Log?.Invoke($"Server {req.Method} {req.RequestUri}: no answer ({e.Message})");
            throw new ServerUnavailableException(Unreachable, false, e);
        }
        // A cancellation the caller did not ask for is the time limit running out.
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            Log?.Invoke($"Server {req.Method} {req.RequestUri}: no answer within {timeout.TotalSeconds:0} s");
            throw new ServerUnavailableException(Unreachable, false, e);
        }
        if (resp.IsSuccessStatusCode) return resp;
        try { throw await RefusalAsync(req, resp, ct); }
        finally { resp.Dispose(); }
    }

    /// <summary>Words for a server that could not be reached at all.</summary>
    private string Unreachable => $"The Melrotro Prilarex server ({BaseAddress.Host}) cannot be reached. Check the network cable or Wi-Fi, and that the server computer is on.";

    /// <summary>What a refusal means to the counter, from the server's <see cref="RpcError"/> when it sent one.</summary>
    private async Task<Exception> RefusalAsync(HttpRequestMessage req, HttpResponseMessage resp, CancellationToken ct)
    {
        RpcError? error = null;
        try { error = await resp.Content.ReadFromJsonAsync<RpcError>(Rpc.Json, ct); }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { }
        Log?.Invoke($"Server {req.Method} {req.RequestUri}: {(int)resp.StatusCode} {error?.Error}");
        // The shop's own rules (a bill that does not balance, a wrong password) are shown like the
        // same refusal on the shop's own computer.
        if (error is { Kind: "business" } && (int)resp.StatusCode < 500)
            return new PrilarexException(error.Error, error.Field, error.Code);
        return resp.StatusCode switch
        {
            // An address the server does not serve at all: it was installed before this counter.
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed when error is null => new PrilarexException(OlderMainComputer, null, "server-older"),
            HttpStatusCode.Unauthorized => new PrilarexException(error?.Error is { Length: > 0 } w ? w
                : "The server did not accept this counter's sign-in. Sign in again; if it keeps happening, pair this counter again.", null, error?.Code ?? "unauthorized"),
            _ => new ServerUnavailableException(error?.Error is { Length: > 0 } words ? words
                : $"The Melrotro Prilarex server answered {(int)resp.StatusCode}. Try again; if it keeps happening, restart the server computer.", true),
        };
    }

    /// <summary>The answer's body as <typeparamref name="T"/>; an empty or unreadable one is the server's fault.</summary>
    private async Task<T> ReadAsync<T>(HttpRequestMessage req, HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            if (await resp.Content.ReadFromJsonAsync<T>(Rpc.Json, ct) is { } answer) return answer;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            Log?.Invoke($"Server {req.Method} {req.RequestUri}: unreadable answer ({e.Message})");
        }
        throw new ServerUnavailableException("The Melrotro Prilarex server's answer could not be read. Update this counter and the server to the same version.", true);
    }

    /// <summary>Ends the connection; the device token stays where pairing saved it.</summary>
    public void Dispose() => _http.Dispose();
}
