using System.Globalization;

namespace Prilarex.Data.Services;

/// <summary>One line of the status register — stock on hand at a date per level.</summary>
public sealed record StockStatusRow(
    string Name, string Unit, decimal Qty, [property: Cost] decimal Rate,
    [property: Cost] decimal Value, int Items, Guid? ProductId, DrillTo Below);

/// <summary>Stock on hand as at a date — Tally's Stock Status.</summary>
public sealed record StockStatusReport(
    DateOnly AsOn, StockArgs Args, IReadOnlyList<StockStatusRow> Rows,
    [property: Cost] decimal Total, int LeftOut, [property: Cost] decimal LeftOutValue)
{
    /// <summary>
    /// Builds the printable table. With cost false, the left-out footnote gets a null value, so a
    /// cost-free print shows no left-out value.
    /// </summary>
    public ReportTable ToTable(bool cost = true)
    {
        // Invariant culture keeps the date as dd-MM-yyyy whatever the machine's locale.
        string title = $"Stock status as on {AsOn.ToString("dd-MM-yyyy",
            CultureInfo.InvariantCulture)}, at {StockReports.RateWord(
            Args.Rate)}{StockReports.Scope(Args)}";
        // Per item, where batches carry their own rates, the footnote says how
        // the rate column is derived.
        string costing = StockReports.ValueWords(Args.Rate, cost) +
            (cost && Args.By == StockBy.Item
                ? " Rate = value ÷ stock where batches carry their own rates." : "");
        // Item view uses the fixed item columns, group views take columns for the chosen grouping.
        // Each row drills through its Below and links to its ProductId.
        return StockTables.Build(title,
            costing + StockReports.LeftOutWords(LeftOut, cost ? LeftOutValue : null,
                Args.All),
            Args.By == StockBy.Item ? StockColumns.StatusItems
                : StockColumns.StatusGroups(Args.By), Rows, r => r.Below,
            _ => null, r => r.ProductId);
    }
}

/// <summary>Per-item stock summary — Tally's Stock Summary: opening, what
/// came in and went out, closing, and what the sales brought in.</summary>
public sealed record StockSalesRow(
    string Name, string Unit, decimal Opening, decimal Purchase, decimal PurchaseReturn,
    decimal Sale, decimal SaleReturn, decimal Adjust, decimal Closing,
    decimal SaleValue, [property: Cost] decimal ClosingValue,
    int Items, Guid? ProductId, DrillTo Below);
