using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>
/// Event pump: client pushes pending OutboxEvents to /api/v1/sync/ingest. A 401 or 403 stops the pump
/// and marks the sync status as recovering.
/// </summary>
public sealed partial class SyncClient
{
#if OTHER_VERSION // another version of SyncBatchAsync (SyncClient.SyncBatch), on types that exist nowhere (Guard, SyncBatchResult, OutboxStatus.Synced): left out of the build
    /// <summary>Drains pending outbox events, oldest first, in batches of at most 1 MB (the first event always goes).</summary>
    private async Task DrainOutboxHttp()
    {
        const int BatchMax = 100;
        const long BytesMax = 1_000_000;
        using var transfer = Guard.Begin(Guard.Transfer, ref _outboxDrainActive);
        if (transfer is null) return;
        using var db = await OpenAsync();
        var inst = await db.Installations.FirstAsync();
        if (!inst.Enrolled) return;
        var http = await NewClientAsync(inst);
        while (true)
        {
            var batch = await db.Outbox.Where(o => o.Status == OutboxStatus.Pending).OrderBy(o => o.Seq).Take(BatchMax).ToListAsync();
            if (batch.Count == 0) break;
            var items = new List<Prilarex.Core.Sync.SyncEvent>();
            int bytes = 0;
            // The running byte total stops the batch at the first event that pushes it past
            // BytesMax; the first event always stays so an oversized payload cannot stall the
            // queue. Length counts chars, not encoded bytes.
            batch = batch.TakeWhile(o => (bytes += o.PayloadJson.Length) <= BytesMax || o == batch[0]).ToList();
            foreach (var o in batch)
            {
                // An empty payload has nothing to send, so it is marked Synced locally without a
                // request.
                if (o.PayloadJson == "") { o.Status = OutboxStatus.Synced; o.SyncedAt = DateTime.UtcNow; continue; }
                items.Add(new Prilarex.Core.Sync.SyncEvent(o.Seq, o.EventId, o.EntityType, o.EntityId, o.EntityVersion, o.EventType, o.CreatedAt,
                    JsonSerializer.Deserialize<JsonElement>(o.PayloadJson)));
            }
            // A batch of only empty payloads is saved and the loop fetches the next pending
            // events.
            if (items.Count == 0) { await db.SaveChangesAsync(); continue; }
            var req = new Prilarex.Core.Sync.SyncBatchRequest(inst.InstallUuid, inst.Epoch, items, null);
            var r = await http.PostAsJsonAsync("api/v1/sync/ingest", req);
            // Refused access ends the drain with events left Pending, so they are sent again after
            // recovery.
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized || r.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                StampStatus(db, s => s with { State = SyncState.Recovering }); break;
            }
            r.EnsureSuccessStatusCode();
            var res = await r.Content.ReadFromJsonAsync<Prilarex.Core.Sync.SyncBatchResult>();
            // With no result body nothing is marked, so the loop refetches and resends the same
            // batch.
            if (res is null) continue;
            var now = DateTime.UtcNow;
            foreach (var outcome in res.Results)
            {
                if (outcome.Result != EventResult.Conflict) continue;
                // Only conflicts are read from the result; any event the server returned without a
                // conflict is treated as accepted below.
                foreach (var o in batch.Where(o => o.Seq == outcome.Seq && o.Status != OutboxStatus.Synced))
                { o.Status = OutboxStatus.Conflict; o.ConflictNote = outcome.Message; o.ConflictAt = now; }
            }
            // Never rewrite a conflict as Synced.
            foreach (var o in batch.Where(o => o.Status != OutboxStatus.Synced && o.Status != OutboxStatus.Conflict)) { o.Status = OutboxStatus.Synced; o.SyncedAt = now; }
            await db.SaveChangesAsync();
        }
    }
#endif

    /// <summary>Whether anything changed since the last online backup, and the oldest such change.</summary>
    private static async Task<(bool Changed, DateTime? Oldest)> ChangesAfterAsync(PrilarexDb db, OnlineBackupState state, CancellationToken ct)
    {
        var outbox = await db.Outbox.Where(o => o.Seq > state.Seq).MinAsync(o => (DateTime?)o.CreatedAt, ct);
        // The backup's own audit entries are skipped so recording a backup does not count as a
        // change.
        var audit = await db.AuditLogs.Where(a => a.Id > state.AuditId && a.Action != "backup.online").MinAsync(a => (DateTime?)a.At, ct);
        var drawer = await db.DrawerEvents.Where(d => d.Id > state.DrawerId).MinAsync(d => (DateTime?)d.At, ct);
        // The earliest of the three sources is taken, each converted with Utc first.
        var oldest = new[] { outbox, audit, drawer }.Where(t => t.HasValue).Select(t => (DateTime?)Utc(t.Value)).Min();
        if (oldest.HasValue) return (true, oldest);
        // Settings changes report Changed with no timestamp.
        var (_, increments, removed) = SettingsSince(await db.Settings.AsNoTracking().ToListAsync(ct), state);
        return (increments.Count + removed.Count > 0, null);
    }
}
