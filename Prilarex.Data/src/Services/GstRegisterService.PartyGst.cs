using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class GstRegisterService : ServiceBase
{
    /// <summary>The parties with their GST number and tax state. <paramref name="kind"/>
    /// narrows the list, and <paramref name="problemsOnly"/> keeps only the rows that
    /// carry a problem.</summary>
    public async Task<IReadOnlyList<PartyGstRow>> PartyGstListAsync(Session s, PartyKind? kind = null, bool problemsOnly = false)
    {
        RequireRole(s, UserRole.Manager, "Party GST No. / State");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);

        // The list is loaded before sorting because the name order uses a .NET string comparer,
        // which cannot run in the database.
        var parties = await db.Parties.AsNoTracking()
            .Where(p => p.Active && (kind == null || p.Kind == kind)).ToListAsync();
        // Each row carries the party's own GSTIN and state code, as the line edits them; its
        // supply is the one its bills take (SupplyFor). The problem filter runs after the rows
        // are built because the problem is read from each row.
        return parties.OrderBy(p => p.Kind).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new PartyGstRow(p.Id, p.Kind, p.Name, p.Phone, p.Gstin, p.StateCode, TypeWords(p.RegType, p.Gstin),
                SalesService.SupplyFor(store, p) == SupplyType.InterState ? "Inter" : "Intra", PartyProblem(p)?.Problem, p.Version)
                { RegType = p.RegType })
            .Where(r => !problemsOnly || r.Problem != null).ToList();
    }

#if OTHER_VERSION // another version of PartyGstListAsync, on a three-argument PartyGstRow and Gstr3bService helpers (CleanGstin, StateCodeValue, GstinN, CodeN) that exist nowhere
    /// <summary>The parties with their GST number and tax state. <paramref name="kind"/>
    /// narrows the list, and <paramref name="problemsOnly"/> keeps only the rows that
    /// carry a problem.</summary>
    public async Task<IReadOnlyList<PartyGstRow>> GetPartiesAsync(Session s, PartyKind? kind = null, bool problemsOnly = false)
    {
        RequireRole(s, UserRole.Manager, "Party GST No. / State");
        await using var db = Dbs.Create();
        var store = await StoreAsync(db, s.StoreId);
        byte shop = Gstr3bService.ShopState(store);

        // The list is loaded before sorting because the name order uses a .NET string comparer,
        // which cannot run in the database.
        var parties = await db.Parties.AsNoTracking()
            .Where(p => p.Active && (kind == null || p.Kind == kind)).ToListAsync();
        // A party with no state code falls back to the store's, then to the shop
        // state. The problem filter runs after the rows are built because the problem is read from
        // each row.
        return parties.OrderBy(p => p.Kind).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new PartyGstRow(p,
                Gstr3bService.CleanGstin(p.GstinN),
                Gstr3bService.StateCodeValue(p.CodeN) ?? Gstr3bService.StateCodeValue(store.CodeN) ?? shop))
            .Where(r => !problemsOnly || r.Problem != null).ToList();
    }

#endif

    /// <summary>
    /// The Duties &amp; Taxes ledgers (input GST, output CGST, SGST, IGST and cess, and any ledger put
    /// under that group) for the period: the balance brought forward, the period's debits and
    /// credits, and the balance carried, from the posted journal. Enter opens the ledger.
    /// </summary>
    public virtual async Task<ReportTable> DutiesAndTaxesAsync(DateOnly from, DateOnly to)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();
        var group = await db.AccountGroups.AsNoTracking().Where(g => g.Code == Grp.DutiesTaxes)
            .Select(g => (Guid?)g.Id).FirstOrDefaultAsync();
        // A seeded ledger with no group yet still stands under Duties & Taxes by its code.
        var seeded = Grp.SystemLedgers.Where(x => x.Value == Grp.DutiesTaxes).Select(x => x.Key).ToList();
        var accounts = (await db.Accounts.AsNoTracking()
                .Where(a => (group != null && a.GroupId == group) || (a.GroupId == null && seeded.Contains(a.Code)))
                .ToListAsync())
            .OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
        var ids = accounts.Select(a => a.Id).ToList();
        // Every journal line of these ledgers up to To; what is dated before From is the opening.
        var lines = await db.JournalLines.AsNoTracking()
            .Where(l => ids.Contains(l.AccountId))
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.BusinessDate <= to), l => l.EntryId, e => e.Id,
                (l, e) => new { l.AccountId, e.BusinessDate, l.Debit, l.Credit })
            .ToListAsync();
        var t = new ReportTable
        {
            Title = "Duties & Taxes, " + Dates(from, to),
            Columns =
            [
                new ReportColumn("Code", ColKind.Text, false),
                new ReportColumn("Ledger", ColKind.Text, false),
                new ReportColumn("Opening", ColKind.DrCr, false),
                new ReportColumn("Debit", ColKind.Money, false),
                new ReportColumn("Credit", ColKind.Money, false),
                new ReportColumn("Closing", ColKind.DrCr, false),
            ],
            Basis = "The GST ledgers as the books keep them: input GST is a debit (credit to take), output GST a credit (tax owed). Opening is the balance before From. Enter opens the ledger.",
        };
        foreach (var a in accounts)
        {
            var mine = lines.Where(l => l.AccountId == a.Id).ToList();
            var opening = mine.Where(l => l.BusinessDate < from).Sum(l => l.Debit - l.Credit);
            var debit = mine.Where(l => l.BusinessDate >= from).Sum(l => l.Debit);
            var credit = mine.Where(l => l.BusinessDate >= from).Sum(l => l.Credit);
            var closing = opening + debit - credit;
            // Balances are debit less credit, so the Dr/Cr columns show input GST as Dr and
            // output GST as Cr.
            t.Rows.Add(new ReportRow([a.Code, a.Name, opening, debit, credit, closing]));
        }
        var totals = SumCells(t, t.Rows, 0, "Total");
        // Balances of credit-to-take and tax-owed ledgers mean nothing added together; only the
        // period's debits and credits are totalled.
        t.Totals = totals;
        return t;
    }

    /// <summary>Sales or purchases totalled by each line's GST rate — and by month
    /// when <paramref name="byMonth"/> is set — with a total row.</summary>
    public async Task<ReportTable> RateSummaryAsync(GstSide side, DateOnly from, DateOnly to, bool byMonth)
    {
        CheckDates(from, to);
        await using var db = Dbs.Create();

        var lines = (await DocsAsync(db, side, from, to))
            .SelectMany(d => d.Lines.Select(l => (Date: d.BusinessDate, Rate: l.TaxRate, Amount: Amt.Of(d, l))))
            .ToList();

        // These columns must stay in the same order as the cells added for each row below.
        var columns = new List<ReportColumn>();
        if (byMonth)
            columns.Add(new("Month", ColKind.Text, false));
        columns.Add(new("GST %", ColKind.Percent, false));
        columns.AddRange(Heads.Select(h => new ReportColumn(h, ColKind.Money, false)));
        columns.Add(new("Tax", ColKind.Money, false));

        var t = new ReportTable
        {
            Title   = $"{(side == GstSide.Sales ? "Sales" : "Purchases")} by GST rate{(byMonth ? " and month" : "")}, {Dates(from, to)}",
            Columns = columns,
            Basis   = "Each line's GST rate and tax as saved; credit notes and returns are taken off. Cancelled bills are left out.",
        };
        // Without byMonth the period is always the default date, so each rate gets one row
        // covering the whole range. With it, 14 and 28 March both fall under 1 March.
        var groups = lines
            .GroupBy(x => (Period: byMonth ? new DateOnly(x.Date.Year, x.Date.Month, 1) : default, x.Rate))
            .OrderBy(g => g.Key.Period).ThenBy(g => g.Key.Rate);
        foreach (var g in groups)
        {
            var sum = Amt.Sum(g.Select(x => x.Amount));
            var cells = new List<object>();
            if (byMonth)
                cells.Add(Month(g.Key.Period));
            cells.Add(g.Key.Rate);
            cells.AddRange(sum.Cells);
            cells.Add(sum.Tax);
            t.Rows.Add(new ReportRow(cells.ToArray(), null, null, null, null, null));
        }
        t.Totals = SumCells(t, t.Rows, 0, "Total");
        return t;
    }
}
