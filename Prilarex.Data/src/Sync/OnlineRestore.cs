using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>Finds, lists and downloads online backups for a restore.</summary>
public sealed class OnlineRestore
{
    /// <summary>The message for a download that did not arrive whole.</summary>
    public const string NotWhole = "The online backup did not arrive whole. Press Restore again.";

    /// <summary>The setting that holds the store and version a restored database will claim.</summary>
    public const string UnclaimedKey = "restore.online.claim";

    /// <summary>The claim as a setting, keyed by <see cref="UnclaimedKey"/>.</summary>
    public static IReadOnlyDictionary<string, string> Unclaimed(Guid store, Guid version) => new Dictionary<string, string>
        { [UnclaimedKey] = JsonSerializer.Serialize(new { store, version }, Json.Options) };

    /// <summary>The claim a restore left, or null when there is none or it cannot be read.</summary>
    public static async Task<UnclaimedRestore?> UnclaimedAsync(PrilarexDb db)
    {
        // Any missing row, non-object JSON, absent or non-string field, or unparsable Guid yields
        // null rather than an error.
        if (await db.Settings.AsNoTracking().Where(x => x.Key == UnclaimedKey).Select(x => x.Value).FirstOrDefaultAsync() is not { } pulled
            || JsonSerializer.Deserialize<JsonElement>(pulled) is not { ValueKind: JsonValueKind.Object } o
            || o.TryGetProperty("store", out JsonElement s) != true || s.ValueKind != JsonValueKind.String
                || Guid.TryParse(s.GetString(), out Guid store) != true
            || o.TryGetProperty("version", out JsonElement v) != true || v.ValueKind != JsonValueKind.String
                || Guid.TryParse(v.GetString(), out Guid version) != true)
            return null;
        return new(store, version);
    }

    /// <summary>Forgets a delivered claim once a store has accepted one of its own.</summary>
    public static Task ClaimedAsync(PrilarexDb db) =>
        db.Settings.Where(x => x.Key == UnclaimedKey).ExecuteDeleteAsync();

    /// <summary>
    /// Null means each client owns a fresh default handler; a supplied one is shared and never
    /// disposed by the client.
    /// </summary>
    private readonly HttpMessageHandler? http;

    /// <summary>Only a test hands in a handler; the production one is the framework's default.</summary>
    public OnlineRestore(HttpMessageHandler? http = null) => this.http = http;

    private HttpClient Client(string baseUrl, TimeSpan timeout, string? bearer = null)
    {
        // Passing false keeps the supplied handler alive after this client is disposed, so one
        // handler serves many calls.
        HttpClient c = http == null ? new() : new(http, false);
        // A trailing slash is forced so relative paths such as "api/v1/..." append to the base
        // instead of replacing its last segment.
        c.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        c.Timeout = timeout;
        if (bearer != null) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return c;
    }

    /// <summary>POSTs the code and reads the reply; a named refusal is the server's own.</summary>
    private static async Task<T> PostAsync<T>(HttpClient c, string path, RestoreRequest r, CancellationToken ct) where T : class
    {
        using HttpResponseMessage resp = await c.PostAsJsonAsync(path, r, Json.Options, ct);
        // The server's own error text wins; only when it gives none is a generic refusal built
        // from the status code.
        if (!resp.IsSuccessStatusCode)
            throw new PrilarexException(await SyncClient.ErrorAsync(resp, ct)
                ?? SyncClient.RestoreRefused(resp.StatusCode));
        // An empty or malformed body is reported as a bad gateway, so callers see one refusal
        // kind, not a JSON exception.
        try { return await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct)
            ?? throw new PrilarexException(SyncClient.RestoreRefused(HttpStatusCode.BadGateway)); }
        catch (JsonException) { throw new PrilarexException(SyncClient.RestoreRefused(HttpStatusCode.BadGateway)); }
    }

    /// <summary>Finds the newest backup under the message's code.</summary>
    public async Task<RestoreFindResponse> FindAsync(string baseUrl, RestoreRequest r, CancellationToken ct = default)
    {
        using HttpClient c = Client(baseUrl, TimeSpan.FromSeconds(60));
        return await PostAsync<RestoreFindResponse>(c, "api/v1/backup/restore", r, ct);
    }

    /// <summary>Asks for the backup's files under the same code.</summary>
    public async Task<RestoreFilesResponse> FilesAsync(string baseUrl, RestoreRequest r, CancellationToken ct = default)
    {
        using HttpClient c = Client(baseUrl, TimeSpan.FromSeconds(60));
        return await PostAsync<RestoreFilesResponse>(c, "api/v1/backup/restore/files", r, ct);
    }

    /// <summary>Downloads every part under one ticket, hashing each part and the whole file, and resumes in
    /// place: the parts already on disk are hashed before any part is fetched. A file whose hash does not
    /// match is deleted.</summary>
    public async Task DownloadAsync(string baseUrl, string ticket, RestoreFile f, string file, CancellationToken ct = default)
    {
        // Files over 2 GiB are refused before any disk work begins.
        const long maxBytes = OnlineBackup.MaxBytes;
        const long part = OnlineBackup.PartBytes;
        // The last part may be short: with 10,000,000 bytes, parts 0 and 1 hold 4,194,304 each and
        // part 2 holds 1,611,392.
        int Length(int n) => (int)Math.Min(part, f.Bytes - n * part);

        // The part count must agree with the byte count, or the per-part lengths and loop bounds
        // below would be wrong.
        if (f.Bytes is <= 0 or > maxBytes || f.Parts != OnlineBackup.PartsOf(f.Bytes))
            throw new PrilarexException("This backup file is damaged. Use another copy.");

        // Each part is hashed as it is kept and the file's claim is checked once the last part is staged:
        // the file is never hashed again, however long the transfer ran.
        List<string> hashes = [];
        FileStream output = new(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
        // A partial trailing part is discarded: 9,000,000 bytes on disk counts as 2 whole parts,
        // and the excess is truncated next.
        int done = output.Length >= f.Bytes ? f.Parts : (int)(output.Length / part);
        // Trimming to whole parts means a resumed fetch never leaves stale bytes past what was
        // verified.
        output.SetLength(done == f.Parts ? f.Bytes : done * part);
        byte[] buffer = new byte[part];
        output.Seek(0, SeekOrigin.Begin);
        // Parts already on disk are rehashed so the final whole-file check covers them too, not
        // just the new parts.
        for (int n = 0; n < done; ++n)
        {
            await output.ReadExactlyAsync(buffer.AsMemory(0, Length(n)), ct);
            hashes.Add(OnlineBackup.HashOfPart(buffer.AsSpan(0, Length(n))));
        }

        using HttpClient c = Client(baseUrl, OnlineBackup.PartTimeout, ticket);
        for (int n = done; n < f.Parts; ++n)
        {
            using HttpResponseMessage resp = await c.GetAsync($"api/v1/backup/restore/parts/{f.FileId}/{n}", ct);
            if (!resp.IsSuccessStatusCode)
                throw new PrilarexException(await SyncClient.ErrorAsync(resp, ct)
                    ?? (resp.StatusCode == HttpStatusCode.Unauthorized
                        ? "This download is no longer open. Press Restore again to go on."
                        : SyncClient.RestoreRefused(resp.StatusCode)));
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            string sha = OnlineBackup.HashOfPart(bytes);
            // A part is rejected if its length is off or its hash disagrees with the server's
            // header; nothing from it reaches disk.
            if (bytes.Length != Length(n)
                || !resp.Headers.TryGetValues(OnlineBackup.HeaderPartSha256, out IEnumerable<string>? kept)
                || !string.Equals(kept.FirstOrDefault(), sha, StringComparison.OrdinalIgnoreCase))
                throw new PrilarexException(NotWhole);
            output.Seek(n * part, SeekOrigin.Begin);
            await output.WriteAsync(bytes, ct);
            // Flushing each part makes what is on disk after an interruption a clean prefix to
            // resume from.
            await output.FlushAsync(ct);
            hashes.Add(sha);
        }
        }
        finally { await output.DisposeAsync(); }

        // The whole-file check runs after the stream is closed so the delete below is not blocked
        // by the open handle.
        if (!string.Equals(OnlineBackup.HashOfParts(hashes), f.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A failed delete is ignored; the mismatch error is still raised.
            try { File.Delete(file); }
            catch (IOException) { }
            throw new PrilarexException(NotWhole);
        }
    }
}
