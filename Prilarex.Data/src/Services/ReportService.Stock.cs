#nullable enable
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// Stock and register reports - read-off-the-ledger selections and point-in-time valuations.
/// </summary>
public partial class ReportService
{
    /// <summary>Cut-over reconciliation - what the new system holds. Compare against the old system.</summary>
    public virtual async Task<ReportTable> CutoverReconciliationAsync()
    {
        await using var db = Dbs.Create();
        List<Product> products = await db.Products.AsNoTracking().ToListAsync();
        List<Party> parties = await db.Parties.AsNoTracking().ToListAsync();
        // Only the count of opening documents is used; their status is not checked.
        List<Document> openings = await db.Documents.AsNoTracking().Where(d => d.Type == DocType.Opening).ToListAsync();
        var t = new ReportTable
        {
            Title = "Cut-over reconciliation",
            Columns = [
                new("Check", ColKind.Text),
                new("Melrotro Prilarex value", ColKind.Text),
                new("Old software value (fill in)", ColKind.Text),
                new("Match?", ColKind.Text),
            ],
            Basis = "Compare each Melrotro Prilarex value with the same report from the previous software on the cut-over date. Investigate every mismatch before going live.",
        };
        t.Rows.Add(new(["Active items", products.Count(p => p.Active).ToString(), "", ""]));
        // OnHand may be negative, so this counts every item whose quantity is not zero, not only
        // items with positive stock.
        t.Rows.Add(new(["Items with stock", products.Count(p => p.OnHand != 0).ToString(), "", ""]));
        // The invariant culture keeps the decimal separator the same on every machine, with up to
        // three decimals.
        t.Rows.Add(new(["Total stock quantity (base units)", products.Sum(p => p.OnHand).ToString("0.###", CultureInfo.InvariantCulture), "", ""]));
        t.Rows.Add(new(["Stock value at cost", Inv.Inr(products.Sum(p => p.StockValue)), "", ""]));
        // Each item is rounded to money before summing, so this total can differ from rounding the
        // overall sum once.
        t.Rows.Add(new(["Stock value at MRP", Inv.Inr(products.Sum(p => Rounding.Money(p.OnHand * p.Mrp))), "", ""]));
        t.Rows.Add(new(["Customers", parties.Count(p => p.Kind == PartyKind.Customer).ToString(), "", ""]));
        t.Rows.Add(new(["Customer dues total", Inv.Inr(parties.Where(p => p.Kind == PartyKind.Customer).Sum(p => p.Balance)), "", ""]));
        t.Rows.Add(new(["Suppliers", parties.Count(p => p.Kind == PartyKind.Supplier).ToString(), "", ""]));
        t.Rows.Add(new(["Supplier dues total", Inv.Inr(parties.Where(p => p.Kind == PartyKind.Supplier).Sum(p => p.Balance)), "", ""]));
        t.Rows.Add(new(["Opening entries posted", openings.Count.ToString(), "", ""]));
        return t;
    }

    /// <summary>Discontinued items are excluded unless All is ticked.</summary>
    private static bool Discontinued(Product p) => p.Discontinued;

    /// <summary>An item is listed if the report is set to all, or it is not discontinued and is active or shows figures.</summary>
    private static bool Listed(Product p, bool all, bool hasFigures) =>
        all || (!Discontinued(p) && (p.Active || hasFigures));

    /// <summary>
    /// A null group or company means no filter on it. A product with no category matches only a
    /// group of "".
    /// </summary>
    private static bool InScope(Product p, string? group, string? company) =>
        (group == null || (p.Category?.Name ?? "") == group)
        && (company == null || p.Brand == company);

    /// <summary>
    /// An item with no category falls into the "" key, which is shown as "(no group)" when
    /// grouping.
    /// </summary>
    private static string GroupKey(Product p, StockBy by) => by == StockBy.Company ? p.Brand : p.Category?.Name ?? "";

    /// <summary>(sale - cost) x 100 / sale, 2 dp; 0 on a zero sale.</summary>
    public static decimal ProfitPercent(decimal sale, decimal cost) =>
        sale == 0 ? 0 : Math.Round((sale - cost) * 100m / sale, 2);

#if false // Left out of the build: another version of MovesAsync (ReportService.LedgerView.cs), the one that fills the Move record; this one reads an InventoryMovement with QtyDelta, Balance and ConvertedDelta that does not exist.
    /// <summary>Stock movement events at or after <paramref name="from"/> (and before <paramref name="to"/> when given), signed to quantity on hand.</summary>
    /// <remarks>
    /// Burned quantity is excluded: it leaves stock on hand and the ledger separately, and
    /// every movement-with-figures report has always taken it out. Masking it to zero on the
    /// charge alone would hand a negative figure to every reader, and the quantity and cost
    /// columns would no longer tie against the ones beside them.
    /// </remarks>
    private static async Task<List<Move>> MovesAsync(PrilarexDb db, DateOnly from, DateOnly? to = null, Guid? productId = null)
    {
        IQueryable<InventoryMovement> moves = db.Set<InventoryMovement>().AsNoTracking()
            .Where(m => m.BusinessDate >= from);
        if (to != null) moves = moves.Where(m => m.BusinessDate < to.Value);
        if (productId != null) moves = moves.Where(m => m.ProductId == productId);
        var rows = await moves
            .Select(m => new
            {
                m.ProductId,
                m.QtyDelta,
                m.Balance,
                m.ConvertedDelta,
                // Ordering does not survive grouping in SQL, so the date and the insert
                // order per document come back with the rows and the order is rebuilt here.
                m.BusinessDate,
                m.DocumentId,
                m.Id,
            })
            .ToListAsync();
        // A document whose rows include a negative Balance is treated as a burn, and all of its
        // rows are dropped, not only the negative ones, so the quantity and value columns still
        // tie.
        var isBurn = new HashSet<Guid>(rows.Where(r => r.Balance < 0).Select(r => r.DocumentId));
        return rows
            .OrderBy(r => r.BusinessDate)
            .ThenBy(r => r.DocumentId.CompareTo(Guid.Empty))
            .ThenBy(r => r.Id.CompareTo(Guid.Empty))
            .Where(r => r.QtyDelta != 0 && !isBurn.Contains(r.DocumentId))
            .Select(r => new Move(r.ProductId, r.QtyDelta, r.ConvertedDelta))
            .ToList();
    }
#endif

    /// <summary>Quantity and value on hand today, net of the movements dated after the report date.</summary>
    private static Dictionary<Guid, (decimal Qty, decimal Value)> Positions(
        IEnumerable<Product> products, IEnumerable<Move> later)
    {
        Dictionary<Guid, (decimal Qty, decimal Value)> sums = later.GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => (g.Sum(x => x.Qty), g.Sum(x => x.Value)));
        return products.ToDictionary(p => p.Id, p =>
        {
            (decimal Qty, decimal Value) e = sums.GetValueOrDefault(p.Id);
            // Walks back from today's figures: subtracting the signed later movements gives the
            // position as it stood. For example, 20 on hand now with +5 received after the date
            // gives 15.
            return (p.OnHand - e.Qty, p.StockValue - e.Value);
        });
    }

    /// <summary>
    /// Value at the chosen rate - at cost it is the ledger's balance as it stood; at sale or
    /// MRP it is the quantity on hand priced at that rate, read off the live batches and
    /// adjusted back by the movements since the report date.
    /// </summary>
    private static decimal ValueAt(Product p, decimal qty, decimal cost, StockRate rate, ILookup<Guid, Batch> batches, IReadOnlyDictionary<Guid, decimal> laterByBatch)
    {
        // At cost the value is the ledger value passed in, already set back to the report date by
        // Positions.
        if (rate == StockRate.Cost) return cost;
        // The purchase rate uses the last purchase cost as it is now, not as it stood on the
        // report date.
        if (rate == StockRate.Purchase) return Rounding.Money(qty * p.LastPurchaseCost);
        decimal current = rate == StockRate.Sale ? p.SalePrice : p.Mrp;
        decimal value = 0, onBatches = 0;
        foreach (Batch b in batches[p.Id])
        {
            // A batch's quantity at the report date is what it holds now less what moved on it
            // afterwards, so a batch empty today can still carry stock on the date.
            decimal q = b.OnHand - laterByBatch.GetValueOrDefault(b.Id);
            if (q == 0) continue;
            decimal rateOf = rate == StockRate.Sale ? b.SalePrice : b.Mrp;
            // A batch with no rate of its own (zero or less) is priced at the item's current sale
            // or MRP rate.
            value += q * (rateOf > 0 ? rateOf : current);
            onBatches += q;
        }
        // Quantity not held on any batch is priced at the item's current rate. For example, qty 10
        // with 6 on batches at 50 and a current rate of 45 gives 300 + 4 x 45 = 480.
        return Rounding.Money(value + (qty - onBatches) * current);
    }

    /// <summary>The rate printed in the report's column - the value per unit read off the figures where there is stock.</summary>
    private static decimal RateShown(Product p, decimal qty, decimal value, StockRate rate) => rate switch
    {
        StockRate.Purchase => p.LastPurchaseCost,
        _ when qty != 0 => Rounding.UnitPrice(value / qty),
        StockRate.Cost => p.AvgCost,
        StockRate.Sale => p.SalePrice,
        _ => p.Mrp,
    };

    private static async Task<(ILookup<Guid, Batch> Batches, Dictionary<Guid, decimal> LaterByBatch)> BatchesAsync(
        PrilarexDb db, StockRate rate, IEnumerable<Move> later)
    {
        // Only sale, MRP and purchase valuation read batches. At cost the empty list means ValueAt
        // returns the ledger value without touching them.
        List<Batch> batches = rate == StockRate.Cost
            ? []
            : await db.Set<Batch>().AsNoTracking()
                .Where(b => b.OnHand > 0
                            // What came into the batch, read off its stock movements, is more than it holds.
                            || db.StockMovements.Where(m => m.BatchId == b.Id && m.Qty > 0).Sum(m => m.Qty) > b.OnHand ||
                            later.Select(m => m.ProductId).Contains(b.ProductId) && b.OnHand != 0)
                .ToListAsync();
        // A batch with nothing on hand now, but movements after the report date, still
        // counts them - they left stock after the date and are owed back.
        // Only the movements after the report date (the later list) are counted, as Stock by MRP does.
        Dictionary<Guid, decimal> laterByBatch = later.Where(m => m.BatchId != null)
            .GroupBy(m => m.BatchId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Qty));
        return (batches.ToLookup(b => b.ProductId), laterByBatch);
    }

    /// <summary>The financial year start of the date's year, from the Store setting.</summary>
    private static async Task<DateOnly> FyStartAsync(PrilarexDb db, DateOnly d)
    {
        // With no Store row FirstOrDefault gives 0, which falls to the April start below, the same
        // as any out-of-range month.
        int m = await db.Stores.AsNoTracking().Select(s => s.FyStartMonth).FirstOrDefaultAsync();
        if (m < 1 || m > 12) m = 4;
        // For example, with a start month of 4, 15 Feb 2025 belongs to the year starting 1 Apr
        // 2024, and 15 May 2025 to the one starting 1 Apr 2025.
        return new DateOnly(d.Month >= m ? d.Year : d.Year - 1, m, 1);
    }

    /// <summary>Stock on hand at a date.</summary>
    public virtual async Task<StockStatusReport> StockStatusAsync(DateOnly asOn, StockRate rate = StockRate.Cost,
        StockBy by = StockBy.Item, string? group = null, string? company = null, bool all = false)
    {
        var args = new StockArgs { Rate = rate, By = by, Group = group, Company = company, All = all };
        await using var db = Dbs.Create();
        List<Product> products = await db.Products.AsNoTracking().Include(p => p.Category).ToListAsync();
        // The day after the report date is used, so movements on the report date itself stay in
        // the position and only later ones are undone.
        List<Move> later = await MovesAsync(db, asOn.AddDays(1));
        Dictionary<Guid, (decimal Qty, decimal Value)> stock = Positions(products, later);
        (ILookup<Guid, Batch> batches, Dictionary<Guid, decimal> laterByBatch) = await BatchesAsync(db, rate, later);
        DateOnly fyFrom = await FyStartAsync(db, asOn);

        var rows = new List<(Product P, StockStatusRow Row)>();
        int hidden = 0;
        decimal hiddenValue = 0;
        // Ordinal ordering on the lower-cased name keeps the row order the same whatever the
        // machine's culture.
        foreach (Product p in products.Where(p => InScope(p, group, company)).OrderBy(p => p.NameLower, StringComparer.Ordinal))
        {
            (decimal qty, decimal value) = stock[p.Id];
            decimal shown = ValueAt(p, qty, value, rate, batches, laterByBatch);
            // An item counts as showing figures only when its quantity on the date is non-zero. A
            // value alone does not keep it listed.
            if (!Listed(p, all, qty != 0))
            {
                // A left-out item with a quantity or value still counts toward the hidden totals,
                // so the report can say how much is not on screen.
                if (qty != 0 || shown != 0) { hidden++; hiddenValue += shown; }
                continue;
            }
            rows.Add((p, new StockStatusRow(p.Name, p.BaseUnit, qty,
                RateShown(p, qty, shown, rate), shown, 1, p.Id, StockDrills.ItemLedger(p.Id, fyFrom, asOn))));
        }

        List<StockStatusRow> shownRows = by == StockBy.Item
            ? rows.Select(x => x.Row).ToList()
            : rows.GroupBy(x => GroupKey(x.P, by))
                  .OrderBy(g => g.Key == "" ? 1 : 0).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                  .Select(g => new StockStatusRow(g.Key == "" ? (by == StockBy.Company ? "(no company)" : "(no group)") : g.Key, "",
                      g.Sum(x => x.Row.Qty), 0, g.Sum(x => x.Row.Value), g.Count(), null,
                      StockDrills.Status(args with { By = StockBy.Item, Group = by == StockBy.Group ? g.Key : group, Company = by == StockBy.Company ? g.Key : company }, asOn)))
                  .ToList();
        // The grand total is the sum of the listed rows and excludes the hidden value, which is
        // reported separately.
        return new StockStatusReport(asOn, args, shownRows, shownRows.Sum(r => r.Value), hidden, hiddenValue);
    }


    private static async Task<Dictionary<Guid, Document>> PeriodDocsAsync(PrilarexDb db, DateOnly from, DateOnly to) =>
        await db.Documents.AsNoTracking().Where(d => d.BusinessDate >= from && d.BusinessDate <= to)
            .Select(d => new Document { Id = d.Id, Type = d.Type, Status = d.Status, OriginalDocId = d.OriginalDocId, BusinessDate = d.BusinessDate, DocNo = d.DocNo, PartyName = d.PartyName })
            .ToDictionaryAsync(d => d.Id);

    /// <summary>
    /// An empty id list returns without a query.
    /// </summary>
    private static async Task<Dictionary<Guid, Document>> DocsByIdAsync(PrilarexDb db, List<Guid> ids) =>
        ids.Count == 0 ? [] : await db.Documents.AsNoTracking().Where(d => ids.Contains(d.Id))
            .Select(d => new Document { Id = d.Id, Type = d.Type, Status = d.Status, OriginalDocId = d.OriginalDocId, BusinessDate = d.BusinessDate, DocNo = d.DocNo, PartyName = d.PartyName })
            .ToDictionaryAsync(d => d.Id);

    /// <summary>The ids left out of a reversed pair - the document and its cancellation, on either side of the filter.</summary>
    private static async Task<HashSet<Guid>> LeftOutAsync(PrilarexDb db, Dictionary<Guid, Document> docs)
    {
        // Only posted sales invoices and purchases are passed in to find modification pairs. The
        // reversal ids that come back seed the left-out set.
        HashSet<Guid> left = (await SalesService.ModifyPairsAsync(db,
            [.. docs.Values.Where(d => d.Status == DocStatus.Posted && (d.Type == DocType.Sale || d.Type == DocType.Purchase))])).AgedReturnIds;
        // A cancellation is left out together with its original only when both fall inside the
        // loaded documents.
        foreach (Document c in docs.Values.Where(d => d.Type == DocType.Cancellation && d.OriginalDocId != null && docs.ContainsKey(d.OriginalDocId.Value)))
        {
            left.Add(c.Id);
            left.Add(c.OriginalDocId!.Value);
        }
        return left;
    }
}
