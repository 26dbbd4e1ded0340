/*
 * Pairs a counter with its server and rebuilds the connection from what pairing saved.
 * FingerprintAsync reads the certificate hash a server presents. PairAsync then posts the pairing
 * code over a connection pinned to that hash, protects the returned token and saves a
 * CounterConfig. On later starts, Load reads that file and Connect unprotects the token to build a
 * ServerConnection with the same thumbprint.
 */
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Prilarex.Data;
using Prilarex.Data.Remote;

namespace Prilarex.Presentation;

/// <summary>How this counter reaches its server. Machine-local.</summary>
public sealed record CounterConfig(string Server, string ProtectedToken, string Thumbprint,
                                   string Name, Guid ServerId, Guid? LastCompanyId = null);

/// <summary>Pairs this counter with its server and builds its connection.</summary>
public static class CounterLink
{
    /// <summary>
    /// Extra entropy for DPAPI. Unprotect must pass the same bytes as Protect, or stored tokens
    /// cannot be read back.
    /// </summary>
    static readonly byte[] Entropy = "Prilarex.counter.v1"u8.ToArray();
    public const string NameNeeded = "Give this counter a name, for example Counter 2.";

    public static string ConfigPath(AppPaths paths) => Path.Combine(paths.DataDir, "counter.json");

    public static CounterConfig? Load(AppPaths paths)
    {
        string p = ConfigPath(paths);
        // A missing or malformed file both yield null, so the caller sees an unpaired counter
        // either way.
        try { return File.Exists(p) ? JsonSerializer.Deserialize<CounterConfig>(File.ReadAllText(p)) : null; }
        catch (JsonException) { return null; }
    }

    public static void Save(AppPaths paths, CounterConfig c)
    {
        string p = ConfigPath(paths);
        // Writing to a temporary file and then moving it over the real one means an interrupted
        // write leaves the previous config in place.
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(c, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(p + ".tmp", p, true);
    }

    // On Windows the token is stored as DPAPI ciphertext; elsewhere it is plain base64.
    static string Protect(string token) => OperatingSystem.IsWindows()
        ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.LocalMachine))
        : Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
    /// <summary>
    /// With LocalMachine scope, a token protected on one Windows machine cannot be unprotected on
    /// another.
    /// </summary>
    static string Unprotect(string stored) => OperatingSystem.IsWindows()
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.LocalMachine))
        : Encoding.UTF8.GetString(Convert.FromBase64String(stored));

    /// <summary>Connection from a stored config — counter startup, every time.</summary>
    public static ServerConnection Connect(CounterConfig c, HttpMessageHandler? handler = null)
        => new(new Uri(c.Server.TrimEnd('/') + "/"), Unprotect(c.ProtectedToken), c.Thumbprint, handler);

    /// <summary>The SHA-256 fingerprint of the certificate served at this URL.</summary>
    public static async Task<string> FingerprintAsync(string server)
    {
        string? seen = null;
        // The callback records the presented certificate's hash and accepts it, so the fingerprint
        // can be read before any pin exists.
        using var h = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = { RemoteCertificateValidationCallback =
                delegate(object? _, X509Certificate? cert, X509Chain? _, SslPolicyErrors _)
                { seen = cert?.GetCertHashString(HashAlgorithmName.SHA256); return true; } }
        };
        using var http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(8) };
        // Failed connections, timeouts and non-success statuses all become one readable
        // PrilarexException.
        try { (await http.GetAsync(server.TrimEnd('/') + "/healthz")).EnsureSuccessStatusCode(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new PrilarexException("No Melrotro Prilarex server answered at " + server + ". Check the address and that the server PC is on."); }
        return seen ?? "";
    }

    /// <summary>Pair this counter: the code and name go up, a token comes back.</summary>
    public static async Task<CounterConfig> PairAsync(AppPaths paths, string server, string code, string name,
        string thumbprint, HttpMessageHandler? handler = null, bool save = true)
    {
        if (name.Trim() == "") throw new PrilarexException(NameNeeded);
        string url = server.TrimEnd('/') + "/";
        // The default handler accepts only a certificate whose hash matches the thumbprint. A
        // supplied handler replaces this check.
        handler ??= new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = { RemoteCertificateValidationCallback =
                delegate(object? _, X509Certificate? cert, X509Chain? _, SslPolicyErrors _)
                { return cert is not null && ServerConnection.Pinned(cert.GetCertHashString(HashAlgorithmName.SHA256), thumbprint); } }
        };
        // Passing false leaves the handler undisposed when the client is disposed.
        using var http = new HttpClient(handler, false) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(15) };
        // The code is trimmed and upper-cased, so " ab12 " is sent as "AB12". The name is sent
        // untrimmed.
        HttpResponseMessage r = await http.PostAsJsonAsync("api/device/pair", new PairRequestDto(code.Trim().ToUpperInvariant(), name), Rpc.Json);
        // Every non-success status is reported as a bad pairing code.
        if (!r.IsSuccessStatusCode)
            throw new PrilarexException("Pairing code is wrong, used or expired. Ask for a new one at the server PC (PrilarexServer pair-code).");
        PairResponseDto p = (await r.Content.ReadFromJsonAsync<PairResponseDto>(Rpc.Json))!;
        CounterConfig c = new(url, Protect(p.Token), thumbprint, name, p.ServerId);
        // With save false, the caller gets the config without it being written to disk.
        if (save) Save(paths, c);
        return c;
    }
}
