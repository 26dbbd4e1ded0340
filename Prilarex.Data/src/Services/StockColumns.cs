/*
 * Defines the column sets for the stock reports and turns a column set plus its rows into a
 * ReportTable. Each StockCol pairs a header and kind with a cell selector and an optional total
 * over all rows. The item-level status and analysis sets are built once, while the group, day-book
 * and gross-profit sets are built on each call, with their arguments choosing which columns
 * appear. StockTables.Build reads each column's cell for every row in column order, then asks
 * every column except the first for a total. AnalysisFigures is shared, so item-wise and
 * group-wise analysis end in the same nine figure columns.
 */
namespace Prilarex.Data.Services;

internal static class StockColumns
{
    /// <summary>
    /// Only Unit and Value carry totals. Unit's total is a row count as text, so three rows give "3
    /// items". Stock and Rate leave their total cells blank.
    /// </summary>
    public static readonly IReadOnlyList<StockCol<StockStatusRow>> StatusItems = new[]
    {
        new StockCol<StockStatusRow>(new("Item", ColKind.Text), r => r.Name),
        new StockCol<StockStatusRow>(new("Unit", ColKind.Text),
            r => r.Unit,
            rs => $"{rs.Count} items"),
        new StockCol<StockStatusRow>(new("Stock", ColKind.Qty), r => r.Qty),
        new StockCol<StockStatusRow>(new("Rate", ColKind.Money, Cost: true), r => r.Rate),
        new StockCol<StockStatusRow>(new("Value", ColKind.Money, Cost: true),
            r => r.Value, rs => rs.Sum(r => r.Value)),
    };

    public static readonly IReadOnlyList<StockCol<StockSalesRow>> AnalysisItems;

    /// <summary>
    /// The two name columns are followed by AnalysisFigures, giving eleven columns. AnalysisFigures
    /// is a property that returns a new array on each read, so it is ready here whatever order the
    /// static fields are set in.
    /// </summary>
    static StockColumns()
    {
        var cols = new List<StockCol<StockSalesRow>>
        {
            new(new("Item", ColKind.Text), r => r.Name),
            new(new("Unit", ColKind.Text),
                r => r.Unit, rs => $"{rs.Count} items"),
        };
        cols.AddRange(AnalysisFigures);
        AnalysisItems = cols;
    }

    /// <summary>
    /// The first header reads "Company" only for StockBy.Company; any other value gets "Group". A
    /// new array is built on each call.
    /// </summary>
    public static IReadOnlyList<StockCol<StockStatusRow>> StatusGroups(StockBy by) => new[]
    {
        new StockCol<StockStatusRow>(new(by == StockBy.Company ? "Company" : "Group", ColKind.Text),
            r => r.Name),
        new StockCol<StockStatusRow>(new("Items", ColKind.Int),
            r => r.Items, rs => rs.Sum(r => r.Items)),
        new StockCol<StockStatusRow>(new("Value", ColKind.Money, Cost: true),
            r => r.Value, rs => rs.Sum(r => r.Value)),
    };

    // an empty figure is blank on the screen, not 0.00
    private static object? Nz(decimal d) => d == 0 ? null : d;

    // the sales-analysis figure columns, used rolled up and per product alike
    private static IEnumerable<StockCol<StockSalesRow>> AnalysisFigures => new[]
    {
        new StockCol<StockSalesRow>(new("Opening", ColKind.Qty),
            r => r.Opening, rs => rs.Sum(r => r.Opening)),
        new StockCol<StockSalesRow>(new("Purchase", ColKind.Qty),
            r => Nz(r.Purchase), rs => rs.Sum(r => r.Purchase)),
        new StockCol<StockSalesRow>(new("Pur. return", ColKind.Qty),
            r => Nz(r.PurchaseReturn), rs => rs.Sum(r => r.PurchaseReturn)),
        new StockCol<StockSalesRow>(new("Sale", ColKind.Qty),
            r => Nz(r.Sale), rs => rs.Sum(r => r.Sale)),
        new StockCol<StockSalesRow>(new("Sale return", ColKind.Qty),
            r => Nz(r.SaleReturn), rs => rs.Sum(r => r.SaleReturn)),
        new StockCol<StockSalesRow>(new("Adjust.", ColKind.Qty),
            r => Nz(r.Adjust), rs => rs.Sum(r => r.Adjust)),
        new StockCol<StockSalesRow>(new("Closing", ColKind.Qty),
            r => r.Closing, rs => rs.Sum(r => r.Closing)),
        new StockCol<StockSalesRow>(new("Sale value", ColKind.Money),
            r => r.SaleValue, rs => rs.Sum(r => r.SaleValue)),
        new StockCol<StockSalesRow>(new("Closing value", ColKind.Money, Cost: true),
            r => r.ClosingValue, rs => rs.Sum(r => r.ClosingValue)),
    };

    /// <summary>
    /// The label and a summed Items count come first, then the same nine figures as the item-wise
    /// set.
    /// </summary>
    public static IReadOnlyList<StockCol<StockSalesRow>> AnalysisGroups(StockBy by)
    {
        var cols = new List<StockCol<StockSalesRow>>
        {
            new(new(by == StockBy.Company ? "Company" : "Group", ColKind.Text), r => r.Name),
            new(new("Items", ColKind.Int), r => r.Items, rs => rs.Sum(r => r.Items)),
        };
        cols.AddRange(AnalysisFigures);
        return cols;
    }

    // item-wise day book. In/Out total only when one item is being read; across
    // items they mix units, where the total would be meaningless
    public static IReadOnlyList<StockCol<ItemDayBookRow>> DayBook(bool oneItem, bool oneDay)
    {
        var cols = new List<StockCol<ItemDayBookRow>>();
        // For a single day the Date column is left out, so the first column, whose total cell
        // becomes "Total", is Time.
        if (!oneDay) cols.Add(new(new("Date", ColKind.Date), r => r.Date));
        cols.AddRange(new StockCol<ItemDayBookRow>[]
        {
            new(new("Time", ColKind.Text), r => r.Time),
            new(new("Type", ColKind.Text), r => r.Type),
            new(new("No.", ColKind.Text), r => r.DocNo),
            new(new("Party / details", ColKind.Text), r => r.Details),
        });
        // The Item column is added only when several items are read.
        if (!oneItem) cols.Add(new(new("Item", ColKind.Text), r => r.Item));
        // A null total leaves the In and Out total cells blank, because Build invokes Total only
        // when it is set. With oneItem true and oneDay false the set has ten columns.
        Func<IReadOnlyList<ItemDayBookRow>, object?>?
            totIn = oneItem ? rs => rs.Sum(r => r.In) : null,
            totOut = oneItem ? rs => rs.Sum(r => r.Out) : null;
        cols.AddRange(new StockCol<ItemDayBookRow>[]
        {
            new(new("Batch", ColKind.Text), r => r.Batch),
            new(new("In", ColKind.Qty), r => Nz(r.In), totIn),
            new(new("Out", ColKind.Qty), r => Nz(r.Out), totOut),
            new(new("Rate", ColKind.Money, Cost: true), r => r.Rate),
            new(new("Amount", ColKind.Money, Cost: true), r => r.Amount),
        });
        return cols;
    }

    public static IReadOnlyList<StockCol<GrossProfitRow>> GrossProfit(GrossProfitView view)
    {
        var cols = new List<StockCol<GrossProfitRow>>();
        // Bills and ItemBills open with the date, bill number and party. Every other view opens
        // with the item name alone.
        if (view is GrossProfitView.Bills or GrossProfitView.ItemBills)
            cols.AddRange(new StockCol<GrossProfitRow>[]
            {
                new(new("Date", ColKind.Date), r => r.Date),
                new(new("Bill No", ColKind.Text), r => r.DocNo),
                new(new("Party", ColKind.Text), r => r.Party),
            });
        else
            cols.Add(new(new("Item", ColKind.Text), r => r.Item));

        // Qty is left out of the Bills view and is totalled only in ItemBills.
        if (view != GrossProfitView.Bills)
            cols.Add(new(new("Qty", ColKind.Qty), r => r.Qty,
                view == GrossProfitView.ItemBills ? rs => rs.Sum(r => r.Qty) : null));
        // The GP % total is recomputed from the summed sale value and cost rather than added up
        // from the row percentages. Two rows at 10% each would otherwise show 20%.
        cols.AddRange(new StockCol<GrossProfitRow>[]
        {
            new(new("Sale value", ColKind.Money), r => r.SaleValue, rs => rs.Sum(r => r.SaleValue)),
            new(new("Cost", ColKind.Money), r => r.Cost, rs => rs.Sum(r => r.Cost)),
            new(new("Profit", ColKind.Money), r => r.Profit, rs => rs.Sum(r => r.Profit)),
            new(new("GP %", ColKind.Percent), r => r.Percent,
                rs => ReportService.ProfitPercent(rs.Sum(r => r.SaleValue), rs.Sum(r => r.Cost))),
        });
        return cols;
    }
}

internal static class StockTables
{
    /// <summary>
    /// A single-day period prints one dd-MM-yyyy date, and a range prints "from to to". The
    /// invariant culture keeps the digits and separators the same on any machine.
    /// </summary>
    public static string Period(DateOnly from, DateOnly to) => from == to
        ? from.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : $"{from.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)} to {to.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)}";

    // one column set, one row per source row, plus the totals the columns declared
    public static ReportTable Build<T>(string title, string? basis, IReadOnlyList<StockCol<T>> cols,
        IReadOnlyList<T> rows, Func<T, DrillTo?> below, Func<T, Guid?> doc, Func<T, Guid?> product)
    {
        var t = new ReportTable
        {
            Title = title,
            Columns = cols.Select(c => c.Column).ToList(),
            Basis = basis,
        };
        // The below, doc and product callbacks are called once per row, alongside that row's
        // cells.
        foreach (var r in rows) t.Rows.Add(Row(cols.Select(c => c.Cell(r)).ToArray(), below(r), doc(r), product(r)));
        // Totals are taken over the whole rows list. The first column's slot always holds "Total",
        // even if that column declared a total. With no rows, sums come out as 0 and the count as
        // "0 items".
        t.Totals = cols.Select((c, i) => i == 0 ? (object?)"Total" : c.Total?.Invoke(rows)).ToArray();
        return t;
    }

    /// <summary>
    /// Only the cells, document, product and drill target are set here; the other two constructor
    /// arguments are passed null.
    /// </summary>
    public static ReportRow Row(object?[] cells, DrillTo? below, Guid? doc, Guid? product) =>
        new(cells, doc, product, null, below, null);
}
