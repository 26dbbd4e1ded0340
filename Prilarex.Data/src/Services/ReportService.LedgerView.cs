using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>
    /// Builds one ledger for an account, narrowed to a single party when partyId is given.
    /// </summary>
    public virtual async Task<ReportTable> LedgerViewAsync(string accountCode, DateOnly from, DateOnly to, Guid? partyId, LedgerView view = LedgerView.Ledger)
    {
        await using var db = Dbs.Create();

        // SingleAsync throws if no account has this code, or if more than one does.
        var acc = await db.Accounts.AsNoTracking().SingleAsync(a => a.Code == accountCode);
        // Only an upper date bound is applied, so lines dated before from are kept as well; from
        // goes to LedgerTable separately.
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == acc.Id && (partyId == null || l.PartyId == partyId))
            .Join(db.JournalEntries.Where(e => e.BusinessDate <= to),
                  l => l.EntryId, e => e.Id,
                  (l, e) => new { e.BusinessDate, e.PostedAt, e.DocumentId, e.Narration, l.Debit, l.Credit })
            .ToListAsync();

        string title, headerTitle;
        string headerRef;
        if (partyId != null)
        {
            // The value is copied into a plain local so the query compares against a Guid rather
            // than the nullable.
            var pid = partyId.Value;
            var party = await db.Parties.AsNoTracking().SingleOrDefaultAsync(p => p.Id == pid);
            title = party?.Name ?? acc.Name;
            // An unknown party keeps the account-and-date-range header, while headerRef still
            // points at the party.
            headerTitle = party != null ? $"Ledger: {party.Name}" : $"{acc.Name} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
            headerRef = LedgerRef.Party(partyId.Value);
        }
        else
        {
            title = acc.Name; headerTitle = $"{acc.Name} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
            headerRef = LedgerRef.Account(accountCode);
        }

        // Only documents dated inside the range are looked up, not those behind earlier lines.
        var docIds = rows.Where(l => l.BusinessDate >= from).Select(l => l.DocumentId).Distinct().ToList();
        var docs = await db.Documents.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Type, d.Narration }).ToDictionaryAsync(d => d.Id);
        // Each entry names its document's type and carries the document's own narration as its note;
        // lines before the dates make only the opening balance and need neither.
        var ts = rows.Select(l => new LedgerEntry(l.BusinessDate, l.PostedAt, l.DocumentId,
            docs.TryGetValue(l.DocumentId, out var d) ? DocTypes.Name(d.Type) : "", l.Narration, l.Debit, l.Credit,
            d?.Narration ?? "")).ToList();

        return LedgerTable(title, headerTitle, headerRef, ts, from, to, view);
    }

    private static async Task<List<Move>> MovesAsync(PrilarexDb db, DateOnly from, DateOnly? to = null, Guid? productId = null)
    {
        var q = db.StockMovements.AsNoTracking().Where(m => m.Location == StockLocation.Saleable && m.BusinessDate >= from);
        if (to != null) { var t = to.Value; q = q.Where(m => m.BusinessDate <= t); }
        if (productId != null) { var pid = productId.Value; q = q.Where(m => m.ProductId == pid); }

        // Moves are returned in Seq order.
        return await q.OrderBy(m => m.Seq)
            .Select(m => new Move(m.Seq, m.ProductId, m.BatchId, m.DocumentId, m.DocumentLineId, m.Qty, m.Value, m.BusinessDate, m.PostedAt))
            .ToListAsync();
    }

#if false // Left out of the build: another version of ExpiringStockAsync (ReportService.ExpiryAndPerformance.cs), written against Batch.CurrentQty and an ExpiryAlertTable that exist nowhere.
    public async Task<ReportTable> ExpiryAlertAsync(DateOnly today, int days = 60)
    {
        await using var db = Dbs.Create();
        var batches = await db.Batches.AsNoTracking()
            .Where(b => b.CurrentQty > 0 && b.BatchNo != null && b.Expiry <= today.AddDays(days)).ToListAsync();
        var prodIds = batches.Select(b => b.ProductId).Distinct().ToList();
        var prods = await db.Products.AsNoTracking().Where(p => prodIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        return ExpiryAlertTable(today, days, batches);
    }
#endif
}
