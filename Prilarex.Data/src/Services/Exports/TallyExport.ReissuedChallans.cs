using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services.Exports;

internal sealed partial class TallyExport
{
    // A challan is "changed" when it is linked to a tax bill that is still
    // live, or that was cancelled on/after start.
    static async Task<(HashSet<Guid> Old, HashSet<Guid> Changed)> LoadReissuedChallansAsync(
        PrilarexDb db, DateOnly start, CancellationToken ct)
    {
        var challans = await db.Documents.AsNoTracking()
            .Where(d => (d.Type == DocType.SaleChallan || d.Type == DocType.CounterChallan) && d.BusinessDate < start)
            .Select(d => d.Id)
            .ToListAsync(ct);
        // With no challans before start there is nothing to link, so both sets come back empty and
        // the later queries are skipped.
        if (challans.Count == 0) return ([], []);

        // Old link: a challan-ref line and its tax-bill copy share OriginalLineId.
        var bills = await (from cl in db.DocumentLines.AsNoTracking()
                           where challans.Contains(cl.DocumentId)
                           join bl in db.DocumentLines.Where(bl => bl.OriginalLineId != null)
                               on (Guid?)cl.Id equals bl.OriginalLineId
                           select new { Challan = cl.DocumentId, Bill = bl.DocumentId } into x
                           join b in db.Documents.Where(b =>
                                   b.Type == DocType.Sale
                                   && b.BusinessDate < start)
                               on x.Bill equals b.Id
                           select new
                           {
                               // One challan can appear in several rows, one per linked bill line;
                               // the sets below collapse the duplicates.
                               x.Challan,
                               b.Status,
                               b.CancelledByDocId
                           })
            .ToListAsync(ct);

        // Only cancelling document ids are fetched, deduplicated so several bills cancelled
        // together cost one lookup entry.
        var cancels = bills
            .Where(b => b.Status == DocStatus.Cancelled && b.CancelledByDocId.HasValue)
            .Select(b => b.CancelledByDocId!.Value)
            .Distinct()
            .ToList();
        // "Cancelled before the period" — OriginalLineId survives both old
        // cancel flows, so count a cancel only when it happened on/after start.
        var cancelledOn = cancels.Count == 0
            ? new Dictionary<Guid, DateOnly>()
            : await db.Documents.AsNoTracking()
                .Where(d => cancels.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.BusinessDate, ct);
        // A bill counts as changed if not cancelled, or if its cancelling document is dated on or
        // after start. A cancelled bill with no CancelledByDocId, or whose canceller wasn't
        // loaded, never counts.
        HashSet<Guid> changed = bills
            .Where(b =>
                b.Status != DocStatus.Cancelled ||
                (b.CancelledByDocId.HasValue &&
                    cancelledOn.TryGetValue(b.CancelledByDocId.Value, out var on) && on >= start))
            .Select(b => b.Challan)
            .ToHashSet();
        // Old holds every challan found, whether or not it is in Changed.
        return (challans.ToHashSet(), changed);
    }
}
