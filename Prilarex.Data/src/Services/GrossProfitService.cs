using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>One row of the gross-profit report.</summary>
public sealed record GrossProfitRow(
    DateOnly? Date,
    string DocNo,
    string Party,
    string Item,
    decimal Qty,
    decimal SaleValue,
    decimal Cost,
    decimal Profit,
    decimal Percent,
    Guid? DocumentId,
    Guid? ProductId,
    DrillTo? Below);

/// <summary>
/// The gross-profit report: what the goods sold for less what they cost, with the cost frozen on the line when the bill was saved.
/// </summary>
public sealed record GrossProfitReport(
    DateOnly From,
    DateOnly To,
    GrossProfitView View,
    string Subject,
    IReadOnlyList<GrossProfitRow> Rows,
    decimal SaleValue,
    decimal Cost,
    decimal Profit,
    decimal Percent)
{
    /// <summary>The whole report — heading, note and every row — as a table.</summary>
    public ReportTable ToTable()
    {
        // Only the item view and the default view carry the period in the title. Sales and Returns
        // name the Subject instead, so a report for one bill or return reads by that name.
        var title = View switch
        {
            GrossProfitView.Items => $"Gross profit by item {StockTables.Period(From, To)}",
            GrossProfitView.BillLines or GrossProfitView.ItemBills => $"Gross profit: {Subject}",
            _ => $"Gross profit {StockTables.Period(From, To)}"
        };
        // This note is fixed text shown with every view. Keep it in step with how the rows are
        // computed.
        const string note = "Sale value = what the goods sold for without GST, after discounts and returns. Cost = their cost at moving weighted-average cost " +
            "when each bill was saved. Profit % = profit ÷ sale value. A bill and its cancellation in the period count for nothing; a bill changed with Modify " +
            "Bill the same day counts once, as its new bill. A bill cancelled on a later day is taken off on that day.";
        // Rows pass straight through; the three selectors give each row its drill target, its bill
        // and its product, and any of them may be null, as on a summary row.
        return StockTables.Build(title, note, StockColumns.GrossProfit(View), Rows,
            static r => r.Below, static r => r.DocumentId, static r => r.ProductId);
    }
}

/// <summary>One column of a stock report: the heading and how a row (and, optionally, the whole list) is drawn into it.</summary>
internal sealed record StockCol<T>(ReportColumn Column, Func<T, object> Cell, Func<IReadOnlyList<T>, object>? Total = null);
