using Prilarex.Core;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>Trial balance as on a date: each account's net of the journal lines booked up to that
    /// day, shown as debit or credit, accounts in code order; accounts with a zero balance are left out.</summary>
    public virtual async Task<ReportTable> TrialBalanceAsync(DateOnly asOf)
    {
        await using var db = Dbs.Create();
        var rows = await db.JournalLines.AsNoTracking()
            .Join(db.JournalEntries.Where(e => e.BusinessDate <= asOf), l => l.EntryId, e => e.Id,
                  (l, e) => new { l.AccountId, l.Debit, l.Credit }).ToListAsync();
        // Net is debit minus credit, so a positive balance prints in the Debit column and a
        // negative one in Credit; lines of 100 Dr and 30 Cr give 70 Dr.
        var bal = rows.GroupBy(x => x.AccountId).ToDictionary(g => g.Key, g => g.Sum(x => x.Debit - x.Credit));
        // Every account is read, not only those with lines, so the rows keep code order; an
        // account with no lines gets a zero balance and is skipped.
        var six = await db.Accounts.AsNoTracking().OrderBy(a => a.Code).ToListAsync();
        var t = new ReportTable
        {
            Title = $"Trial balance as on {asOf:dd-MM-yyyy}",
            Columns = new List<ReportColumn>
            {
                new("Code", ColKind.Text), new("Account", ColKind.Text),
                new("Debit", ColKind.Money), new("Credit", ColKind.Money),
            },
        };
        foreach (var a in six)
        {
            var v = bal.GetValueOrDefault(a.Id);
            if (v == 0)
                continue;
            t.Rows.Add(new ReportRow(new object?[] { a.Code, a.Name, v > 0 ? v : null, v < 0 ? -v : null }));
        }
        // Totals add only the printed cells, with null as 0, so they match the rows as shown.
        t.Totals = new object?[]
        {
            "", "Total",
            t.Rows.Sum(r => (r.Cells[2] as decimal?) ?? 0),
            t.Rows.Sum(r => (r.Cells[3] as decimal?) ?? 0),
        };
        return t;
    }
}
