/*
 * Writes the documents of each business day in the filter range as vouchers to one TallyXml
 * stream, a day at a time. For each day it loads the non-challan documents with their lines and
 * tenders, their journal lines, the dates of the documents that cancelled them and the originals
 * of any cancellations. It then routes each document by type and status. Free-line values of sale
 * returns go into the _freeBack field, which persists across days.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services.Exports;

/// <summary>Streams each day's documents in the filter range as Tally vouchers.</summary>
internal sealed partial class TallyExport
{
    private async Task WriteVouchersAsync(Stream output, CancellationToken ct)
    {
        using var w = new TallyXml(output, "Vouchers");
        // Both ends are inclusive. If From is after To, no day runs but Finish still completes the
        // stream.
        for (var day = _r.From; day <= _r.To; day = day.AddDays(1))
        {
            ct.ThrowIfCancellationRequested();
            // A fresh context serves each day and is disposed when that iteration ends.
            await using var ctx = _svc.Dbs.Create();
            // Vouchers are written in posting order, with ties broken by document number.
            var posted = await ctx.Documents.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders)
                .Where(d => d.BusinessDate == day && d.Type != DocType.SaleChallan).OrderBy(d => d.PostedAt).ThenBy(d => d.Number).AsSplitQuery()
                .ToListAsync(ct);
            if (posted.Count == 0) continue;

            var ids = posted.Select(d => d.Id).ToList();
            // A lookup yields an empty sequence for a missing key, so a document with no journal
            // entries gets an empty journal.
            var whole = (await ctx.JournalLines.AsNoTracking()
                    .Join(ctx.JournalEntries.Where(e => ids.Contains(e.DocumentId)), l => l.EntryId, e => e.Id, (l, e) => new { e.DocumentId, l.AccountId, l.PartyId, l.Debit, l.Credit }).ToListAsync(ct))
                .Select(j => new JLine(j.DocumentId, j.AccountId, j.PartyId, j.Debit, j.Credit))
                .ToLookup(j => j.DocumentId);
            var cancelIds = posted.Where(d => d.Status == DocStatus.Cancelled && d.CancelledByDocId != null).Select(d => d.CancelledByDocId!.Value).ToList();
            // The empty collection skips the query when nothing on this day was cancelled.
            var cancelDays = cancelIds.Count == 0 ? []
                : await ctx.Documents.AsNoTracking().Where(d => cancelIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.BusinessDate, ct);
            var originalIds = posted.Where(d => d.Type == DocType.Cancellation && d.OriginalDocId != null).Select(d => d.OriginalDocId!.Value).ToList();
            var originals = originalIds.Count == 0 ? []
                : await ctx.Documents.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders).Where(d => originalIds.Contains(d.Id)).AsSplitQuery()
                    .ToDictionaryAsync(d => d.Id, ct);

            // Sale returns with free lines: sum, per line, the value their moves put back into saleable stock.
            var returns = posted.Concat(originals.Values).Where(d => d.Type == DocType.SaleReturn && d.Lines.Any(FreeLine)).ToList();
            // Distinct is needed because one return can be both posted today and the original of
            // today's cancellation.
            var freeOnly = returns.Select(d => d.Id).Distinct().ToList();
            if (freeOnly.Count > 0)
            {
                var freeLines = returns.SelectMany(d => d.Lines.Where(FreeLine)).Select(l => l.Id).ToHashSet();
                var moves = await ctx.StockMovements.AsNoTracking().Where(sm => freeOnly.Contains(sm.DocumentId) && sm.Location == StockLocation.Saleable && sm.DocumentLineId != null)
                    .Select(sm => new { Line = sm.DocumentLineId!.Value, sm.Value }).ToListAsync(ct);
                // Only saleable-location moves of free lines count. A line with moves worth 40 and
                // 60 stores 100.
                foreach (var g in moves.Where(f => freeLines.Contains(f.Line)).GroupBy(sm => sm.Line))
                    _freeBack[g.Key] = g.Sum(sm => sm.Value);
            }

            foreach (var d in posted)
            {
                var journal = whole[d.Id].ToList();
                // Documents matched by ChallanRules.Is or MrpLots.IsRecord produce nothing here.
                // Stock adjustments are reported through NotSent instead of written.
                if (ChallanRules.Is(d.Type) || MrpLots.IsRecord(d)) { }
                else if (d.Type == DocType.StockAdjustment) NotSent(d, "Stock adjustment", "Tally values stock from its own entries: enter it there as a Physical Stock or Stock Journal voucher.");
                else if (d.Type == DocType.Cancellation) Reversal(w, d, originals, journal);
                else if (d.Status == DocStatus.Cancelled)
                {
                    if (Superseded(d)) continue;
                    // A sale cancelled after To is written as saved, since its cancellation lies
                    // outside the export. Without a known canceller, the document's own in-range
                    // date applies, so it is written as cancelled only when IncludeCancelled is
                    // set.
                    if ((d.CancelledByDocId is { } c && cancelDays.TryGetValue(c, out var cd) ? cd : d.BusinessDate) > _r.To) AsSaved(w, d, journal);
                    else if (_r.IncludeCancelled) Write(w, Cancelled(d));
                }
                else AsSaved(w, d, journal);
            }
        }
        // Finish is skipped when cancellation or a query throws during the loop.
        w.Finish();
    }
}
