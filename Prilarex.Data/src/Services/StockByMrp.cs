/*
 * Builds the display table for stock split by MRP, choosing between two column sets, titles and
 * help texts by whether the report holds only packets still at an old MRP. ToTable passes the
 * title, help text, chosen columns and rows to StockTables.Build, along with accessors for each
 * row's drill target, a null second id and its product id. The column lists set the footers: a
 * distinct-item count under Unit and sums under the value columns.
 */
using System.Globalization;

namespace Prilarex.Data.Services;

/// <summary>One MRP an item's stock is at.</summary>
public sealed record StockByMrpRow(
    string Name, string Unit, decimal Mrp, decimal ItemMrp, decimal Qty, decimal Rate, [property: Cost] decimal LotCost,
    [property: Cost] decimal Value, decimal MrpValue, DateOnly? Since, Guid ProductId, Guid? LotId, DrillTo Below);

/// <summary>Stock held, split by the MRP each packet is at.</summary>
public sealed record StockByMrpReport(DateOnly AsOn, bool OldOnly, IReadOnlyList<StockByMrpRow> Rows, [property: Cost] decimal Value, decimal MrpValue)
{
    /// <summary>
    /// The cost flag is read only in the full view, and only in the help text: false swaps the
    /// lot-cost and value-at-cost explanation for a note that rates and values are shown to a
    /// manager or the owner. The old-MRP view ignores it. The column lists do not change with it.
    /// </summary>
    public ReportTable ToTable(bool cost = true) => OldOnly
        ? StockTables.Build(
            $"Old MRP stock as on {Day(AsOn)}",
            "Packets still at an MRP other than the item's MRP now: stock kept apart when the same item came in at a new MRP, or opening stock entered at its own MRP. They sell at their own MRP and rate; sell these first. Since: the day the stock came in at that MRP. Value at MRP = stock × that MRP. Enter opens the item's stock ledger.",
            StockByMrpColumns.Old, Rows, r => r.Below, _ => (Guid?)null, r => r.ProductId)
        : StockTables.Build(
            $"Stock by MRP as on {Day(AsOn)}",
            "One row for each MRP an item's stock is at: the packets of an older MRP kept apart, and the rest at the item's MRP. Rate: what the stock sells at (a lot's own rate, else the item's). " + (cost ? "Lot cost: what that stock came in at (its purchase or opening cost; stock kept apart, the item's average cost that day). Value at cost: the item's stock value at moving weighted-average cost, as the books and Stock status carry it, shared over its rows by stock, so the totals are Stock status's. " : "Rates and values are shown to a manager or the owner. ") + "Value at MRP = stock × MRP. Enter opens the item's stock ledger.",
            StockByMrpColumns.All, Rows, r => r.Below, _ => (Guid?)null, r => r.ProductId);

    /// <summary>
    /// Invariant culture keeps the day-month-year layout and separators fixed whatever the
    /// machine's culture; a fifth day of the third month prints as "05-03-" and then the four-digit
    /// year.
    /// </summary>
    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
}

internal static class StockByMrpColumns
{
    /// <summary>
    /// Rows are counted by distinct ProductId, so an item split over two MRP rows counts once;
    /// three rows for two products give "2 items".
    /// </summary>
    private static object Items(IReadOnlyList<StockByMrpRow> rs) => $"{rs.Select(r => r.ProductId).Distinct().Count()} items";

    /// <summary>
    /// Lot cost and Value at cost carry Cost: true, matching the [Cost] properties on the row
    /// record; only the two value columns get summed footers.
    /// </summary>
    public static readonly IReadOnlyList<StockCol<StockByMrpRow>> All =
    [
        new(new ReportColumn("Item", ColKind.Text), r => r.Name),
        new(new ReportColumn("Unit", ColKind.Text), r => r.Unit, Items),
        new(new ReportColumn("MRP", ColKind.Money), r => r.Mrp),
        new(new ReportColumn("Stock", ColKind.Qty), r => r.Qty),
        new(new ReportColumn("Rate", ColKind.Money), r => r.Rate),
        new(new ReportColumn("Lot cost", ColKind.Money, Cost: true), r => r.LotCost),
        new(new ReportColumn("Value at cost", ColKind.Money, Cost: true), r => r.Value, rs => rs.Sum(r => r.Value)),
        new(new ReportColumn("Value at MRP", ColKind.Money), r => r.MrpValue, rs => rs.Sum(r => r.MrpValue))
    ];

    /// <summary>
    /// Leaves out both cost columns and adds the item's current MRP beside the old one, plus the
    /// day the stock came in at that MRP.
    /// </summary>
    public static readonly IReadOnlyList<StockCol<StockByMrpRow>> Old =
    [
        new(new ReportColumn("Item", ColKind.Text), r => r.Name),
        new(new ReportColumn("Unit", ColKind.Text), r => r.Unit, Items),
        new(new ReportColumn("Old MRP", ColKind.Money), r => r.Mrp),
        new(new ReportColumn("MRP now", ColKind.Money), r => r.ItemMrp),
        new(new ReportColumn("Stock", ColKind.Qty), r => r.Qty),
        new(new ReportColumn("Rate", ColKind.Money), r => r.Rate),
        new(new ReportColumn("Value at MRP", ColKind.Money), r => r.MrpValue, rs => rs.Sum(r => r.MrpValue)),
        new(new ReportColumn("Since", ColKind.Date), r => r.Since)
    ];
}
