/*
 * Connects this shop's installation to the online sync service and looks after the credential it
 * gets back. ConnectMelrotroAsync and PairAsync send the store and installation identity, keep the
 * returned token through _credentials, save the base URL under ConfigKey and add an audit row;
 * UnpairAsync clears both. RotateAsync swaps the token and proves the new one works, and
 * RotateIfMarkedAsync runs it when a marker file is present. The private helpers handle service
 * replies: licence renewal results, a 410 Gone move signal, clock-offset warnings, and the headers
 * describing this machine. CloseGapAsync renumbers pending outbox rows under a write lock.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

public sealed partial class SyncClient
{
    /// <summary>Connect this computer to the cloud account the shop supplied.</summary>
    public async Task<MelrotroConnectResponse> ConnectMelrotroAsync(
        Session s,
        string baseUrl,
        string melrotroAccessToken,
        string workspaceId,
        string phone,
        bool replaceOtherComputer)
    {
        // The role check comes before any database read or network call, so a lower role never
        // sends a request.
        if (!s.IsAtLeast(UserRole.Owner))
            throw new PrilarexException("Only the owner can connect this shop to Melrotro.");
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !(baseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? loopback)
                && loopback.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
            throw new PrilarexException("The online address must start with https://");

        await using var db = _dbFactory.Create();
        // SingleAsync throws unless exactly one row exists, so this relies on the database holding
        // one store and one installation.
        var store = await db.Stores.AsNoTracking().SingleAsync();
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        using var http = Http(baseUrl);
        SayVersion(http);
        // Uses the stored token if there is one. Otherwise it uses the secret from a licence
        // renewal, or null when there is no licence service or no renewal.
        var secret = _credentials.Read() ?? (LicenceHere != null ? (await LicenceHere.RenewalAsync())?.Secret : null);
        // The machine id is null when there is no licence service. It is an empty string when the
        // service exists but reports no id, so the two cases stay distinct.
        var body = new MelrotroConnectRequest(melrotroAccessToken, workspaceId, phone,
            inst.Id, store.Id, store.Code, store.Name, inst.DeviceName, replaceOtherComputer,
            _licences != null ? _licences.MachineId() ?? "" : null, secret);
        var resp = await http.PostAsJsonAsync("api/v1/melrotro/connect", body, Core.Json.Options);
        if (!resp.IsSuccessStatusCode)
        {
            // The service's own "error" text is preferred. A body that is not JSON raises
            // JsonException, which is ignored so the status-based wording takes over.
            string? msg = null;
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<JsonElement>();
                if (err.TryGetProperty("error", out var e)) msg = e.GetString();
            }
            catch (JsonException) { }
            // For example, 429 gives the wait message, 503 gives the "not answering" message, and
            // 404 falls to the generic one.
            msg ??= resp.StatusCode switch
            {
                HttpStatusCode.TooManyRequests => "Too many attempts. Wait ten minutes and try again.",
                var code when (int)code >= 500 =>
                    "The online service is not answering right now. Try again in a few minutes.",
                _ => "The shop could not be connected. Try again.",
            };
            throw new PrilarexException(msg);
        }

        var r = await resp.Content.ReadFromJsonAsync<MelrotroConnectResponse>(Core.Json.Options)!;

        // When the service asks for more (Needs) or sends no token, nothing is stored. The answer
        // goes back with its token removed, as it does on success.
        if (r.Needs is not null || r.Token is null) return r with { Token = null };

        // The credential is written before the licence, settings and audit work below, and none of
        // those later steps is needed for it to be kept.
        _credentials.Write(r.Token);
        // The same answer usually names the licence. Keep it on this computer.
        if (r.Licence is string licence && _licences != null)
        {
            // KeepAsync reports whether the licence fitted this shop and computer. Either outcome
            // is recorded as a check with matching wording.
            var kept = await _licences.KeepAsync(licence);
            await _licences.NoteCheckAsync(
                kept, kept ? "Licence received for this computer"
                                  : "Not renewed: Prilarex Cloud's licence was not for this shop on this computer");
        }
        await SettingsStore.SetAsync(db, ConfigKey,
            System.Text.Json.JsonSerializer.Serialize(new SyncConfig(baseUrl), Core.Json.Options));
        // The link record keeps the workspace name, masked phone, connection id, data-source
        // readiness, connection time and the phone as typed. Missing strings are stored as empty.
        await SettingsStore.SetAsync(db, MelrotroLinkKey,
            System.Text.Json.JsonSerializer.Serialize(
                new MelrotroLinkInfo(
                    r.WorkspaceName ?? "", r.PhoneMasked ?? "", r.ConnectionId ?? "",
                    r.DataSourceReady, r.DataSourceMessage, _clock.UtcNow, phone),
                Core.Json.Options));
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = store.Id, At = _clock.UtcNow, UserId = s.UserId,
            Action = "sync.melrotro-connect", EntityType = "Installation", EntityId = inst.Id,
            Details = $"workspace={r.WorkspaceName} phone={r.PhoneMasked} source={(r.DataSourceReady ? "ready" : "pending")}",
        });
        await db.SaveChangesAsync();
        // The token never leaves this method; callers only get the descriptive fields.
        return r with { Token = null };
    }

    /// <summary>Put a licence the owner typed in on file.</summary>
    public async Task ActivateLicenceAsync(
        string baseUrl, string licenceKey, string? ownerPhone)
    {
        // Fails before touching the database when no licence service is available.
        var lic = LicenceHere ?? throw new PrilarexException("Licences cannot be checked here. Start Melrotro Prilarex again.");
        Guid storeId, installationId;
        string code, name;
        // The context is opened in its own block and disposed before the network call, so no
        // database connection is held during activation.
        await using (var db = _dbFactory.Create())
        {
            var store = await db.Stores.AsNoTracking().SingleAsync();
            var inst = await db.Installations.AsNoTracking().SingleAsync();
            storeId = store.Id;
            installationId = inst.Id;
            code = store.Code;
            name = store.Name;
        }
        // The stored token is passed as proof of the device. It can be null when this computer was
        // never connected.
        var a = await lic.ActivateAsync(baseUrl, licenceKey,
            storeId, installationId, code, name, ownerPhone,
            deviceProof: _credentials.Read());
        // An activation the licence service will not keep is treated as a failure, even though the
        // cloud answered.
        if (!await lic.KeepAsync(a))
            throw new PrilarexException("The licence could not be kept. Contact Melrotro support.");
    }

    public async Task PairAsync(Session s, string baseUrl, string pairingCode)
    {
        if (!s.IsAtLeast(UserRole.Owner))
            throw new PrilarexException("Only the owner can connect this shop to Melrotro.");
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !(baseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? loopback)
                && loopback.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
            throw new PrilarexException("The online address must start with https://");

        await using var db = _dbFactory.Create();
        var store = await db.Stores.AsNoTracking().SingleAsync();
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        using var http = Http(baseUrl);
        // The pairing code is trimmed so spaces picked up when copying it do not make it fail.
        var req = new PairRequest(pairingCode.Trim(), inst.Id, store.Id, store.Code, inst.DeviceName,
            _credentials.Read() ?? (LicenceHere != null ? (await LicenceHere.RenewalAsync())?.Secret : null));
        var resp = await http.PostAsJsonAsync("api/v1/pair", req, Core.Json.Options);

        // A refusal in the service's own words is shown as it is; anything else is the familiar
        // pairing failure.
        string? refused = null;
        // A 403 whose body yields non-empty text throws that text. A 403 with no text falls
        // through to the generic wrong-code message on the next check.
        if (resp.StatusCode == HttpStatusCode.Forbidden
            && (refused = await ErrorAsync(resp)) is { Length: > 0 })
            throw new PrilarexException(refused);

        // 400, 404 and a wordless 403 all mean the same thing to the owner: get a new code.
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            throw new PrilarexException("Pairing code is wrong or expired. Ask support for a new code.");

        // A 409 reads "detail", not "error". If that field is absent the fixed message is used
        // instead.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            // Another online store already owns this shop. Say so plainly.
            var msg = (await resp.Content.ReadFromJsonAsync<JsonElement>())
                .TryGetProperty("detail", out var d) ? d.GetString() : null;
            throw new PrilarexException(msg
                ?? "This shop is already connected to a different online store. Support must release the old connection first.");
        }

        // Any other failing status throws HttpRequestException before anything is stored.
        resp.EnsureSuccessStatusCode();
        var pr = await resp.Content.ReadFromJsonAsync<PairResponse>(Core.Json.Options)!;

        _credentials.Write(pr.Token);
        await SettingsStore.SetAsync(db, ConfigKey,
            System.Text.Json.JsonSerializer.Serialize(new SyncConfig(baseUrl), Core.Json.Options));

        db.AuditLogs.Add(new AuditLog
        {
            StoreId = store.Id, At = _clock.UtcNow, UserId = s.UserId,
            Action = "sync.pair", EntityType = "Installation", EntityId = inst.Id,
            Details = "tenant=" + pr.TenantName,
        });
        await db.SaveChangesAsync();
    }

    public async Task UnpairAsync(Session s)
    {
        if (!s.IsAtLeast(UserRole.Owner)) throw new PrilarexException("Only the owner can disconnect.");
        // Delete both the stored credential and the connection settings.
        _credentials.Write(null);
        await using var db = _dbFactory.Create();
        // ExecuteDeleteAsync runs in the database at once, separately from SaveChangesAsync. The
        // audit row below is saved on its own afterwards.
        await db.Settings.Where(x => x.Key == ConfigKey || x.Key == MelrotroLinkKey).ExecuteDeleteAsync();
        // No EntityId is set because the installation row is not loaded here.
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = _clock.UtcNow, UserId = s.UserId,
            Action = "sync.unpair", EntityType = "Installation",
        });
        await db.SaveChangesAsync();
    }

    public async Task RotateAsync()
    {
        // A null config means nothing is saved under ConfigKey, so there is no address to rotate
        // against.
        var cfg = await ConfigAsync() ?? throw new PrilarexException("Not connected.");
        using var http = Http(cfg.BaseUrl, _credentials.Read());
        // The rotate request is authorised with the current token read from _credentials.
        var resp = await http.PostAsync("api/v1/sync/rotate", null);
        resp.EnsureSuccessStatusCode();
        var r = await resp.Content.ReadFromJsonAsync<RotateResponse>(Core.Json.Options)!;
        // The new token is stored before it is verified, so a failing check below still leaves the
        // new token on file.
        _credentials.Write(r.Token);
        // The old credential is already invalid; check the new one reaches the hub before we walk
        // away from it.
        using var check = Http(cfg.BaseUrl, r.Token);
        (await check.GetAsync("api/v1/sync/state")).EnsureSuccessStatusCode();
    }

    /// <summary>Rotate the credential once when the marker file is there, then remove the marker and
    /// note the rotation in the audit log.</summary>
    public async Task<bool> RotateIfMarkedAsync(string markerPath)
    {
        // Returns false without touching the marker unless the marker exists, a config is saved
        // and a credential is held.
        if (!File.Exists(markerPath) || await ConfigAsync() is null || _credentials.Read() == null) return false;
        await RotateAsync();
        // The marker is deleted only after RotateAsync returns. If rotation throws, the marker
        // stays and the next call tries again.
        File.Delete(markerPath);
        await using var db = _dbFactory.Create();
        var inst = await db.Installations.AsNoTracking().SingleAsync();
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = inst.StoreId, At = _clock.UtcNow,
            Action = "sync.rotate-after-migration", EntityType = "Installation", EntityId = inst.Id,
        });
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Moves pending outbox rows down so their Seq values continue from expected with no hole. It
    /// refuses when the expected slot is taken, when any later row is not pending, when there is no
    /// later row, or when later rows span epochs. For example, with expected 5 and tail [7, 8, 9],
    /// the rows become 5, 6 and 7. Every false return leaves the transaction uncommitted and writes
    /// nothing.
    /// </summary>
    private static async Task<bool> CloseGapAsync(PrilarexDb db, int epoch, long expected, CancellationToken ct)
    {
        using var tx = await db.Database.BeginTransactionAsync(ct);
        // The lock is taken inside the transaction and before every read, so the checks and
        // updates below all run under it.
        await PostingScope.WriteLockAsync(db);
        if (await db.Outbox.AnyAsync(o => o.Seq == expected, ct)) return false;
        if (await db.Outbox.AnyAsync(o => o.Seq > expected && o.Status != OutboxStatus.Pending, ct)) return false;
        var tail = await db.Outbox
            .Where(o => o.Seq > expected && o.Epoch == epoch)
            .OrderBy(o => o.Seq).Select(o => o.Seq).ToListAsync(ct);
        if (tail.Count == 0) return false;
        // Once this passes, every row above expected is in tail, so each target slot is either
        // empty or was already vacated by an earlier move.
        if (await db.Outbox.AnyAsync(o => o.Seq > expected && o.Epoch != epoch, ct)) return false;
        var next = expected;
        foreach (var old in tail)
        {
            // In ascending order next never exceeds old. Rows already in place, such as a tail
            // starting at expected, are left untouched.
            if (old != next)
                await db.Outbox.Where(o => o.Seq == old)
                    .ExecuteUpdateAsync(u => u.SetProperty(o => o.Seq, next), ct);
            // checked makes an overflow past long.MaxValue throw instead of wrapping to a negative
            // Seq.
            next = checked(next + 1);
        }
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>Whether the retry interval has passed. A hub that went quiet for a week gets retried on
    /// the next tick, not hammered in a tight loop.</summary>
    public async Task<bool> DueAsync()
    {
        var s = await StatusAsync();
        // No scheduled attempt counts as due at once.
        return s.NextAttemptAt == null || s.NextAttemptAt <= _clock.UtcNow;
    }

    /// <summary>Free space on the disk, in bytes, for the running build to provide — the client reads
    /// what the operating system allows without native plumbing of its own.</summary>
    public Func<long?>? FreeDiskBytes { get; set; }

    internal static void SayVersion(HttpClient c)
        => c.DefaultRequestHeaders.TryAddWithoutValidation(Protocol.HeaderAppVersion, AppVersion);

    private async Task AddHealthAsync(HttpRequestMessage req)
    {
        // This is the same version header SayVersion sets, but added to one request rather than to
        // the client's defaults.
        req.Headers.TryAddWithoutValidation(Protocol.HeaderAppVersion, AppVersion);

        // Characters that are not printable ASCII are dropped rather than escaped.
        var os = new string(RuntimeInformation.OSDescription.Where(ch => ch >= ' ' && ch < 127).ToArray()).Trim();
        // The trimmed description is cut to at most 120 characters.
        req.Headers.TryAddWithoutValidation(Protocol.HeaderWindows, os.Length > 120 ? os[..120] : os);

        if (FreeDiskBytes?.Invoke() is { } free)
            req.Headers.TryAddWithoutValidation(Protocol.HeaderFreeDisk,
                free.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Sends the offset stored from an earlier check, not a new measurement.
        if ((await StatusAsync()).ClockOffsetMs is { } off)
            req.Headers.TryAddWithoutValidation(Protocol.HeaderClockOffset,
                off.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private async Task CheckClockAsync(long? measuredOffsetMs, CancellationToken ct)
    {
        string zone;
        DateTime? lastBill;
        Installation? inst;
        await using (var db = _dbFactory.Create())
        {
            zone = await ShopTime.ZoneNameAsync(db, ct);
            // Picks the most recent sale by business date, then by posting time. It is null when
            // there are no sales.
            lastBill = await db.Documents.AsNoTracking()
                .Where(d => d.Type == DocType.Sale)
                .OrderByDescending(d => d.BusinessDate).ThenByDescending(d => d.PostedAt)
                .Select(d => (DateTime?)d.PostedAt).FirstOrDefaultAsync(ct);
            inst = await db.Installations.AsNoTracking().FirstOrDefaultAsync(ct);
        }
        var before = await StatusAsync();
        // Without a new measurement, the stored offset is reused so the warning is still
        // recomputed against the current time and last bill.
        var offset = measuredOffsetMs ?? before.ClockOffsetMs;
        var warning = ClockCheck.Warning(_clock.UtcNow, offset, lastBill, zone);
        // Nothing is saved when neither the offset nor the warning text changed.
        if (offset == before.ClockOffsetMs && warning == before.ClockWarning) return;
        await SaveStatusAsync(s => s with { ClockOffsetMs = offset, ClockWarning = warning });

        // Once, when the computer moves into or out of trouble: the change has to be attributable.
        if ((before.ClockWarning == "") == (warning == "") || inst == null) return;
        // A fresh context is opened because the first one was disposed inside the block above.
        await using var audit = _dbFactory.Create();
        audit.AuditLogs.Add(new AuditLog
        {
            StoreId = inst.StoreId, At = _clock.UtcNow,
            Action = "sync.clock", EntityType = "Installation", EntityId = inst.Id,
            Details = warning == ""
                ? "This computer's clock is right again: within 5 minutes of Prilarex Cloud's clock and not behind the last bill."
                : warning,
        });
        await audit.SaveChangesAsync(ct);
    }

    /// <summary>Act on the cloud's answer to a licence renewal: keep a licence it sent, or note why
    /// there was none.</summary>
    private static async Task RenewedAsync(Services.LicenceService service, HttpResponseMessage resp, CancellationToken ct)
    {
        // On failure, the "error" and "keyStatus" strings are read if the body carries them.
        // Unreadable bodies are ignored.
        if (!resp.IsSuccessStatusCode)
        {
            string? words = null;
            string? keyStatus = null;
            try
            {
                var body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
                if (body.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    words = e.GetString();
                if (body.TryGetProperty("keyStatus", out var k) && k.ValueKind == JsonValueKind.String)
                    keyStatus = k.GetString();
            }
            catch (Exception ex) when
                (ex is JsonException or NotSupportedException or InvalidOperationException) { }

            // Only a 403 marked "revoked" withdraws the licence; any other failure just notes the
            // status. Both paths then record a failed check.
            if (resp.StatusCode == HttpStatusCode.Forbidden && keyStatus == "revoked")
                await service.NoteWithdrawnAsync();
            else
                service.Note($"Licence not renewed: Prilarex Cloud answered {(int)resp.StatusCode}. Asking again in an hour.");
            await service.NoteCheckAsync(false, Services.LicenceService.CheckRefused(words, (int)resp.StatusCode));
            return;
        }

        var r = await resp.Content.ReadFromJsonAsync<LicenceResponse>(Core.Json.Options, ct);
        // The body parsed to null, for example a JSON null, so there is no licence to keep.
        if (r is null)
        {
            await service.NoteCheckAsync(false, "Not renewed: Prilarex Cloud's answer could not be read");
            return;
        }
        // Distributor and key details are stored only after the licence itself has been accepted.
        if (await service.KeepAsync(r.Licence))
        {
            await service.KeepDistributorAsync(r.DistributorName, r.DistributorHelp);
            await service.KeepKeyInfoAsync(r.Key);
            await service.NoteCheckAsync(true, "Licence renewed");
        }
        else
        {
            await service.NoteCheckAsync(false, "Not renewed: Prilarex Cloud's licence was not for this shop on this computer");
        }
    }

    private async Task<DateTime?> MovedAtAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any status other than 410 Gone means the installation has not moved.
        if (resp.StatusCode != HttpStatusCode.Gone) return null;
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (body.TryGetProperty("movedAt", out var m)
                && m.TryGetDateTime(out var when))
                return when.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : when.ToUniversalTime();
        }
        catch (Exception ex) when
            (ex is JsonException or NotSupportedException or InvalidOperationException) { }
        // A 410 with no readable movedAt falls back to the current time.
        return _clock.UtcNow;
    }

    private async Task MovedAwayAsync(DateTime movedAt)
    {
        if (_licences != null) await _licences.NoteRestoredElsewhereAsync(movedAt);
        // The error is cleared and the next attempt is pushed MaxBackoff ahead, so DueAsync
        // returns false until then.
        await SaveStatusAsync(s => s with
        {
            State = SyncState.MovedAway, LastError = "",
            NextAttemptAt = _clock.UtcNow + MaxBackoff
        });
    }
}
