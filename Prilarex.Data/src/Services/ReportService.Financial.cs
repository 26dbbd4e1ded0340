/*
 * Builds financial reports from journal lines. The ledger query loads one account's lines,
 * optionally for one party, and joins each to its entry. It then works out the opening balance and
 * a running debit-minus-credit balance in memory. The outstanding query sums each party's debtors
 * or creditors lines up to a date, signed by party kind.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    public async Task<ReportTable> LedgerAsync(string accountCode, Guid? partyId, DateOnly from, DateOnly to)
    {
        await using var db = _factory.Create();
        var acc = await db.Accounts.AsNoTracking().SingleAsync(a => a.Code == accountCode);
        // No date filter is applied here: lines before `from` feed the opening balance, and lines
        // after `to` are dropped by the loop below.
        var lines = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == acc.Id && (partyId == null || l.PartyId == partyId))
            .Join(db.JournalEntries.AsNoTracking(), l => l.EntryId, e => e.Id,
                  (l, e) => new { e.BusinessDate, e.PostedAt, e.DocumentId, e.Narration, l.Debit, l.Credit })
            .ToListAsync();
        // Example: earlier lines with debit 100 and credit 30 give an opening of 70.
        var opening = lines.Where(l => l.BusinessDate < from).Sum(l => l.Debit - l.Credit);
        var party = partyId == null ? null : await db.Parties.FindAsync(partyId.Value);
        var t = new ReportTable
        {
            Title = party == null ? $"{acc.Name} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}" : $"Ledger: {party.Name}",
            Columns = new[]
            {
                new ReportColumn("Date", ColKind.Date), new ReportColumn("Particulars"),
                new ReportColumn("Debit", ColKind.Money), new ReportColumn("Credit", ColKind.Money),
                new ReportColumn("Balance", ColKind.Money),
            },
            Basis = "Balance shown as debit (+) / credit (−).",
        };
        // The opening row leaves its debit and credit cells null, so it adds nothing to the column
        // totals.
        t.Rows.Add(new ReportRow([from, "Opening balance", null, null, opening]));
        var running = opening;
        foreach (var l in lines.Where(l => l.BusinessDate >= from && l.BusinessDate <= to)
                               .OrderBy(l => l.BusinessDate).ThenBy(l => l.PostedAt))
        {
            // From an opening of 70, a credit of 50 brings the running balance to 20.
            running += l.Debit - l.Credit;
            t.Rows.Add(new ReportRow([l.BusinessDate, EntryWords(l.Narration),
                l.Debit == 0 ? null : l.Debit, l.Credit == 0 ? null : l.Credit, running],
                DocumentId: l.DocumentId));
        }
        t.Totals = ["Closing", null,
            t.Rows.Sum(r => (r.Cells[2] as decimal?).GetValueOrDefault()),
            t.Rows.Sum(r => (r.Cells[3] as decimal?).GetValueOrDefault()), running];
        return t;
    }

    public static async Task<Dictionary<Guid, decimal>> OutstandingAsync(Guid? partyId, DateOnly asOf, PartyKind kind, PrilarexDb db)
    {
        var code = kind == PartyKind.Customer ? AccountCode.Debtors : AccountCode.Creditors;
        // SingleAsync throws unless exactly one account has this code.
        var accId = await db.Accounts.Where(a => a.Code == code).Select(a => a.Id).SingleAsync();
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == accId && l.PartyId != null && l.Entry!.BusinessDate <= asOf
                        && (partyId == null || l.PartyId == partyId))
            .GroupBy(l => l.PartyId)
            .Select(g => new { PartyId = g.Key, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) })
            .ToListAsync();
        // Customers net debit minus credit, and other kinds net credit minus debit: debits of 500
        // and credits of 200 give a customer 300.
        return rows.ToDictionary(r => r.PartyId!.Value,
            r => kind == PartyKind.Customer ? r.Debit - r.Credit : r.Credit - r.Debit);
    }
}
