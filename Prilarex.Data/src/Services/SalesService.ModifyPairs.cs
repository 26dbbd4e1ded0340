/*
 * Flags same-day bill and return pairs within a given document set, and counts per return date the
 * distinct bills that returns point to. The first pass loads the referenced bills' dates and flags
 * a pair when the bill and its return share a business date and both are in the input. The second
 * pass queries stored returns by the input's date span and stores, whether or not they were passed
 * in.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>
    /// RETURN_AGAING — resolve each referenced bill's BusinessDate, classify
    /// each return against it, and return the flagged return-ids together with
    /// per-return-date flagged counts. <paramref name="docs"/> is the
    /// already-filtered set.
    /// </summary>
    internal static async Task<(HashSet<Guid> AgedReturnIds, Dictionary<DateOnly, int> AgedCountByReturnDate)>
        ModifyPairsAsync(PrilarexDb db, IReadOnlyCollection<Document> docs)
    {
        var aged = new HashSet<Guid>();
        var counts = new Dictionary<DateOnly, int>();
        // Min and Max below would throw on an empty sequence, so empty input returns here with
        // both results empty.
        if (docs.Count == 0) return (aged, counts);

        var returns = docs.Where(d => d.Type == DocType.SaleReturn && d.OriginalDocId != null).ToList();
        if (returns.Count > 0)
        {
            var billIds = returns.Select(d => d.OriginalDocId!.Value).Distinct().ToList();

            var bills = await db.Documents.AsNoTracking()
                .Where(d => billIds.Contains(d.Id))
                .Select(d => new { d.Id, d.DocNo, d.BusinessDate })
                .ToListAsync();

            // Every return posted against one of the referenced bills.
            var next = await db.Documents.AsNoTracking()
                .Where(d => d.Type == DocType.SaleReturn && d.OriginalDocId != null && billIds.Contains(d.OriginalDocId.Value))
                .Select(d => new { d.OriginalDocId, d.DocNo })
                .ToListAsync();
            // Keeps only bills that at least one stored return references; returns whose bill is
            // dropped here are never flagged.
            var billById = bills.Where(b => next.Any(n => n.OriginalDocId == b.Id)).ToDictionary(b => b.Id);

            var docIds = docs.Select(x => x.Id).ToHashSet();
            foreach (var r in returns)
            {
                // All three conditions must hold: the bill was found, it has the return's business
                // date, and the bill itself is among the input docs.
                if (billById.TryGetValue(r.OriginalDocId!.Value, out var origin) &&
                    origin.BusinessDate == r.BusinessDate &&
                    docIds.Contains(origin.Id))
                {
                    // Both the bill's id and the return's id go into the flagged set.
                    aged.Add(origin.Id);
                    aged.Add(r.Id);
                }
            }
        }

        var from = docs.Min(d => d.BusinessDate);
        var to = docs.Max(d => d.BusinessDate);
        var stores = docs.Select(d => d.StoreId).Distinct().ToList();

        var returnRows = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocType.SaleReturn && d.OriginalDocId != null
                && d.BusinessDate >= from && d.BusinessDate <= to && stores.Contains(d.StoreId))
            .Select(d => new { d.BusinessDate, d.OriginalDocId })
            .ToListAsync();
        // The flagged set may already be filled while the counts stay empty.
        if (returnRows.Count == 0) return (aged, counts);

        var first = await FirstBillsAsync(db, returnRows.Select(x => x.OriginalDocId!.Value).Distinct().ToList());
        foreach (var group in returnRows.GroupBy(x => x.BusinessDate))
        {
            // Ids found in the lookup are replaced before deduplication. Example: returns on one
            // date reference A, A and B; if B maps to A the count is 1, otherwise 2.
            counts[group.Key] = group
                .Select(x => first.TryGetValue(x.OriginalDocId!.Value, out var bill) ? bill : x.OriginalDocId!.Value)
                .Distinct()
                .Count();
        }

        return (aged, counts);
    }
}
