using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

// The entry books (the Day book's named shelves: sale, purchase, receipt, payment, contra, the
// notes and the journal) and the cash and bank book.

public partial class ReportService
{
    /// <summary>
    /// One of the <see cref="EntryBooks"/> for a period: one row per voucher in posting order,
    /// with its cancellations, on the debit or the credit side as the voucher falls. Narrowed to
    /// one party or to one user where given; <paramref name="users"/> adds who entered each
    /// voucher, <paramref name="detail"/> the item lines under it.
    /// </summary>
    public virtual async Task<ReportTable> EntryBookAsync(string book, DateOnly from, DateOnly to,
        Guid? partyId = null, Guid? userId = null, bool users = false, bool detail = false)
    {
        if (!EntryBooks.TryGetValue(book, out var shelf))
            throw new PrilarexException("There is no such book.");
        var types = shelf.Types;
        await using var db = Dbs.Create();
        var docs = await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.BusinessDate >= from && d.BusinessDate <= to
                && (types.Contains(d.Type) || d.Type == DocType.Cancellation)
                && (partyId == null || d.PartyId == partyId)
                && (userId == null || d.UserId == userId))
            .OrderBy(d => d.PostedAt).ToListAsync();
        // A cancellation belongs to the book of the voucher it cancels.
        var cancelled = docs.Where(d => d.Type == DocType.Cancellation && d.OriginalDocId != null)
            .Select(d => d.OriginalDocId!.Value).Distinct().ToList();
        var originals = cancelled.Count == 0 ? new Dictionary<Guid, DocType>()
            : await db.Documents.AsNoTracking().Where(d => cancelled.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Type);
        docs = docs.Where(d => d.Type != DocType.Cancellation
            || d.OriginalDocId is { } o && originals.TryGetValue(o, out var t) && types.Contains(t)).ToList();
        var names = users ? await UserNamesAsync(db) : null;
        // The item lines are read only when asked for, for the vouchers listed.
        var ids = docs.Select(d => d.Id).ToList();
        var lines = detail
            ? (await db.DocumentLines.AsNoTracking().Where(l => ids.Contains(l.DocumentId)).ToListAsync())
                .ToLookup(l => l.DocumentId)
            : null;
        var table = new ReportTable
        {
            Title = $"{shelf.Title} {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new("Date", ColKind.Date), new("Type"), new("Party / details"), new("No. / remark"),
                new("Debit", ColKind.Money), new("Credit", ColKind.Money),
                .. users ? new ReportColumn[] { new("Entered by") } : [],
            ],
        };
        foreach (var d in docs)
        {
            var amount = BookAmount(d);
            var debit = DebitSide(d);
            object?[] cells = [d.BusinessDate, DocTypes.Name(d.Type), BookParty(d), BookRemark(d),
                debit ? amount : null, debit ? null : amount];
            if (names is not null) cells = [.. cells, names.GetValueOrDefault(d.UserId, "")];
            table.Rows.Add(new ReportRow(cells, d.Id, DrillPartyId: d.PartyId, Note: d.Narration));
            if (lines is null) continue;
            foreach (var l in lines[d.Id].OrderBy(l => l.LineNo))
            {
                object?[] item = [null, "", "   " + l.ProductName, $"{l.Qty:0.###} × {l.UnitPrice:0.00} = {l.LineTotal:0.00}", null, null];
                if (names is not null) item = [.. item, ""];
                table.Rows.Add(new ReportRow(item, d.Id, l.ProductId));
            }
        }
        return table;
    }

    /// <summary>
    /// The ledger day book: the Day book's entries for a period gathered by party or ledger, one
    /// row each with its debit and credit totals and its number of entries; a party's row opens
    /// that party's day book.
    /// </summary>
    public virtual async Task<ReportTable> LedgerDayBookAsync(DateOnly from, DateOnly to)
    {
        var book = await EntryBookAsync("day", from, to);
        var table = new ReportTable
        {
            Title = $"Ledger day book {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = [new("Party / ledger"), new("Debit", ColKind.Money), new("Credit", ColKind.Money), new("Entries", ColKind.Int)],
            Basis = "The Day book's entries by party or ledger: what went on each side and how many entries. Enter opens a party's day book.",
        };
        // A party is one row whatever name its entries carry; entries with no party go by the
        // name the Day book shows for them.
        foreach (var g in book.Rows.GroupBy(r => r.DrillPartyId?.ToString() ?? (string)r.Cells[2]!)
                     .OrderBy(g => (string)g.First().Cells[2]!, StringComparer.OrdinalIgnoreCase))
        {
            var party = g.First().DrillPartyId;
            table.Rows.Add(new ReportRow([g.First().Cells[2], g.Sum(r => r.Cells[4] as decimal? ?? 0m),
                    g.Sum(r => r.Cells[5] as decimal? ?? 0m), g.Count()],
                DrillPartyId: party, Next: party is { } id ? new DrillTo("book.day", $"party={id}", from, to) : null));
        }
        table.Totals = ["Total", Sum(table, 1), Sum(table, 2), book.Rows.Count];
        return table;
    }

    /// <summary>
    /// The cash and bank accounts and what each holds up to a date, one row a ledger; a row opens
    /// its ledger for the month of that date.
    /// </summary>
    public virtual async Task<ReportTable> CashBankAsync(DateOnly upto)
    {
        await using var db = Dbs.Create();
        var codes = await LedgerService.CashBankCodesAsync(db);
        var accounts = await db.Accounts.AsNoTracking().Where(a => codes.Contains(a.Code))
            .OrderBy(a => a.Code).ToListAsync();
        var accountIds = accounts.Select(a => a.Id).ToList();
        var sums = await db.JournalLines.AsNoTracking()
            .Where(l => accountIds.Contains(l.AccountId))
            .Join(db.JournalEntries.Where(e => e.BusinessDate <= upto), l => l.EntryId, e => e.Id, (l, e) => l)
            .GroupBy(l => l.AccountId)
            .Select(g => new { g.Key, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) })
            .ToDictionaryAsync(x => x.Key);
        var table = new ReportTable
        {
            Title = $"Cash & bank book up to {upto:dd-MM-yyyy}",
            Columns = [new("Ledger"), new("Debit", ColKind.Money), new("Credit", ColKind.Money), new("Balance", ColKind.DrCr)],
        };
        var month = new DateOnly(upto.Year, upto.Month, 1);
        foreach (var a in accounts)
        {
            var (dr, cr) = sums.TryGetValue(a.Id, out var s) ? (s.Debit, s.Credit) : (0m, 0m);
            table.Rows.Add(new ReportRow([a.Name, dr, cr, dr - cr],
                Next: new DrillTo("ledger-box", LedgerRef.Account(a.Code), month, upto)));
        }
        return table;
    }
    /// <summary>
    /// The credit notes, debit notes and advances not yet set against a bill, as on a date: what
    /// each was for, what of it has been adjusted and what is still pending. <paramref name="kind"/>
    /// is all, cn, dn or ad; <paramref name="parties"/> both, debtors or creditors; with
    /// <paramref name="negative"/> the pending sums, being the party's credit, show as minus.
    /// </summary>
    public virtual async Task<ReportTable> PendingAsync(DateOnly asOf, string kind, string parties, bool negative)
    {
        if (kind is not ("all" or "cn" or "dn" or "ad")) throw new PrilarexException("Choose all, credit notes, debit notes or advances.");
        if (parties is not ("both" or "debtors" or "creditors")) throw new PrilarexException("Choose customers, suppliers or both.");
        DocType[] types = kind switch
        {
            "cn" => [DocType.CreditNote, DocType.SaleReturn],
            "dn" => [DocType.DebitNote, DocType.PurchaseReturn],
            "ad" => [DocType.Receipt, DocType.Payment],
            _ => [DocType.CreditNote, DocType.SaleReturn, DocType.DebitNote, DocType.PurchaseReturn, DocType.Receipt, DocType.Payment],
        };
        await using var db = Dbs.Create();
        var docs = await db.Documents.AsNoTracking()
            .Where(d => types.Contains(d.Type) && d.Status == DocStatus.Posted && d.BusinessDate <= asOf && d.PartyId != null)
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.PostedAt).ToListAsync();
        var partyIds = docs.Select(d => d.PartyId!.Value).Distinct().ToList();
        var kinds = await db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Kind);
        // Only what was set off by the date counts as adjusted.
        var ids = docs.Select(d => d.Id).ToList();
        var adjusted = await db.Allocations.AsNoTracking().Where(a => ids.Contains(a.SourceDocId))
            .Join(db.Documents.Where(t => t.BusinessDate <= asOf), a => a.TargetDocId, t => t.Id, (a, t) => a)
            .GroupBy(a => a.SourceDocId).Select(g => new { g.Key, Amount = g.Sum(a => a.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Amount);
        var table = new ReportTable
        {
            Title = $"Pending C/N, D/N, advances as on {asOf:dd-MM-yyyy}",
            Columns = [new("Date", ColKind.Date), new("Type"), new("No."), new("Party"), new("Amount", ColKind.Money),
                new("Adjusted", ColKind.Money), new("Pending", ColKind.Money)],
        };
        var sign = negative ? -1m : 1m;
        foreach (var d in docs)
        {
            var side = kinds.GetValueOrDefault(d.PartyId!.Value);
            if (parties == "debtors" && side != PartyKind.Customer || parties == "creditors" && side != PartyKind.Supplier) continue;
            var done = adjusted.GetValueOrDefault(d.Id);
            var pending = d.Total - done;
            if (pending <= 0) continue;
            table.Rows.Add(new ReportRow([d.BusinessDate, DocTypes.Name(d.Type), d.DocNo, d.PartyName, d.Total, done, sign * pending],
                d.Id, DrillPartyId: d.PartyId, Note: d.Narration));
        }
        return table;
    }
}
