using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;
namespace Prilarex.Data.Sync;
/// <summary>
/// Store → server push. Reads the outbox in commit order, groups into batches that share
/// the epoch of the first pending row, from that row's Seq upward.
/// Large event payloads are hydrated only for the current batch.
/// </summary>
public sealed partial class SyncClient
{
    /// <summary>Pushes the outbox batch by batch: build the next run, hydrate its payloads,
    /// post it, apply the outcomes. Stops when nothing is pending or the token is cancelled.</summary>
    private async Task SyncBatchAsync(HttpClient http, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // 1. Build the next batch from a short-lived context.
            List<OutboxEvent> batch;
            await using (var scan = _dbFactory.Create())
            {
                var first = await scan.Outbox.AsNoTracking()
                    .Where(o => o.Status == OutboxStatus.Pending).OrderBy(o => o.Seq).FirstOrDefaultAsync(ct);
                if (first is null)
                    return;

                Faults.Hit("sync.before-batch");

                // Only rows sharing the first pending row's epoch, from its Seq upward, so one
                // request never spans two epochs.
                batch = await scan.Outbox.AsNoTracking()
                    .Where(o => o.Status == OutboxStatus.Pending
                             && o.Epoch == first.Epoch
                             && o.Seq >= first.Seq)
                    .OrderBy(o => o.Seq).Take(Protocol.MaxBatchEvents).ToListAsync(ct);
            }
            if (batch.Count == 0) continue;

            // An empty payload means the row was stored without its full content. Only
            // "document.posted" can be rebuilt; any other type, or a rebuild returning null, stops
            // the whole sync rather than skipping the row.
            foreach (var o in batch.Where(o => o.PayloadJson == ""))   // hydrate only what leaves
            {
                var full = o.EventType == "document.posted"
                    ? await DocumentPayloadAsync(o.EntityId, ct) : null;
                if (full is null)
                    throw new SyncProtocolException($"Change #{o.Seq} is no longer on this computer in full. Call Melrotro support.");
                o.PayloadJson = full;
            }

            // Bound the request's byte size as well as the row count.
            const long maxRequestBytes = 512L * 1024;
            long bytes = 0;
            // Stops at the first row after the first that would overflow, so the batch stays a
            // gap-free run of Seq and never empty. Each row is charged its payload length plus
            // 256 for its envelope. With
            // 100,000-character payloads, five rows total 501,280 and fit under 524,288; a sixth
            // would make 601,536, so five are sent.
            batch = batch.TakeWhile((o, i) => (bytes += o.PayloadJson.Length + 256) <= maxRequestBytes || i == 0).ToList();

            var req = new SyncBatchRequest(1, batch[0].StoreId, batch[0].InstallationId, batch[0].Epoch,
                batch.Select(o => new SyncEvent(o.Seq, o.EventId, o.EntityType, o.EntityId, o.EntityVersion, o.EventType, o.CreatedAt,
                    JsonSerializer.Deserialize<JsonElement>(o.PayloadJson))).ToList());

            // Counts pending rows across all epochs, not only this batch.
            int pending;
            await using (var scan = _dbFactory.Create())
                pending = await scan.Outbox.CountAsync(o => o.Status == OutboxStatus.Pending, ct);

            using var httpReq = new HttpRequestMessage(HttpMethod.Post, "api/v1/sync/batch");
            httpReq.Content = JsonContent.Create(req, options: Prilarex.Core.Json.Options);
            httpReq.Headers.Add("X-Prilarex-Pending", pending.ToString());
            var res = await http.SendAsync(httpReq, ct);

            Faults.Hit("sync.after-send");

            // Checked before the status code, so a store restored elsewhere wins over a conflict
            // or an error.
            var movedAt = await MovedAtAsync(res, ct);
            if (movedAt is not null)
                throw new SyncClient.RestoredElsewhereException(movedAt.Value);

            if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                var conflict = await res.Content.ReadFromJsonAsync<SyncBatchResponse>(Prilarex.Core.Json.Options, ct);
                if (conflict?.ExpectedSeq is { } exp)
                {
                    await using (var scan = _dbFactory.Create())
                    {
                        // Rows from the server's expected seq onward that were taken as sent go
                        // back to pending so the next pass sends them again.
                        var reopened = await scan.Outbox
                            .Where(o => o.Epoch == req.Epoch && o.Seq >= exp && o.Status == OutboxStatus.Acked
                                     && o.PayloadJson != "")
                            .ExecuteUpdateAsync(u => u.SetProperty(o => o.Status, OutboxStatus.Pending), ct);
                        // When no row could be reopened, CloseGapAsync gets a chance; if it also
                        // fails, the gap cannot be filled from this computer.
                        if (reopened == 0 && !await CloseGapAsync(scan, req.Epoch, exp, ct))
                            throw new SyncProtocolException($"Server expects change #{exp} which is no longer on this computer. Support action required.");
                    }
                    // The next pass rebuilds the batch from the outbox, starting at the reopened
                    // rows.
                    continue;
                }
                throw new SyncProtocolException(conflict?.Error ?? "Sync conflict");
            }
            res.EnsureSuccessStatusCode();

            var result = await res.Content.ReadFromJsonAsync<SyncBatchResponse>(Prilarex.Core.Json.Options, ct);

            await using (var db = _dbFactory.Create())
            {
                // All outcomes commit together. If the process dies before commit, the rows stay
                // pending and are sent again; the server then answers Duplicate, which counts as
                // accepted.
                await using var tx = await db.Database.BeginTransactionAsync(ct);
                var now = _clock.UtcNow;
                foreach (var r in result.Results)
                {
                    var row = await db.Outbox.SingleAsync(x => x.EventId == r.EventId, ct);
                    row.Attempts++;
                    // Duplicate means the server already holds the event, so it counts as
                    // accepted.
                    if (r.Outcome is EventOutcome.Applied or EventOutcome.Duplicate)
                    {
                        row.Status = OutboxStatus.Acked;
                        row.AckedAt = now;
                        row.LastError = "";
                    }
                    else
                    {
                        // Anything other than Acked or Duplicate is held aside, so it no longer
                        // blocks the pending rows behind it.
                        row.Status = OutboxStatus.Quarantined;
                        row.LastError = Safe(r.Reason ?? "rejected");
                    }
                }
                await db.SaveChangesAsync(ct);

                // Crash-point: outbox rows are saved, the transaction is not yet committed.
                Faults.Hit("sync.before-ack");
                await tx.CommitAsync(ct);
            }

            // An empty result marks nothing, so the same batch would be sent again on every pass.
            if (result.Results.Count == 0) throw new SyncProtocolException("Server acknowledged nothing.");
        }
    }
}
