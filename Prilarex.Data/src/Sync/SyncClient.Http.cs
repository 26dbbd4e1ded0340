/*
 * Talks to the sync and backup server over outbound HTTP and keeps what it learns as JSON in the
 * local settings store. Each call builds a short-lived HttpClient through Http, which sets the
 * base address, a protocol header and an optional bearer token. Each database use opens a fresh
 * context from the factory and disposes it in a finally block. Status and config are whole JSON
 * values under settings keys. The restore claim and the backup upload turn non-success answers
 * into shop-facing messages through ErrorAsync, RestoreRefused and RefusalAsync, and
 * OnlineBearerAsync picks the bearer for uploads.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

/// <summary>Prilarex end of the link (Prilarex.Sync.Api protocol 1). All outbound
/// HTTPS; nothing listens.</summary>
public sealed partial class SyncClient
{
    /// <summary>
    /// A null clock falls back to SystemClock and a null handler lets Http use the default one. A
    /// null licence service sends an empty machine id in ClaimRestoreAsync and skips keeping any
    /// licence there.
    /// </summary>
    public SyncClient(DbFactory dbs, ICredentialStore credentials,
        HttpMessageHandler? handler = null, IClock? clock = null, LicenceService? licence = null)
    {
        _dbFactory = dbs;
        _credentials = credentials;
        _handler = handler;
        _licences = licence;
        _clock = clock ?? new SystemClock();
    }

    private DbFactory Dbs => _dbFactory;
    private ICredentialStore Credentials => _credentials;
    private HttpMessageHandler? Handler => _handler;
    private LicenceService? LicenceHere => _licences;

    private HttpClient Http(string baseUrl, string? token = null)
    {
        // disposeHandler: false lets an injected handler outlive each client, since the call sites
        // here dispose their client with using.
        HttpClient http = Handler is null ? new HttpClient() : new HttpClient(Handler, disposeHandler: false);
        http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        http.Timeout = TimeSpan.FromSeconds(60);
        http.DefaultRequestHeaders.Add("X-Prilarex-Protocol", "1");
        if (token is not null) http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    // ---------- status ---------------------------------------------------

    public async Task<SyncStatus> StatusAsync()
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            string? json = await SettingsStore.GetAsync(db, StatusKey);
            // With no stored status a default SyncStatus is used.
            SyncStatus s = json is null ? new SyncStatus() : JsonSerializer.Deserialize<SyncStatus>(json, Json.Options)!;
            int pending = await db.Outbox.CountAsync(o => o.Status == OutboxStatus.Pending);
            int quarantined = await db.Outbox.CountAsync(o => o.Status == OutboxStatus.Quarantined);
            // A shop with no Prilarex Sync configuration is local.
            bool configured = await SettingsStore.GetAsync(db, ConfigKey) is not null;
            // Pending and Quarantined always come from the outbox at call time, not from the
            // stored status. State is forced to NotConfigured whenever the config key is absent,
            // whatever the stored status says.
            return s with { Pending = pending, Quarantined = quarantined, State = configured ? s.State : SyncState.NotConfigured };
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Read-modify-write of the stored status: f receives the current status, or a default one when
    /// none is stored, and its result replaces the whole stored JSON.
    /// </summary>
    private async Task SaveStatusAsync(Func<SyncStatus, SyncStatus> f)
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            string? json = await SettingsStore.GetAsync(db, StatusKey);
            SyncStatus cur = json is null ? new SyncStatus() : JsonSerializer.Deserialize<SyncStatus>(json, Json.Options)!;
            await SettingsStore.SetAsync(db, StatusKey, JsonSerializer.Serialize(f(cur), Json.Options));
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task<SyncConfig?> ConfigAsync()
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            string? json = await SettingsStore.GetAsync(db, ConfigKey);
            // Null when no link is configured. The presence of this same key is what StatusAsync
            // treats as configured.
            return json is null ? null : JsonSerializer.Deserialize<SyncConfig>(json, Json.Options);
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task<MelrotroLinkInfo?> MelrotroLinkAsync()
    {
        PrilarexDb db = Dbs.Create();
        try
        {
            string? json = await SettingsStore.GetAsync(db, MelrotroLinkKey);
            return json is null ? null : JsonSerializer.Deserialize<MelrotroLinkInfo>(json, Json.Options);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>A posted document with its lines, tenders and everything it booked, as sync payload JSON; null when it is not there.</summary>
    public static async Task<string?> DocumentPayloadAsync(DbFactory dbs, Guid documentId, CancellationToken ct)
    {
        PrilarexDb db = dbs.Create();
        try
        {
            Document? d = await db.Documents.Include(x => x.Lines).Include(x => x.Tenders)
                .FirstOrDefaultAsync(x => x.Id == documentId, ct);
            if (d is null) return null;
            // These related rows are loaded into the same tracked context before
            // Snapshots.DocumentAsync, which receives that context together with the document.
            await db.StockMovements.Where(m => m.DocumentId == documentId).LoadAsync(ct);
            await db.JournalEntries.Include(j => j.Lines).Where(j => j.DocumentId == documentId).LoadAsync(ct);
            await db.Allocations.Where(a => a.SourceDocId == documentId).LoadAsync(ct);
            await db.LoyaltyEntries.Where(l => l.DocumentId == documentId).LoadAsync(ct);
            DocumentPayload payload = await Snapshots.DocumentAsync(db, d);
            // The snapshot's document status is set to "Posted" whatever status text the stored
            // row has.
            return JsonSerializer.Serialize(payload with { Document = payload.Document with { Status = "Posted" } }, Json.Options);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>This shop's online backup as last reported here; null until one is recorded.</summary>
    public static async Task<OnlineBackupState?> OnlineStateAsync(PrilarexDb db)
        => ReadJson<OnlineBackupState>(await SettingsStore.GetAsync(db, "backup.online"));

    /// <summary>The "error" text of a JSON answer, when it has one.</summary>
    internal static async Task<string?> ErrorAsync(HttpResponseMessage resp, CancellationToken ct = default)
    {
        // A body that is not JSON, has an unsupported content type, or has a root that is not an
        // object yields null instead of throwing, so callers can fall back to their own wording.
        try
        {
            JsonElement body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (body.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.String)
                return error.GetString();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { }
        return null;
    }

    // ----- restore (Restore my shop) -----

    /// <summary>What Melrotro's refusal of a restore means to the shop, in words the shop can act on.</summary>
    internal static string RestoreRefused(HttpStatusCode status) => status switch
    {
        HttpStatusCode.TooManyRequests => "Too many attempts. Wait ten minutes and try again.",
        _ when (int)status >= 500 => "The online service is not answering right now. Try again in a few minutes.",
        _ => "The shop could not be restored from Melrotro's online backup. Try again.",
    };

    /// <summary>
    /// Restore my shop: Melrotro gives the shop's licence to this computer right after the shop was restored
    /// here. A device key and licence in the answer are kept here and not handed back.
    /// </summary>
    public async Task<RestoreClaimResponse> ClaimRestoreAsync(string baseUrl, RestoreRequest request,
        CancellationToken ct = default)
    {
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !(baseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? loopback)
                && loopback.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
            throw new PrilarexException("The online address must start with https://");
        // Only a shop just restored on this computer takes its licence back.
        PrilarexDb db = Dbs.Create();
        // The ids are copied out so the first context can be disposed before the network call.
        Guid store, installation;
        try
        {
            // The "restore.pending" marker must exist. It is only read here, not cleared.
            if (await SettingsStore.GetAsync(db, "restore.pending") is null)
                throw new PrilarexException("Restore my shop takes the shop's licence only right after the shop is restored on this computer.");
            // SingleAsync throws when there is no store or installation, or more than one. The
            // claim is therefore made only for a database holding exactly one of each.
            Store s = await db.Stores.AsNoTracking().SingleAsync(ct);
            store = s.Id;
            Installation a = await db.Installations.AsNoTracking().SingleAsync(ct);
            installation = a.Id;
        }
        finally { await db.DisposeAsync(); }
        // The request names the shop and this computer.
        RestoreRequest named = request with { StoreId = store, InstallationId = installation,
            MachineId = LicenceHere?.MachineId() ?? "" };
        using HttpClient http = Http(baseUrl, null);
        using HttpResponseMessage resp = await http.PostAsJsonAsync("api/v1/backup/restore/claim", named, Json.Options, ct);
        // The server's own error text is preferred. RestoreRefused maps the status only when the
        // body has none, so a bare 429 gives the wait-ten-minutes message.
        if (!resp.IsSuccessStatusCode)
            throw new PrilarexException(await ErrorAsync(resp, ct) ?? RestoreRefused(resp.StatusCode));
        RestoreClaimResponse? answer;
        try { answer = await resp.Content.ReadFromJsonAsync<RestoreClaimResponse>(Json.Options, ct); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { answer = null; }
        // A success whose body is empty or unreadable is reported with RestoreRefused's wording
        // for a server-side status.
        if (answer is null) throw new PrilarexException(RestoreRefused(HttpStatusCode.BadGateway));
        db = Dbs.Create();
        try
        {
            // A device key in the answer replaces the stored credential, and baseUrl is stored as
            // the sync config. That config makes StatusAsync report the stored state instead of
            // NotConfigured.
            if (answer.Token is { } key)
            {
                Credentials.Write(key);
                await SettingsStore.SetAsync(db, ConfigKey, JsonSerializer.Serialize(new SyncConfig(baseUrl), Json.Options));
            }
            // One audit row is written either way. For example, a moved claim that carries a key
            // gives "... after Restore my shop (moved from another computer); new device key".
            db.AuditLogs.Add(new AuditLog { StoreId = store, At = _clock.UtcNow, Action = "sync.restore-claim",
                EntityType = nameof(Installation), EntityId = installation,
                Details = "licence taken for this computer after Restore my shop" + (answer.Moved ? " (moved from another computer)" : "")
                    + (answer.Token is null ? "" : "; new device key") });
            await db.SaveChangesAsync(ct);
        }
        finally { await db.DisposeAsync(); }
        // A licence is kept only when the answer carries one and a licence service was supplied.
        // With a renewal it is kept as an ActivatedLicence bound to the trimmed base URL,
        // otherwise as the bare key. A false from KeepAsync throws, after the device key and audit
        // row are already saved.
        if (answer.Licence is { } licenceKey && LicenceHere is { } local)
        {
            string? renewal = answer.Renewal;
            if (renewal is not null
                ? !await local.KeepAsync(new ActivatedLicence(licenceKey, renewal, baseUrl.TrimEnd('/')))
                : !await local.KeepAsync(licenceKey))
                throw new PrilarexException("Prilarex Cloud's answer was not a licence for this shop. Contact Melrotro support.");
        }
        return answer with { Token = null, Renewal = null }; // the secrets stay here
    }

    // ----- online backup upload -----

    private async Task<(BackupUploadState? state, BackupUploadRefusal? refusal, OnlineBackupResult? stop)>
        StartAsync(OnlineRun run, OnlinePendingUpload b, CancellationToken ct)
    {
        using HttpClient http = Http(run.BaseUrl, run.Bearer);
        using HttpResponseMessage resp = await http.PostAsJsonAsync("api/v1/backup/uploads",
            new BackupUploadStart(b.Kind, b.Kind == "base" ? null : b.VersionId, b.Epoch, b.FromSeq, b.ToSeq,
                b.TakenAt, b.Bytes, b.Parts, b.Sha256, b.KeyId, run.Verifier.Salt, run.Verifier.Iterations, run.Verifier.Value),
            Json.Options, ct);
        // A 409 on start means Melrotro needs a full base backup first. If the answer has no
        // readable refusal, a default one asking for "base" is used.
        if (resp.StatusCode == HttpStatusCode.Conflict)
            return (null, await ReadAnswerAsync<BackupUploadRefusal>(resp, ct)
                ?? new BackupUploadRefusal("Prilarex Cloud needs a full backup of this shop first. Melrotro Prilarex sends one.", "base"), null);
        // Any other non-success answer becomes a stop result. The start request omits VersionId
        // for a "base" upload. On return exactly one tuple member is set, because a success that
        // does not parse throws.
        if (await RefusalAsync(resp, b.Bytes, ct) is { } stop) return (null, null, stop);
        return (await ReadAnswerAsync<BackupUploadState>(resp, ct)
                ?? throw new HttpRequestException("Prilarex Cloud's answer was empty."), null, null);
    }

    /// <summary>
    /// Sends one pending backup file in parts and then posts complete. Sent carries true when the
    /// server holds the whole backup. Otherwise it carries a stop result, a refusal, or neither,
    /// and neither means a new upload should be started.
    /// </summary>
    private async Task<Sent> SendAsync(OnlineRun run, OnlinePendingUpload p, bool fresh, CancellationToken ct)
    {
        using HttpClient http = Http(run.BaseUrl, run.Bearer);
        // The per-part timeout replaces the 60-second default set by Http.
        http.Timeout = OnlineBackup.PartTimeout;
        // A fresh upload sends every part. A resumed one first asks which parts Melrotro already
        // holds and skips them.
        HashSet<int> received = [];
        if (!fresh)
        {
            using HttpResponseMessage resp = await http.GetAsync($"api/v1/backup/uploads/{p.UploadId}", ct);
            // A 404 means Melrotro no longer knows the upload. It is reported as not sent so a new
            // upload can be started.
            if (resp.StatusCode == HttpStatusCode.NotFound) return new Sent(false, null, null);
            if (await RefusalAsync(resp, p.Bytes, ct) is { } stop) return new Sent(false, stop, null);
            BackupUploadState s = await ReadAnswerAsync<BackupUploadState>(resp, ct)
                ?? throw new HttpRequestException("Prilarex Cloud's answer was empty.");
            // Melrotro already holds the whole backup, so nothing is sent again and complete is
            // not posted.
            if (s.Completed) return new Sent(true, null, null);
            received.UnionWith(s.Received);
        }
        string file = Path.Combine(run.Backups.BackupDir, p.File);
        await using (FileStream source = File.OpenRead(file))
        {
            // A file whose length no longer matches the recorded size is not sent, and the upload
            // is reported as not sent.
            if (source.Length != p.Bytes) return new Sent(false, null, null);
            // One buffer is reused for every part. Only its first length bytes are sent and
            // hashed.
            byte[] bytes = new byte[OnlineBackup.PartBytes];
            for (int n = 0; n < p.Parts; n++)
            {
                if (received.Contains(n)) continue;
                // Every part is PartBytes long except the last. If PartBytes were 4 and the file
                // 10 bytes, parts 0, 1 and 2 would be 4, 4 and 2 bytes long. checked turns an
                // overflow into an exception instead of a wrapped length.
                int length = checked((int)Math.Min(OnlineBackup.PartBytes, p.Bytes - (long)n * OnlineBackup.PartBytes));
                // Seeking per part lets already received parts be skipped. ReadExactlyAsync throws
                // at end of file instead of returning a short part.
                source.Seek(checked((long)n * OnlineBackup.PartBytes), SeekOrigin.Begin);
                await source.ReadExactlyAsync(bytes.AsMemory(0, length), ct);
                using ByteArrayContent content = new(bytes, 0, length);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using HttpRequestMessage req = new(HttpMethod.Put, $"api/v1/backup/uploads/{p.UploadId}/parts/{n}") { Content = content };
                // Each part carries its own hash in a header, computed over exactly the bytes
                // sent.
                req.Headers.Add(OnlineBackup.HeaderPartSha256, OnlineBackup.HashOfPart(bytes.AsSpan(0, length)));
                using HttpResponseMessage resp = await http.SendAsync(req, ct);
                if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
                    return new Sent(false, null, null); // the upload is gone or rejected this part: start again later
                if (await RefusalAsync(resp, p.Bytes, ct) is { } stop) return new Sent(false, stop, null);
            }
        }
        // Complete is posted only after every missing part has been sent without a bad answer.
        using (HttpResponseMessage done = await http.PostAsync($"api/v1/backup/uploads/{p.UploadId}/complete", null, ct))
        {
            if (done.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
                return new Sent(false, null, null);
            // A 409 whose refusal is unreadable, or whose text is exactly the arrived-whole
            // sentence, becomes a Refused stop result. Any other 409 refusal is handed back to the
            // caller as the refusal itself.
            if (done.StatusCode == HttpStatusCode.Conflict)
            {
                BackupUploadRefusal? refused = await ReadAnswerAsync<BackupUploadRefusal>(done, ct);
                // Melrotro did not get the whole backup: it is sent again.
                return refused is null || refused.Error == "The backup did not arrive whole. Melrotro Prilarex sends it again."
                    ? new Sent(false, new OnlineBackupResult(OnlineBackupOutcome.Refused,
                        refused?.Error ?? "The backup did not arrive whole. Melrotro Prilarex sends it again.", null), null)
                    : new Sent(false, null, refused);
            }
            // Any other non-success answer to complete becomes a stop result.
            if (await RefusalAsync(done, p.Bytes, ct) is { } stop) return new Sent(false, stop, null);
        }
        return new Sent(true, null, null);
    }

    /// <summary>
    /// Reads a refusal Melrotro answered with, with one word of why. Null means the answer was a successful one.
    /// </summary>
    private async Task<OnlineBackupResult?> RefusalAsync(HttpResponseMessage resp, long bytes, CancellationToken ct)
    {
        // The checks run in order: a moved-at answer wins over every status, then 413, then the
        // one specific 403 sentence, and finally the general fallback.
        if (resp.IsSuccessStatusCode) return null;
        // When MovedAtAsync finds a move time in the answer, MovedAwayAsync is given that time
        // before RestoredElsewhere is returned.
        if (await MovedAtAsync(resp, ct) is { } movedAt)
        {
            await MovedAwayAsync(movedAt);
            return new OnlineBackupResult(OnlineBackupOutcome.RestoredElsewhere,
                "This shop's licence moved to another computer.", null);
        }
        string? words = await ErrorAsync(resp, ct);
        if (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            return await TooBigAsync(bytes, ct) with { Message = words ?? $"{bytes} bytes" };
        // Only this exact sentence records the current UTC time under OnlineElsewhereKey, as a
        // round-trip "O" string. Other 403 texts record nothing.
        if (resp.StatusCode == HttpStatusCode.Forbidden
            && words == "This shop's licence is on another computer. "
                + "Melrotro's online backup of this shop is sent only from the computer the licence is on.")
        {
            PrilarexDb refused = Dbs.Create();
            try { await SettingsStore.SetAsync(refused, OnlineElsewhereKey, _clock.UtcNow.ToString("O", CultureInfo.InvariantCulture)); }
            finally { await refused.DisposeAsync(); }
        }
        // Every 403 is NotLicensed, with the server's words or a default message. Any other status
        // is Refused with its code, so a 503 with error "busy" ends in "answered 503: busy".
        return resp.StatusCode == HttpStatusCode.Forbidden
            ? new OnlineBackupResult(OnlineBackupOutcome.NotLicensed, words
                ?? "This shop has no Melrotro Prilarex licence, so Melrotro keeps no online backup of it.", null)
            : new OnlineBackupResult(OnlineBackupOutcome.Refused, $"Prilarex Cloud answered {(int)resp.StatusCode}"
                + (words is null ? "" : ": " + words), null);
    }

    /// <summary>
    /// Null on an empty or unreadable body. Unlike ErrorAsync, an InvalidOperationException is not
    /// caught here.
    /// </summary>
    private static async Task<T?> ReadAnswerAsync<T>(HttpResponseMessage resp, CancellationToken ct) where T : class
    {
        try { return await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Any HTTP answer, whatever its status, counts as reachable. Only a transport failure, a bad
    /// URL or the 20-second timeout gives false, and cancellation through ct itself still
    /// propagates.
    /// </summary>
    private async Task<bool> ReachableAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            using HttpClient http = Http(baseUrl, null); // the health probe needs nobody's word
            http.Timeout = TimeSpan.FromSeconds(20);
            using HttpResponseMessage resp = await http.GetAsync("healthz", ct);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException ||
            (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return false; // the network, not this code, is what this says
        }
    }

    /// <summary>
    /// I/O and permission failures are swallowed, and File.Delete does not throw for a missing
    /// file, so this never stops the caller.
    /// </summary>
    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ----- credentials -----

    // The bearer is a revocable fact Melrotro keeps, never something this file computes: either the link
    // Melrotro installed, or the licence renewal that keeps it while the link is not online.
    private async Task<(string baseUrl, string? token, bool elevated)> OnlineBearerAsync(LicenceService licence)
    {
        // The installed link wins, marked elevated, when both a sync config and a stored
        // credential exist. Otherwise the licence renewal's URL and secret are used. With neither,
        // the result is an empty URL and a null token.
        SyncConfig? link = await ConfigAsync();
        if (link is not null && Credentials.Read() is { } installed)
            return (link.BaseUrl, installed, true);
        Services.LicenceRenewal? renewal = await licence.RenewalAsync();
        return renewal is null ? ("", null, false) : (renewal.BaseUrl, renewal.Secret, false);
    }

    /// <summary>A timestamp as UTC, for comparing with the server's answers.</summary>
    private static DateTime Utc(DateTime t)
        => t.Kind != DateTimeKind.Unspecified ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// Null input or malformed JSON gives null instead of an exception, so OnlineStateAsync reports
    /// "none recorded" in both cases.
    /// </summary>
    private static T? ReadJson<T>(string? json) where T : class
    {
        if (json is null) return default;
        try { return JsonSerializer.Deserialize<T>(json, Json.Options); }
        catch (JsonException) { return default; }
    }
}
