/*
 * Builds a gross profit and loss report for a date range or for one sale bill. Sales come either
 * as the single sale or sale-return document with the given id, or from BookSalesAsync for the
 * period. One of four views is picked from the arguments, and GrossRow turns groups of signed
 * document lines into rows. Sale value and cost are summed over the rows, and profit and its
 * percentage are worked out from those totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    // ------------------------------------------------------------------
    // Gross profit and loss
    // ------------------------------------------------------------------

    /// <summary>The gross profit and loss over a period.</summary>
    /// <param name="from">The first day of the period.</param>
    /// <param name="to">The last day.</param>
    /// <param name="byItem">Report by item rather than one row per bill.</param>
    /// <param name="billId">The one bill to report on, or <c>null</c>.</param>
    /// <param name="productId">The one item to report on, or <c>null</c> for them all.</param>
    public virtual async Task<GrossProfitReport> GrossProfitAsync(DateOnly from, DateOnly to,
        bool byItem = false, Guid? billId = null, Guid? productId = null)
    {
        // Equal dates are allowed and give a one-day period.
        if (to < from)
            throw new PrilarexException("The From date is after the To date.", "Date");

        await using PrilarexDb db = Dbs.Create();
        IReadOnlyList<BookSale> sales;
        if (billId is Guid bid)
        {
            // With a bill id the dates do not filter the bill, and only a sale or sale-return type
            // matches. Any other id leaves the list empty, so the report has no rows.
            sales = (await db.Documents.AsNoTracking()
                    .Include(d => d.Lines)
                    .Where(d => d.Id == bid && (d.Type == DocType.Sale || d.Type == DocType.SaleReturn))
                    .ToListAsync())
                .Select(d => new BookSale(d, null))
                .ToList();
        }
        else
        {
            sales = await BookSalesAsync(db, from, to);
        }

        // A bill id takes precedence over a product id, which takes precedence over byItem. For
        // example, giving both a bill id and a product id yields BillLines, so the product is not
        // filtered.
        GrossProfitView view =
            billId != null ? GrossProfitView.BillLines
            : productId != null ? GrossProfitView.ItemBills
            : byItem ? GrossProfitView.Items
            : GrossProfitView.Bills;

        var rows = new List<GrossProfitRow>();
        string description = "";

        switch (view)
        {
            case GrossProfitView.Bills:
                // One row per bill, built from all of its lines, each paired with that bill's
                // Sign.
                foreach (BookSale s in sales)
                    rows.Add(GrossRow(s.Date, s.DocNo, s.Bill.PartyName, "",
                        s.Bill.Lines.Select(l => (s.Sign, l)),
                        s.Bill.Id, null, StockDrills.BillLines(s.Bill.Id, from, to)));
                break;

            case GrossProfitView.Items:
                // Lines from every bill are grouped by product id, and each group is ordered by
                // the product name on its first line, ignoring case. The resulting rows carry no
                // date, bill number or party.
                foreach (IGrouping<Guid, (decimal Sign, DocumentLine Line)> g in sales
                    .SelectMany(s => s.Bill.Lines.Select(l => (s.Sign, Line: l)))
                    .GroupBy(x => x.Line.ProductId)
                    .OrderBy(g => g.First().Line.ProductName, StringComparer.OrdinalIgnoreCase))
                    rows.Add(GrossRow(null, "", "", g.First().Line.ProductName, g, null, g.Key,
                        StockDrills.ItemBills(g.Key, from, to)));
                break;

            case GrossProfitView.BillLines:
                foreach (BookSale s in sales)
                {
                    Document bill = s.Bill;
                    // The description is reassigned for each bill, so it names the last bill in
                    // the list.
                    description = $"{StockReports.TypeWord(bill.Type).ToLowerInvariant()} " +
                                  $"{bill.DocNo} of {bill.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}";
                    // Lines are listed in LineNo order, one row per line, with no drill-down.
                    foreach (DocumentLine l in bill.Lines.OrderBy(l => l.LineNo))
                        rows.Add(GrossRow(bill.BusinessDate, bill.DocNo, bill.PartyName, l.ProductName,
                            [(s.Sign, l)], bill.Id, l.ProductId, null));
                }
                break;

            case GrossProfitView.ItemBills:
                foreach (BookSale s in sales)
                {
                    List<(decimal Sign, DocumentLine Line)> lines = s.Bill.Lines
                        .Where(l => productId == l.ProductId)
                        .Select(l => (s.Sign, l))
                        .ToList();
                    // Bills that hold no line for the product give no row.
                    if (lines.Count == 0)
                        continue;
                    description = lines[0].Line.ProductName + " " + StockTables.Period(from, to);
                    rows.Add(GrossRow(s.Date, s.DocNo, s.Bill.PartyName, lines[0].Line.ProductName,
                        lines, s.Bill.Id, productId, null));
                }
                // If no bill held the product, its name is read from Products instead. A missing
                // product gives a null name, which concatenates as empty text.
                if (description == "")
                {
                    string name = await db.Products.AsNoTracking()
                        .Where(p => p.Id == productId)
                        .Select(p => p.Name)
                        .FirstOrDefaultAsync();
                    description = name + " " + StockTables.Period(from, to);
                }
                break;
        }

        // For example, a sale value of 1000 and a cost of 750 give a profit of 250.
        decimal saleValue = rows.Sum(r => r.SaleValue);
        decimal cost = rows.Sum(r => r.Cost);
        return new GrossProfitReport(from, to, view, description ?? "", rows,
            saleValue, cost, saleValue - cost, ProfitPercent(saleValue, cost));
    }
}
