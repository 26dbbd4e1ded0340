using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

// Another version of DayCloseSummary, kept out of the build: DayCloseSummary.cs is the one
// the day-close screen and the home panel read, and the summary below is built in its shape.
#if false
public sealed record DayCloseSummary(
    DateOnly Date,
    decimal CashReceipts,
    decimal BankReceipts,
    IReadOnlyDictionary<string, decimal> ReceiptsByMode,
    int SaleCount,
    int ReturnCount,
    decimal SalesValue,
    decimal ReturnsValue,
    decimal ExpensesValue,
    decimal ReceiptsValue,
    decimal PaymentsValue,
    bool IsClosed,
    int Reopens,
    decimal? CountedCash,
    decimal? Difference);
#endif

public partial class AccountsService : ServiceBase
{
    public static async Task<DayCloseSummary> DaySummaryAsync(PrilarexDb db, Session s, DateOnly date)
    {
        // SingleAsync throws if no account has code "1000" or if more than one does, so the day
        // close cannot run without exactly one such account.
        var cash = await db.Accounts.Where(a => a.Code == "1000").Select(a => a.Id).SingleAsync();
        // Cash lines for every date are loaded so that both the day's movement and the running
        // balance up to the date come from one query.
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == cash)
            .Join(db.JournalEntries, l => l.EntryId, e => e.Id,
                (l, e) => new { e.BusinessDate, e.DocumentId, l.Debit, l.Credit })
            .ToListAsync();
        var cashDelta = rows.Where(x => x.BusinessDate == date).Sum(x => x.Debit - x.Credit);
        // Closing balance is the day's net plus all earlier nets, e.g. 500 earlier plus 120 today
        // gives 620.
        var closing = cashDelta + rows.Where(x => x.BusinessDate < date).Sum(x => x.Debit - x.Credit);
        var priorDifference = await PriorCashDifferenceAsync(db, date);
        // Differences recorded before this date are taken off, e.g. 620 with a prior difference of
        // 5 gives 615.
        var expected = closing - priorDifference;

        // Documents for the date at the session's store, with their tenders.
        var docs = await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.BusinessDate == date && d.StoreId == s.StoreId).ToListAsync();

        var sales = docs.Where(d => d.Type == DocType.Sale && d.Status == DocStatus.Posted).ToList();
        var returns = docs.Where(d => d.Type == DocType.SaleReturn && d.Status == DocStatus.Posted).ToList();
        // Documents that ModifyPairsAsync returns are left out of the counts, values and tender
        // totals.
        var (among, dates) = await SalesService.ModifyPairsAsync(db, [.. sales, .. returns]);
        var leaveOut = among;
        sales = sales.Where(d => !leaveOut.Contains(d.Id)).ToList();
        returns = returns.Where(d => !leaveOut.Contains(d.Id)).ToList();

        // Sum tenders for posted documents by their mode; refunds go under their own key.
        var byMode = sales.SelectMany(d => d.Tenders).GroupBy(t => t.Mode.ToString())
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Amount));
        // Refunds sit under their own "Refund" key so they never net against the sale tender of
        // the same mode.
        foreach (var t in returns.SelectMany(d => d.Tenders))
            byMode[$"Refund {t.Mode}"] = byMode.GetValueOrDefault($"Refund {t.Mode}") + t.Amount;

        var back = await SalesService.AdjustmentsAmongAsync(db, [.. sales, .. returns]);
        var adjust = back.Sum(a => a.Amount);
        // The adjustment is taken from both Cash and Refund Cash, and a key left at exactly zero
        // is removed. For example, Cash 300, Refund Cash 50 and an adjustment of 50 give Cash 250,
        // no Refund Cash key, and Returns adjusted 50.
        if (adjust > 0m)
        {
            foreach (var mode in new[] { TenderMode.Cash.ToString(), $"Refund {TenderMode.Cash}" })
            {
                var left = byMode.GetValueOrDefault(mode) - adjust;
                if (left == 0m) byMode.Remove(mode); else byMode[mode] = left;
            }
            byMode["Returns adjusted"] = adjust;
        }

        // Each document's net cash movement for the day is counted, and Math.Abs below makes
        // credits count as positive. A document with no cash line adds 0.
        var drawer = rows.Where(x => x.BusinessDate == date)
            .GroupBy(x => x.DocumentId).ToDictionary(g => g.Key, g => g.Sum(x => x.Debit - x.Credit));

        decimal DayTotal(DocType type) =>
            docs.Where(d => d.Type == type && d.Status == DocStatus.Posted).Sum(d => Math.Abs(drawer.GetValueOrDefault(d.Id)));

        // Only a close that has not been reopened marks the day closed.
        var day = await db.DayCloses.AsNoTracking().FirstOrDefaultAsync(c => c.BusinessDate == date && !c.Reopened);

        return new DayCloseSummary(
            date,
            // The opening cash is the balance before the date: the closing less the day's movement.
            closing - cashDelta,
            expected,
            byMode,
            sales.Count,
            returns.Count,
            sales.Sum(d => d.Total),
            returns.Sum(d => d.Total),
            DayTotal(DocType.Expense),
            DayTotal(DocType.Receipt),
            DayTotal(DocType.Payment),
            day != null,
            dates.GetValueOrDefault(date),
            day?.CountedCash,
            day?.Difference);
    }
}
