using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    public async Task<Dictionary<Guid, decimal>> BalancesAsOfAsync(PrilarexDb db, PartyKind kind, DateOnly asOf, Guid? partyId = null)
    {
        var code = kind == PartyKind.Customer ? "1100" : "2000";
        // SingleAsync throws unless exactly one account has this code.
        var accId = await db.Accounts.AsNoTracking().Where(a => a.Code == code).Select(a => a.Id).SingleAsync();
        var lines = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == accId && l.PartyId != null && (partyId == null || l.PartyId == partyId))
            .Join(db.JournalEntries.Where(e => e.BusinessDate <= asOf), l => l.EntryId, e => e.Id, (l, e) => new { l.PartyId, l.Debit, l.Credit })
            .ToListAsync();
        var sign = kind == PartyKind.Customer ? 1 : -1;
        // Lines outside the account or with no party are already excluded, so PartyId is never
        // null here. Customers keep debit minus credit; suppliers are negated, e.g. debit 100,
        // credit 250 gives 150 owed.
        return lines.GroupBy(x => x.PartyId!.Value).ToDictionary(g => g.Key, g => sign * g.Sum(x => x.Debit - x.Credit));
    }

#if false // Left out of the build: another version of BatchesAsync (ReportService.Stock.cs), with no caller, written against a Move that has a Kind and a QtyDelta and against StockRate.FIFO/LIFO, none of which exist.
    public async Task<(ILookup<Guid, Batch> Batches, Dictionary<Guid, decimal> Stock)> FetchInventoryDataAsync(StockRate rate, PrilarexDb db, IEnumerable<Move> later)
    {
        // Only FIFO and LIFO need batches; other rates get empty results.
        if (rate != StockRate.FIFO && rate != StockRate.LIFO)
            return (Enumerable.Empty<Batch>().ToLookup(b => b.ProductId), new Dictionary<Guid, decimal>());

        var batches = (await db.Batches.AsNoTracking().ToListAsync()).ToLookup(b => b.ProductId);
        // Each later move's quantity is negated and summed per product, e.g. a sale of -5 after
        // asOf adds back 5.
        var stock = later.Where(m => m.Kind is MoveKind.Purchase or MoveKind.Transfer or MoveKind.Sale)
            .GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(m => -m.QtyDelta));

        return (batches, stock);
    }
#endif
}
