using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;

namespace Prilarex.Data.Sync;

/// <summary>
/// The shop's end of cloud sync, and the thing that must never lose a sale. One pass, in order: ask the
/// cloud what state it knows (and replay anything it is missing); heal a divergence; publish anything
/// new; take any licence change. Then the next pass waits — 30 seconds after a success, doubling after
/// each failure up to 30 minutes, plus a little jitter. Connectivity loss is normal and accounting
/// continues; the outbox is the buffer.
/// </summary>
public sealed partial class SyncClient
{
    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    /// <summary>How often the running desktop renews its own licence.</summary>
    public static readonly TimeSpan LicenceRenewal = TimeSpan.FromHours(1);

    /// <summary>
    /// Three-part version, or empty when the assembly has none.
    /// </summary>
    public static string AppVersion { get; } = typeof(SyncClient).Assembly.GetName().Version?.ToString(3) ?? "";

    async Task Backoff(SyncState state, string error) => await SaveStatusAsync(s =>
    {
        var failures = s.ConsecutiveFailures + 1;
        // The exponent is capped at 10 before the 30-minute ceiling applies, so Math.Pow stays
        // small; 30 s doubles as 30, 60, 120 … and the sixth failure (960 s) is the last below
        // 1800 s, after which every delay is 30 minutes.
        var delay = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, MinBackoff.TotalSeconds * Math.Pow(2, Math.Min(failures - 1, 10))));
        // Up to 14 whole seconds of jitter; Next's upper bound is exclusive.
        delay += TimeSpan.FromSeconds(Random.Shared.Next(0, 15));
        return s with { State = state, LastError = error, ConsecutiveFailures = failures, NextAttemptAt = _clock.UtcNow + delay };
    });

    /// <summary>
    /// Keeps stored error text to at most 300 characters.
    /// </summary>
    static string Safe(string message) => message.Length <= 300 ? message : message[..300];

    /// <summary>No device credential on this computer: stop hammering, and say where the fix is.</summary>
    SyncStatus NeedsPairing(SyncStatus s) => s with
    {
        State = SyncState.NeedsPairing,
        LastError = "No device credential on this computer — connect again in Utilities › Connect to Melrotro (WhatsApp).",
        NextAttemptAt = _clock.UtcNow + MaxBackoff
    };

    /// <summary>One attempt, so "last attempted" cannot drift from "last successful" while sync is failing.</summary>
    SyncStatus Attempted(SyncStatus s) => s with { LastAttemptAt = _clock.UtcNow };

    /// <summary>One place a successful pass resets the bookkeeping.</summary>
    SyncStatus Reset(SyncStatus s) => s with
    {
        State = SyncState.Ok,
        LastSuccessAt = _clock.UtcNow,
        LastError = "",
        ConsecutiveFailures = 0,
        NextAttemptAt = null
    };

    /// <summary>
    /// A rejected credential waits the full maximum backoff, like a missing one, rather than
    /// climbing the failure ladder.
    /// </summary>
    SyncStatus Unauthorized(SyncStatus s) => s with
    {
        State = SyncState.NeedsPairing,
        LastError = "Device credential rejected — connect again in Utilities › Connect to Melrotro (WhatsApp).",
        NextAttemptAt = _clock.UtcNow + MaxBackoff
    };

    /// <summary>
    /// One pass of the sync cycle, in the order above: the cloud's state (and the clock beside it),
    /// healing what the cloud lacks, the outbox, then the licence. Connectivity loss is not an error
    /// to the caller: the status says what happened and when the next pass is due.
    /// </summary>
    public async Task<SyncStatus> RunOnceAsync(CancellationToken ct = default)
    {
        var config = await ConfigAsync();
        // Without a link there is nothing to send; the licence may still be renewed through the
        // renewal its activation left.
        if (config is null)
        {
            await RenewLicenceIfDueAsync(ct);
            return await StatusAsync();
        }
        await SaveStatusAsync(Attempted);
        if (Credentials.Read() is not { } token)
        {
            await SaveStatusAsync(NeedsPairing);
            return await StatusAsync();
        }
        try
        {
            using var http = Http(config.BaseUrl, token);
            var (state, offset) = await GetStateAsync(http, ct);
            await CheckClockAsync(offset, ct);
            await HealAsync(http, state, ct);
            await SyncBatchAsync(http, ct);
            await SaveStatusAsync(Reset);
        }
        catch (RestoredElsewhereException moved)
        {
            await MovedAwayAsync(moved.MovedAt);
        }
        catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            await SaveStatusAsync(Unauthorized);
        }
        catch (HttpRequestException e)
        {
            // An answer with a status is the cloud refusing; no answer at all is the network.
            await Backoff(e.StatusCode is null ? SyncState.Offline : SyncState.Error, Safe(e.Message));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            await Backoff(SyncState.Offline, "Prilarex Cloud did not answer in time");
        }
        catch (Exception e) when (e is SyncProtocolException or PrilarexException or System.Text.Json.JsonException)
        {
            await Backoff(SyncState.Error, Safe(e.Message));
        }
        // The licence is renewed whatever the outbox did: a change the cloud refused must not let
        // the licence run out.
        await RenewLicenceIfDueAsync(ct);
        return await StatusAsync();
    }

    /// <summary>What a restore from a backup left for the sync to pick up (<see cref="BackupService"/> writes it).</summary>
    sealed record RestorePending(int BackupEpoch, long NextSeq, DateTime TakenAt, int NewEpoch);

    /// <summary>
    /// Puts the cloud's picture and this computer's in line before anything new goes up. A shop
    /// restored from a backup here continues under a new epoch the cloud must be told about; within
    /// an epoch, changes this computer counts as delivered but the cloud does not hold go again.
    /// </summary>
    async Task HealAsync(HttpClient http, SyncStateResponse state, CancellationToken ct)
    {
        int epoch;
        RestorePending? restored;
        await using (var db = _dbFactory.Create())
        {
            epoch = (await db.Installations.AsNoTracking().SingleAsync(ct)).Epoch;
            restored = ReadJson<RestorePending>(await SettingsStore.GetAsync(db, "restore.pending"));
        }
        var known = state.Epochs.FirstOrDefault(e => e.Epoch == epoch);
        if (known is null && restored is not null && restored.NewEpoch == epoch)
        {
            await SaveStatusAsync(s => s with { State = SyncState.Recovering });
            // NextSeq is the last change the backup held (its manifest's LastOutboxSeq), so the new
            // epoch continues from there.
            var start = new StartEpochRequest(epoch, restored.BackupEpoch, restored.NextSeq, Utc(restored.TakenAt));
            using var resp = await http.PostAsJsonAsync("api/v1/sync/epoch", start, Json.Options, ct);
            if (await MovedAtAsync(resp, ct) is { } movedAt) throw new RestoredElsewhereException(movedAt);
            resp.EnsureSuccessStatusCode();
            await SaveStatusAsync(s => s with
            {
                RecoveryReport = $"Restored from a backup: epoch {restored.BackupEpoch} up to change #{restored.NextSeq} continues as epoch {epoch}.",
            });
            return;
        }
        // The cloud's last change of this epoch; everything acknowledged after it never arrived
        // there (the cloud restored its own copy, say) and is sent again. As with a refused batch,
        // only rows that still hold their content can go again; for the others the cloud's next
        // answer names the gap.
        var through = known?.LastSeq ?? 0L;
        int reopened;
        await using (var db = _dbFactory.Create())
            reopened = await db.Outbox
                .Where(o => o.Epoch == epoch && o.Seq > through && o.Status == OutboxStatus.Acked && o.PayloadJson != "")
                .ExecuteUpdateAsync(u => u.SetProperty(o => o.Status, OutboxStatus.Pending), ct);
        if (reopened > 0)
            await SaveStatusAsync(s => s with
            {
                State = SyncState.Recovering,
                RecoveryReport = $"Prilarex Cloud was missing {reopened} changes after change #{through}; they are sent again.",
            });
    }

    /// <summary>
    /// Renews this computer's licence with the cloud once every <see cref="LicenceRenewal"/>, through
    /// the installed link or the renewal its activation left. Nothing is asked for a practice shop,
    /// before the shop is set up, or when there is no way to ask.
    /// </summary>
    async Task RenewLicenceIfDueAsync(CancellationToken ct)
    {
        if (LicenceHere is not { } licence) return;
        var now = _clock.UtcNow;
        // A clock set back before the last ask does not hold renewals back.
        if (_licenceAskedAt is { } asked && now >= asked && now - asked < LicenceRenewal) return;
        if ((await licence.CheckAsync()).State is LicenceState.NoShop or LicenceState.Practice) return;
        var (baseUrl, bearer, _) = await OnlineBearerAsync(licence);
        if (bearer is null) return;
        _licenceAskedAt = now;
        try
        {
            using var http = Http(baseUrl, bearer);
            using var resp = await http.PostAsJsonAsync("api/v1/licence/renew",
                new LicenceRequest(licence.MachineId() ?? ""), Json.Options, ct);
            if (await MovedAtAsync(resp, ct) is { } movedAt)
            {
                await MovedAwayAsync(movedAt);
                await licence.NoteCheckAsync(false, LicenceService.CheckMovedAway);
                return;
            }
            await RenewedAsync(licence, resp, ct);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            await licence.NoteCheckAsync(false, LicenceService.CheckOffline);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException)
        {
            await licence.NoteCheckAsync(false, LicenceService.CheckUnreadable);
        }
    }

    sealed record OnlineRun(BackupService Backups, string BaseUrl, string Bearer, BackupKeyInfo? Key,
        BackupVerifier Verifier, bool Connected, DateTime Now);

    /// <summary>The cloud's account state, fetched even when there is nothing new to place, so that
    /// another machine restoring the shop is noticed — and <c>ClockOffsetMs</c>, the difference
    /// between the cloud's clock and this computer's. Half the round trip stands in for the travel
    /// time, so the figure means "the cloud's clock is with us when the shop says it is", not "our
    /// clocks are synchronized".</summary>
    async Task<(SyncStateResponse State, long ClockOffsetMs)> GetStateAsync(HttpClient http, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/v1/sync/state");
        await AddHealthAsync(req);
        // The timestamps bracket only SendAsync, so the round trip excludes building the request
        // and reading the body.
        var sent = _clock.UtcNow;
        var resp = await http.SendAsync(req, ct);
        var received = _clock.UtcNow;
        // A move is checked before EnsureSuccessStatusCode, so a restore elsewhere surfaces as its
        // own exception even when the status is not a success.
        if (await MovedAtAsync(resp, ct) is { } movedAt) throw new RestoredElsewhereException(movedAt);
        resp.EnsureSuccessStatusCode();
        var state = await resp.Content.ReadFromJsonAsync<SyncStateResponse>(Json.Options, ct)!;
        // The HTTP Date header wins and the body's ServerTime is only the fallback. That body
        // value is forced to Utc kind so the subtraction is not shifted by local time.
        var remote = resp.Headers.Date?.UtcDateTime
            ?? DateTime.SpecifyKind(state.ServerTime, DateTimeKind.Utc);
        var midpoint = sent + (received - sent) / 2;
        // With sent at 12:00:00.000 and received at 12:00:00.400 the midpoint is 12:00:00.200; a
        // remote Date of 12:00:01.200 gives +1000 ms. checked makes an absurd gap throw instead of
        // wrapping.
        return (state, checked((long)(remote - midpoint).TotalMilliseconds));
    }

    sealed class RestoredElsewhereException(DateTime movedAt)
        : Exception("The shop was restored on another computer.")
    {
        public DateTime MovedAt { get; } = movedAt;
    }

    sealed record IncrementMade(OnlineIncrement Increment, Guid Installation, long AuditId, long DrawerId,
        Dictionary<string, string> Hashes);

    sealed record Sent(bool Done, OnlineBackupResult? Result = null, BackupUploadRefusal? Refusal = null);

    /// <summary>Move quarantined events back to Pending — after their cause is fixed. Without this a transient
    /// poison event parks its batch and the stream goes quiet with no way to restart it.</summary>
    public async Task<int> RetryQuarantinedAsync()
    {
        await using var db = _dbFactory.Create();
        // This is one set-based update run in the database. It requeues every quarantined row at
        // once, whatever its cause.
        return await db.Outbox.Where(o => o.Status == OutboxStatus.Quarantined)
            .ExecuteUpdateAsync(u => u.SetProperty(o => o.Status, OutboxStatus.Pending));
    }

    /// <summary>
    /// Remove content from events the cloud has confirmed (<c>Acked</c>) once they are older than
    /// <paramref name="days"/>, storing <c>""</c>. Any Pending/Failed/Quarantined event is untouched.
    /// Returns the number of rows pruned.
    /// </summary>
    public async Task<int> PruneAsync(int days = 90)
    {
        await using var db = _dbFactory.Create();
        // A zero days value prunes every Acked row whose AckedAt is earlier than now.
        var cutoff = _clock.UtcNow.AddDays(-days);
        // The PayloadJson != "" test skips rows that are already pruned, so the count covers only
        // rows emptied by this call.
        return await db.Outbox.Where(o => o.Status == OutboxStatus.Acked && o.AckedAt < cutoff && o.PayloadJson != "")
            .ExecuteUpdateAsync(u => u.SetProperty(o => o.PayloadJson, ""));
    }
}
