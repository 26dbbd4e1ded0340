using Prilarex.Core;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// The books, with their seams showing: for each screen, what it
/// counts and what it doesn't, so totals reconcile between reports instead of
/// agreeing to no one.
///
/// Public methods open their own scoped context because the UI's is disposed
/// across awaits.
/// </summary>
public partial class ReportService
{
    /// <summary>
    /// Stock position and valuation.
    /// Active items only.
    /// lowOnly: the purchasing worksheet's tighter cut: at or below reorder
    /// level, or under reordercover days of average daily sales, with order
    /// quantities. Daily sales are trailing 30-day issued base, or zero when no
    /// day is given.
    /// </summary>
    public async System.Threading.Tasks.Task<ReportTable> StockAsync(
        string? rack = null, bool lowOnly = false, System.DateOnly? today = null)
    {
        await using var db = Dbs.Create();
        // The rack filter compares against the upper-cased input, so it matches only racks stored
        // in upper case.
        var q = db.Products.AsNoTracking().Include(p => p.Category).Where(p => p.Active);
        if (!string.IsNullOrEmpty(rack))
            q = q.Where(p => p.Rack == rack.ToUpperInvariant());
        var items = await q.OrderBy(p => p.Rack).ThenBy(p => p.NameLower).ToListAsync();
        var daily = new Dictionary<System.Guid, decimal>();
        // Sales history is fetched only for the low-stock worksheet with a day given, and only
        // when some active item has ReorderDays above zero; otherwise every daily rate stays zero.
        if (lowOnly && today is { } day && items.Any(p => p.ReorderDays > 0))
        {
            // The window is the 30 days before today, excluding today itself: BusinessDate from
            // day−30 up to but not including day.
            var since = day.AddDays(-30);
            var ids = items.Where(p => p.ReorderDays > 0).Select(p => p.Id).ToList();
            var buf = await db.DocumentLines.AsNoTracking()
                .Where(l => ids.Contains(l.ProductId))
                .Join(db.Documents.Where(d => d.Type == DocType.Sale
                                              && d.Status == DocStatus.Posted
                                              && d.BusinessDate >= since && d.BusinessDate < day),
                      l => l.DocumentId, d => d.Id, (l, d) => new { l.ProductId, l.BaseQty })
                .ToListAsync();
            // Each rate divides by a fixed 30 regardless of how many days had sales, so 45 units
            // issued in the window gives 1.5 a day.
            daily = buf.GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.BaseQty) / 30m);
        }

        // Items with no sales in the window fall back to a rate of zero, so only the reorder level
        // and Max can flag them.
        if (lowOnly) items = items.Where(p => IsLow(p, daily.GetValueOrDefault(p.Id))).ToList();
        var cols = new List<ReportColumn> {
            new("Code", ColKind.Text), new("Item", ColKind.Text), new("Category", ColKind.Text),
            new("Rack", ColKind.Text), new("Unit", ColKind.Text), new("In stock", ColKind.Qty),
            new("Reorder at", ColKind.Qty), new("Avg cost", ColKind.Money, Cost: true),
            new("Stock value", ColKind.Money, Cost: true), new("MRP", ColKind.Money) };
        if (lowOnly) { cols.Add(new("Max", ColKind.Qty)); cols.Add(new("Order qty", ColKind.Qty)); }
        var t = new ReportTable {
            Title = lowOnly ? "Low stock / reorder"
                : (!string.IsNullOrEmpty(rack) ? $"Rack {rack}" : "Stock position and valuation"),
            Columns = cols,
            Basis = lowOnly
                ? "Items at or below Reorder at, or with less than their Days of sales (average of the last 30 days). Order qty: the item's Reorder qty, else up to its Days of sales, else up to its Max."
                : "Stock value at moving weighted-average cost (saleable stock only; damaged/expired goods are written off)." };
        foreach (var p in items)
        {
            var cells = new List<object?> { p.Sku, p.Name, p.Category?.Name ?? "", p.Rack, p.BaseUnit,
                                            p.OnHand, p.ReorderLevel, Rounding.Money(p.AvgCost),
                                            p.StockValue, Rounding.Money(p.Mrp) };
            // A Max of zero is shown as blank rather than 0.
            if (lowOnly) { cells.Add(p.MaxQty == 0m ? null : p.MaxQty); cells.Add(OrderQty(p, daily.GetValueOrDefault(p.Id))); }
            t.Rows.Add(new ReportRow(cells.ToArray(), DrillProductId: p.Id));
        }
        // The totals array must line up with the column list; only column 8, Stock value, is
        // summed, and the two extra worksheet columns get nulls.
        var totals = new List<object?> { "Total", Counts.Of(items.Count, "item"), null, null, null, null, null, null, Sum(t, 8), null };
        if (lowOnly) { totals.Add(null); totals.Add(null); }
        t.Totals = totals.ToArray();
        return t;
    }

    /// <summary>Low for the worksheet: at or below its Reorder at (where one is set), or holding less
    /// than its Days of sales at the daily rate given (where days are set).</summary>
    private static bool IsLow(Product p, decimal daily) =>
        (p.ReorderLevel > 0 && p.OnHand <= p.ReorderLevel)
        || (p.ReorderDays > 0 && p.OnHand < daily * p.ReorderDays);

    /// <summary>What to order: the item's Reorder qty, else enough for its Days of sales, else enough to
    /// fill it up to its Max; blank where none of them is set. A piece item orders whole units.</summary>
    private static decimal? OrderQty(Product p, decimal daily)
    {
        decimal? want = p.ReorderQty > 0 ? p.ReorderQty
            : p.ReorderDays > 0 && daily > 0 ? daily * p.ReorderDays - p.OnHand
            : p.MaxQty > 0 ? p.MaxQty - p.OnHand
            : null;
        if (want is not { } q) return null;
        q = Math.Max(0, q);
        return p.IsLoose ? q : Math.Ceiling(q);
    }

    /// <summary>
    /// GST summary over a range: taxable, CGST, SGST, IGST, Cess per side
    /// (outward = sales − sales returns; inward = purchases − purchase
    /// returns), per GST rate, from the frozen per-line amounts. Sales and
    /// returns net per rate. For filing, verify against GSTR-1/3B — this is a
    /// working summary, not a return.
    /// </summary>
    public async System.Threading.Tasks.Task<ReportTable> TaxSummaryAsync(
        System.DateOnly from, System.DateOnly to)
    {
        await using var db = Dbs.Create();
        // Only these four document types are loaded; every other type is left out of the summary.
        var docs = await DocsAsync(db, from, to,
            [DocType.Sale, DocType.SaleReturn, DocType.Purchase, DocType.PurchaseReturn]);
        var t = new ReportTable {
            Title = $"GST summary {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns = [new("Side", ColKind.Text), new("GST rate", ColKind.Percent),
                       new("Taxable", ColKind.Money), new("CGST", ColKind.Money),
                       new("SGST", ColKind.Money), new("IGST", ColKind.Money), new("Cess", ColKind.Money)],
            Basis = "Outward = sales − sales returns. Inward = purchases − purchase returns. "
                  + "For filing, verify against GSTR-1/3B; this is a working summary, not a return." };
        var sides = new[] { ("Outward", DocType.Sale, DocType.SaleReturn),
                            ("Inward", DocType.Purchase, DocType.PurchaseReturn) };
        // Outward rows are all added before Inward rows, each side ordered by ascending rate; a
        // side with no documents in the range adds no rows.
        foreach (var (tag, pos, neg) in sides)
        {
            // Returns enter with sign −1, so a rate whose returns exceed its sales or purchases
            // shows negative amounts rather than being dropped.
            var byRate = docs.Where(d => d.Type == pos || d.Type == neg)
                .SelectMany(d => d.Lines.Select(l => (sign: d.Type == pos ? 1 : -1, l)))
                .GroupBy(x => x.l.TaxRate).OrderBy(g => g.Key);
            foreach (var g in byRate)
                t.Rows.Add(new ReportRow(
                    [tag, g.Key, g.Sum(x => x.sign * x.l.Taxable), g.Sum(x => x.sign * x.l.Cgst),
                     g.Sum(x => x.sign * x.l.Sgst), g.Sum(x => x.sign * x.l.Igst), g.Sum(x => x.sign * x.l.Cess)]));
        }
        return t;
    }
}
