/*
 * Two report records turn stock query results into a ReportTable through StockTables.Build, each
 * passing a title, an explanatory note, a column set, the rows and per-row selectors. The cost
 * flag decides whether cost figures reach the output: the analysis passes LeftOutValue to the note
 * only when cost is true, and the day book drops its Rate and Amount columns when it is false.
 */
using System.Globalization;

namespace Prilarex.Data.Services;

public sealed record StockSalesReport(
    DateOnly From, DateOnly To, StockArgs Args,
    IReadOnlyList<StockSalesRow> Rows,
    int LeftOut, [property: Cost] decimal LeftOutValue)
{
    /// <summary>
    /// Dates use a fixed dd-MM-yyyy pattern with the invariant culture, so 5 March 2024 always
    /// prints as 05-03-2024 whatever the thread culture is. Item mode gets its own column set, and
    /// every other StockBy value gets group columns.
    /// </summary>
    public ReportTable ToTable(bool cost = true) =>
        StockTables.Build(
            $"Stock & sales analysis {From.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)} to {To.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}, at {StockReports.RateWord(Args.Rate)}{StockReports.Scope(Args)}",
            "Quantities in each item's unit. Opening = stock before the period plus opening stock entered in it. " +
                "Closing = Opening + Purchase − Pur. return − Sale + Sale return + Adjust. (stock counts and adjustments). " +
                "Sale value = taxable value after discounts, less returns, without GST. A bill and its cancellation in the period, and a bill changed with Modify Bill the same day, count once, as they stand. A bill cancelled on a later day is taken off on that day. " +
                $"Items with nothing in the period are left out. " + StockReports.ValueWords(Args.Rate, cost) + StockReports.LeftOutWords(LeftOut, cost ? LeftOutValue : null, Args.All),
            Args.By == StockBy.Item ? StockColumns.AnalysisItems : StockColumns.AnalysisGroups(Args.By),
            Rows, static r => r.Below, static _ => null, static r => r.ProductId);
}

/// <summary>
/// Quantities moving in and out are kept as two separate columns, not as one signed value.
/// </summary>
public sealed record ItemDayBookRow(
    DateOnly Date, string Time, string Type, string DocNo, string Details,
    string Item, string Unit, string Batch,
    decimal In, decimal Out,
    [property: Cost] decimal Rate, [property: Cost] decimal Amount,
    Guid DocumentId, Guid ProductId);

public sealed record ItemDayBookReport(
    DateOnly From, DateOnly To, Guid? ProductId, string ItemName,
    IReadOnlyList<ItemDayBookRow> Rows)
{
    /// <summary>
    /// The title falls back to "Day book" when ItemName is null or empty. The columns depend on
    /// whether one product was chosen and whether the period is a single day. Without cost, the
    /// Rate and Amount columns are removed by name, so renaming either column would leave it
    /// showing.
    /// </summary>
    public ReportTable ToTable(bool cost = true) => StockTables.Build(
        ItemName is { Length: > 0 } name ? name : "Day book",
        "Every line the item was in, on its date, with the stock at that line: sales and sale returns go out, purchases and purchase returns come in, adjustments either way; FG or Conv. in brackets. A cancelled bill's pair, and a bill re-marked in Modify Bill, show nothing, as they stand on the register. Rate and amount are the bill's, per the item's unit.",
        cost ? StockColumns.DayBook(ProductId is not null, From == To) : StockColumns.DayBook(ProductId is not null, From == To).Where(c => c.Column.Name != "Amount" && c.Column.Name != "Rate").ToList(),
        Rows, static r => null, a => a.DocumentId, r => r.ProductId);
}
