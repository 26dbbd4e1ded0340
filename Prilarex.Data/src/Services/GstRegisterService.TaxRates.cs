/*
 * Builds the GST tax-rate report on active items. Last year's sales turnover sets the HSN digit
 * count passed to the HSN check. Each category's prevailing rate feeds the group check. The filter
 * picks which checks run and whether unflagged items are listed.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class GstRegisterService : ServiceBase
{
    public async Task<ReportTable> TaxRatesAsync(GstRateFilter filter)
    {
        await using var db = Dbs.Create();
        // FirstAsync throws when no store row exists, so the report needs one.
        var store = await db.Stores.AsNoTracking().FirstAsync();
        var max = await TurnoverLastYearAsync(db, store, FinancialYear.Today(Clock, store.TimeZone));
        int digits = GstCommon.HsnMinDigits(max);
        // Category is loaded eagerly because its name fills the Group column and the group-check
        // message.
        var products = await db.Products.AsNoTracking().Include(p => p.Category).Where(p => p.Active).ToListAsync();
        var mostly = products.Where(p => p.CategoryId is not null)
            .GroupBy(p => p.CategoryId!.Value)
            .Select(g =>
            {
                // Example: a group with five items at 18% and three at 12% yields 18. A 5/5 tie or
                // a group with a single rate yields null, so that group is left out of the
                // dictionary.
                var rates = g.GroupBy(p => p.TaxRate).Select(r => (Key: r.Key, Count: r.Count()))
                    .OrderByDescending(r => r.Count).ToList();
                return (Group: g.Key, Mostly: rates.Count > 1 && rates[0].Count > rates[1].Count ? (decimal?)rates[0].Key : null);
            })
            .Where(x => x.Mostly is not null)
            .ToDictionary(x => x.Group, x => x.Mostly!.Value);
        var report = new ReportTable
        {
            Title = "GST Tax Rates" + filter switch
            {
                GstRateFilter.RateNotOnList => ": GST % not on the GST list",
                GstRateFilter.NoHsn => ": items with no or a short HSN",
                GstRateFilter.DiffersFromGroup => ": GST % unlike the item's group",
                _ => "",
            },
            Columns =
            [
                new("GST %", ColKind.Percent, false),
                new("Item", ColKind.Text, false),
                new("Code", ColKind.Text, false),
                new("Group", ColKind.Text, false),
                new("Company", ColKind.Text, false),
                new("HSN", ColKind.Text, false),
                new("Cess %", ColKind.Percent, false),
                new("MRP", ColKind.Money, false),
                new("Check", ColKind.Text, false),
            ],
            Basis = "Items in Item Master by GST %, as they are now; saved bills keep their own rates. Enter opens the item. Masters › Item GST% / HSN updation changes many items at once, from a day you choose.",
        };
        // Rows are sorted by rate, then by name ignoring case.
        foreach (var p in products.OrderBy(p => p.TaxRate).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var check = filter switch
            {
                GstRateFilter.RateNotOnList => Issue(p),
                GstRateFilter.NoHsn => IssueHsn(p, digits),
                GstRateFilter.DiffersFromGroup => IssueGroup(p, mostly),
                _ => string.Join(" ", new[] { Issue(p), IssueHsn(p, digits), IssueGroup(p, mostly) }.OfType<string>()),
            };
            // With All, every item is listed; any other filter lists only items its check flagged.
            if (filter == GstRateFilter.All || check is not null)
                report.Rows.Add(new([p.TaxRate, p.Name, p.Sku, p.Category?.Name ?? "", p.Brand, p.Hsn, p.CessRate, p.Mrp, check ?? ""], null, p.Id));
        }
        // One entry per column; the item column reads "1 item" or "3 items".
        report.Totals = [null, $"{report.Rows.Count} item{(report.Rows.Count == 1 ? "" : "s")}", "", "", "", "", null, null, ""];
        return report;
    }

    /// <summary>An item whose GST % is not the rate most items of its group carry.</summary>
    private static string? IssueGroup(Product p, IReadOnlyDictionary<Guid, decimal> mostly)
    {
        // Null when the item has no group, its group has no usual rate, or the rates agree.
        if (p.CategoryId is not { } group || !mostly.TryGetValue(group, out var usual) || usual == p.TaxRate)
            return null;
        return $"GST {Pct(p.TaxRate)}, but most items of {p.Category?.Name ?? "its group"} are at {Pct(usual)}.";
    }

    // Last FY = the FY before the one carrying the Business date, by sales only.
    private static async Task<decimal> TurnoverLastYearAsync(Prilarex.Data.PrilarexDb db, Store store, DateOnly day)
    {
        // Example: day 2024-02-10 with FyStartMonth 4 gives fyStart 2023-04-01, so the range is
        // 2022-04-01 to 2023-03-31.
        DateOnly fyStart = new(day.Month >= store.FyStartMonth ? day.Year : day.Year - 1, store.FyStartMonth, 1);
        DateOnly last = fyStart.AddYears(-1), prev = fyStart.AddDays(-1);
        // Posted sales add their taxable value and posted sale returns subtract it. The sum runs
        // in memory after ToListAsync.
        return (await db.Documents.AsNoTracking()
            .Where(d => (d.Type == DocType.Sale || d.Type == DocType.SaleReturn) && d.Status == DocStatus.Posted && d.BusinessDate >= last && d.BusinessDate <= prev)
            .Select(d => new { d.Type, d.Taxable }).ToListAsync())
            .Sum(x => x.Type == DocType.Sale ? x.Taxable : -x.Taxable);
    }
}
