using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services
{
    /// <summary>
    /// Read-only reporting queries for UI screens.
    /// </summary>
    public partial class QueryService
    {
#if false // Another version of ReplacedByNumbersAsync (QueryService.cs): bills replaced under another number, told by an Amendment type that DocType does not have.
        /// <summary>
        /// Returns <c>OriginalDocId → DocNo</c> for each bill among
        /// <paramref name="billIds"/> that has an amendment carrying a
        /// different document number. Bills with no amendment history are
        /// omitted.
        /// </summary>
        public async Task<Dictionary<Guid, string>> GetAmendedFromMapAsync(IReadOnlyList<Guid> billIds) 
        {
            var result = new Dictionary<Guid, string>();
            // Empty input returns an empty map without opening a context.
            if (billIds.Count == 0) return result;

            await using var db = dbs.Create();

            var originals = await (from d in db.Documents.AsNoTracking()
                                   where billIds.Contains(d.Id)
                                   select d).ToDictionaryAsync(d => d.Id, d => d.DocNo);

            var amended = await (from d in db.Documents.AsNoTracking()
                                 where d.Type == DocType.Amendment
                                    && d.OriginalDocId != null
                                    && billIds.Contains(d.OriginalDocId!.Value)
                                 select new { d.OriginalDocId, d.DocNo }).ToListAsync();

            foreach (var item in amended)
            {
                // A bill missing from originals yields null here, so any amendment of it is kept.
                // Amendments that reuse the bill's own number are skipped.
                if (originals.GetValueOrDefault(item.OriginalDocId!.Value) != item.DocNo)
                    result.TryAdd(item.OriginalDocId.Value, item.DocNo);
            }

            return result;
        }
#endif

        /// <summary>
        /// Quantity and free quantity already returned against each line of
        /// the sale <paramref name="saleId"/>, keyed by the original line Id.
        /// Only posted sale and purchase returns are counted.
        /// </summary>
        public virtual async Task<Dictionary<Guid, (decimal Quantity, decimal Free)>> ReturnedAsync(Guid saleId)
        {
            await using var db = dbs.Create();

            var ids = await db.DocumentLines.AsNoTracking()
                .Where(l => l.DocumentId == saleId)
                .Select(l => l.Id)
                .ToListAsync();

            // Left as a query so the join below runs in the database. It filters on status and
            // type only; lines are matched to the sale through OriginalLineId.
            var returnDocs = db.Documents
                .Where(x => x.Status == DocStatus.Posted && (x.Type == DocType.SaleReturn || x.Type == DocType.PurchaseReturn));

            var returned = await db.DocumentLines.AsNoTracking()
                .Where(l => l.OriginalLineId != null && ids.Contains(l.OriginalLineId.Value))
                .Join(returnDocs, l => l.DocumentId, x => x.Id, (l, x) => new { l.OriginalLineId, l.Qty, l.TypedFreeQty })
                .ToListAsync();

            // Lines on the same original line are summed, e.g. returns of 2 and 3 give 5. Lines
            // never returned get no entry.
            return returned
                .GroupBy(x => x.OriginalLineId!.Value)
                .ToDictionary(g => g.Key, g => (g.Sum(x => x.Qty), g.Sum(x => x.TypedFreeQty)));
        }
    }
}
