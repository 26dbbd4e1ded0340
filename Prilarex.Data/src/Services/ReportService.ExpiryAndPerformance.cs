/*
 * Builds two stock and sales report tables for the report service. Each method opens its own
 * database context, reads entities without change tracking, and loads products into a dictionary
 * keyed by id for in-memory lookups. Rows are shaped to match the declared columns, and each row
 * carries a product id for drill-down.
 */
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>Batches whose expiry falls inside the next <paramref name="days"/> days, stock
    /// still on hand, ordered by how soon. A batch with no expiry at all never appears. Days left is
    /// the day count from <paramref name="today"/> to expiry, so a negative number marks a batch
    /// already past its date.</summary>
    public virtual async Task<ReportTable> ExpiringStockAsync(DateOnly today, int days)
    {
        // The limit is inclusive. For example, today 1 Mar with 30 days gives 31 Mar, so a batch
        // expiring on 31 Mar is listed. A negative days value puts the limit before today, leaving
        // only batches already expired by then.
        DateOnly limit = today.AddDays(days);
        await using PrilarexDb db = Dbs.Create();

        List<Batch> batches = await db.Batches.AsNoTracking()
            .Where(b => b.OnHand > 0 && b.Expiry != null && b.Expiry <= limit)
            .ToListAsync();
        // The indexer used below throws if a batch points at a product id missing from this
        // dictionary.
        Dictionary<Guid, Product> products = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id);

        ReportTable table = new()
        {
            Title = $"Expiring within {days} days",
            Columns =
            [
                new("Item", ColKind.Text), new("Batch", ColKind.Text), new("Expiry", ColKind.Date),
                new("Days left", ColKind.Int), new("Qty", ColKind.Qty), new("MRP", ColKind.Money),
                new("Rack", ColKind.Text),
            ],
        };

        // Sorting happens in memory after the query. The query filter guarantees Expiry is set,
        // which is why it is dereferenced with the null-forgiving operator.
        foreach (Batch b in batches.OrderBy(b => b.Expiry))
        {
            Product p = products[b.ProductId];
            // Days left is the difference of day numbers. For example, expiry 10 Mar and today 1
            // Mar gives 9. The checked block throws on overflow instead of wrapping.
            table.Rows.Add(new(new object?[]
            {
                p.Name, b.BatchNo, b.Expiry!.Value, checked(b.Expiry!.Value.DayNumber - today.DayNumber),
                b.OnHand, b.Mrp, p.Rack,
            }, DrillDocId: null, DrillProductId: p.Id, Next: null));
        }

        return table;
    }

    /// <summary>Sales over any range, grouped by item or by category: quantity sold, net sales,
    /// cost of goods sold and the margin between them. Credit notes and bills cancelled on a later
    /// day count with a negative sign.</summary>
    public virtual async Task<ReportTable> ItemPerformanceAsync(DateOnly from, DateOnly to, bool byCategory)
    {
        await using PrilarexDb db = Dbs.Create();
        List<BookSale> bills = await BookSalesAsync(db, from, to);
        Dictionary<Guid, Product> products = await db.Products.AsNoTracking()
            .Include(p => p.Category).ToDictionaryAsync(p => p.Id);

        // Each line is paired with its bill's sign. Groups are keyed by category name, falling
        // back to "Uncategorised" when the product or its category is absent, or by product id as
        // a string, which is parsed back below.
        IEnumerable<IGrouping<string, (decimal Sign, DocumentLine Line)>> groups = bills
            .SelectMany(x => x.Bill.Lines.Select(l => (x.Sign, l)))
            .GroupBy(x => byCategory
                ? products.GetValueOrDefault(x.l.ProductId)?.Category?.Name ?? "Uncategorised"
                : x.l.ProductId.ToString());

        ReportTable table = new()
        {
            Title = $"{(byCategory ? "Category" : "Item")} performance {from:dd-MM-yyyy} to {to:dd-MM-yyyy}",
            Columns =
            [
                new(byCategory ? "Category" : "Item", ColKind.Text), new("Qty sold", ColKind.Qty),
                new("Net sales", ColKind.Money), new("COGS", ColKind.Money),
                new("Gross margin", ColKind.Money), new("Margin %", ColKind.Percent),
                new("Free", ColKind.Qty),
            ],
            Basis = "Gross margin = net sales (taxable value, after discounts and returns) − cost of goods sold at "
                + "moving weighted-average cost when each sale was posted. Tax is excluded from both. A bill "
                + "cancelled on a later day is taken off on that day. Qty sold includes the free units given at "
                + "the counter; Free shows them on their own.",
        };
        foreach (var g in groups)
        {
            // Free units are worked out per line from the typed free quantity and unit factor,
            // with a zero base passed in.
            decimal qty = Net(l => l.BaseQty), free = Net(l => FreeAtCounter.BaseQty(decimal.Zero, l.TypedFreeQty, l.UnitFactor));
            decimal sales = Net(l => l.Taxable), cost = Net(l => l.CostAmount);
            // Falls back to the first line's stored name when the product no longer exists.
            string label = byCategory
                ? g.Key
                : (products.GetValueOrDefault(Guid.Parse(g.Key))?.Name ?? g.First().Line.ProductName);
            // Margin % example: sales 200 and cost 150 gives 25.00. Zero sales shows 0 rather than
            // dividing by zero, and zero free units leave the Free cell empty.
            table.Rows.Add(new(new object?[]
            {
                label, qty, sales, cost, sales - cost,
                sales == 0 ? 0 : Math.Round((sales - cost) * 100 / sales, 2), free == 0 ? null : free,
            }, DrillDocId: null, DrillProductId: byCategory ? null : Guid.Parse(g.Key), Next: null));

            // Captures the current group, so the group's lines are walked once per figure, four
            // passes in all.
            decimal Net(Func<DocumentLine, decimal> pick)
            {
                decimal n = decimal.Zero;
                foreach ((decimal sign, DocumentLine line) in g)
                {
                    n += sign * pick(line);
                }
                return n;
            }
        }

        // Sorts descending by net sales, which is cell index 2.
        table.Rows.Sort((a, b) => ((decimal)b.Cells[2]!).CompareTo((decimal)a.Cells[2]!));
        // Total margin % is recomputed from the summed sales and cost, not averaged from the row
        // percentages. Qty and Free totals stay empty.
        decimal totalSales = Sum(table, 2), totalCost = Sum(table, 3);
        table.Totals = ["Total", null, totalSales, totalCost, totalSales - totalCost,
            totalSales == 0 ? 0 : Math.Round((totalSales - totalCost) * 100 / totalSales, 2), null];
        return table;
    }
}
