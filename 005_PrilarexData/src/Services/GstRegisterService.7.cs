using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Models;

namespace Prilarex.Data.Services;

public partial class GstRegisterService : ServiceBase
{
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
        // A party with no GST number or state code falls back to the store's, then to the shop
        // state. The problem filter runs after the rows are built because the problem is read from
        // each row.
        return parties.OrderBy(p => p.Kind).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new PartyGstRow(p,
                Gstr3bService.CleanGstin(p.GstinN) ?? Gstr3bService.CleanGstin(store.Gstin),
                Gstr3bService.StateCodeValue(p.CodeN) ?? Gstr3bService.StateCodeValue(store.CodeN) ?? shop))
            .Where(r => !problemsOnly || r.Problem != null).ToList();
    }

    /// <summary>Sales or purchases totalled by each line's GST rate — and by month
    /// when <paramref name="byMonth"/> is set — with a total row.</summary>
    public async Task<ReportTable> GetByRateAsync(GstSide side, DateOnly from, DateOnly to, bool byMonth)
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
