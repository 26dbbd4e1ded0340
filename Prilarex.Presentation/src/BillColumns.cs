namespace Prilarex.Presentation;

using Prilarex.Core;
using Prilarex.Data;

/// <summary>
/// A column of the bill grid: the name it is headed by (S.No, Item, ...), the property of the line
/// it shows, how wide it is, and the format of its figures.
/// </summary>
public sealed record BillColumn(string Header, string Path, double Width, string? Format);

/// <summary>
/// The bill grid's columns, for the shop's tax regime and policy: Tax% is shown only for the regime
/// that charges GST, and Batch only where the shop tracks batches.
/// </summary>
public static class BillColumns
{
    /// <summary>A quantity format that shows a zero as nothing.</summary>
    public const string QtyOrBlank = "0.###;-0.###;''";

    /// <summary>The S.No column: the row's position.</summary>
    public static readonly BillColumn No = new("S.No", nameof(BillLine.No), 40, null);

    /// <summary>The Item/Name column: the narration of the row, kept in Name.</summary>
    public static readonly BillColumn Item = new("Item", nameof(BillLine.Name), 0, null);
    /// <summary>The Batch column: shown only where the shop tracks batches.</summary>
    public static readonly BillColumn Batch = new("Batch", nameof(BillLine.BatchNo), 70, null);
    /// <summary>The MRP column.</summary>
    public static readonly BillColumn Mrp = new("MRP", nameof(BillLine.Mrp), 72, "0.00");
    /// <summary>The Qty column.</summary>
    public static readonly BillColumn Qty = new("Qty", nameof(BillLine.Qty), 64, "0.###");
    /// <summary>The Unit column.</summary>
    public static readonly BillColumn Unit = new("Unit", nameof(BillLine.Unit), 46, null);
    /// <summary>The Free column; 0 reads as nothing.</summary>
    public static readonly BillColumn Free = new("Free", nameof(BillLine.FreeShown), 52, "0.###;-0.###;''");
    /// <summary>The Rate column.</summary>
    public static readonly BillColumn Rate = new("Rate", nameof(BillLine.Rate), 76, "0.00");
    /// <summary>The Disc% column.</summary>
    public static readonly BillColumn Disc = new("Disc%", nameof(BillLine.DiscPercent), 54, "0.##");
    /// <summary>The Tax% column; an intra-state bill only.</summary>
    public static readonly BillColumn Tax = new("Tax%", nameof(BillLine.TaxRate), 54, "0.00");
    /// <summary>The Amount column.</summary>
    public static readonly BillColumn Amount = new("Amount", nameof(BillLine.Amount), 92, "0.00");

    /// <summary>The columns for a shop's tax regime and policy, in the order a row is read.</summary>
    public static IReadOnlyList<BillColumn> For(StorePolicy policy, TaxRegime regime)
    {
        // S.No and Item always lead; the list order is the order the grid shows the columns, left
        // to right.
        var columns = new List<BillColumn> { No, Item };
        // Batch sits right after Item, so a shop that tracks batches reads the batch beside the
        // name it belongs to.
        if (policy.EnableBatches)
            columns.Add(Batch);
        // These six are always present, whatever the regime or policy.
        columns.AddRange([Mrp, Qty, Unit, Free, Rate, Disc]);
        // Only the intrastate regime adds Tax%, so any other regime gets a grid one column
        // narrower.
        if (regime is TaxRegime.Regular)
            columns.Add(Tax);
        // Amount always closes the row, after Tax% when that is present.
        columns.Add(Amount);
        return columns;
    }
}
