using Prilarex.Core;

using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// Every report the dealer sees, each one a query with a stated basis, described once,
/// rendered by whichever surface asks (a view, the PDF, a CSV).
/// </summary>
public partial class ReportService
{
    /// <summary>
    /// One product's saleable stock across time: what it had, what came in and went out, what it has
    /// now. Stock kept apart at its old MRP when the item came in at a new MRP is "kept-at-old-MRP":
    /// one row, because it moved no stock and no value.
    /// </summary>
    public virtual async Task<ReportTable> StockLedgerAsync(Guid productId, DateOnly from, DateOnly to)
    {
        await using var db = Dbs.Create();
        var product = await db.Products.AsNoTracking().SingleAsync(x => x.Id == productId);

        // In posting order. Same-day movements go in the order they were recorded, so a breakage
        // posted and reversed on one day reads written off, then written back on.
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId && m.Location == StockLocation.Saleable)
            .OrderBy(m => m.Seq).ToListAsync();

        var docs = await db.Documents.AsNoTracking()
            .Where(d => moves.Select(m => m.DocumentId).Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, StockReports.DocRef);
        var batches = (await db.Batches.AsNoTracking()
            .Where(b => b.ProductId == productId).ToListAsync())
            .ToDictionary(b => b.Id, StockReports.BatchWord);

        // A movement whose batch is not among the product's batches shows an empty Batch cell.
        string BatchOf(StockMovement move) => move.BatchId is Guid b ? batches.GetValueOrDefault(b, "") : "";

        var table = new ReportTable
        {
            Title = "Stock ledger: " + product.Name,
            Columns =
            [
                new("Date", ColKind.Date), new("Document"), new("Reason"),
                new("In", ColKind.Qty), new("Out", ColKind.Qty), new("Balance", ColKind.Qty),
                new("Unit cost", ColKind.Money, Cost: true), new("Value", ColKind.Money, Cost: true),
                new("Batch"),
            ],
            Basis = "Saleable location, in posting order. Stock kept apart at its old MRP"
                + " when the item came in at a new MRP is one row: it moves no stock or value."
        };

        // Opening balance and value are the sum of every saleable movement dated before the range;
        // with none, both are zero.
        decimal balance = moves.Where(m => m.BusinessDate < from).Sum(m => m.Qty);
        decimal value = moves.Where(m => m.BusinessDate < from).Sum(m => m.Value);
        table.Rows.Add(new([from, "Opening", "", null, null, balance, null, value, ""]));

        var seenKept = new HashSet<Guid>();   // a kept-apart day is several rows; print it once

        // Movements dated after the range are skipped, so the last row's balance is the balance as
        // of the range's end.
        foreach (var m in moves.Where(m => m.BusinessDate >= from && m.BusinessDate <= to))
        {
            if (m.Reason == "kept-apart")
            {
                // A kept-apart document yields several movements on the saleable location; only
                // its first one met in the range prints a row, and that row carries the whole
                // document.
                if (!seenKept.Add(m.DocumentId)) continue;
                // Taken from all movements, not only those in range, so the row sums every
                // movement of the document; the sum is what moves the running balance and value.
                var day = moves.Where(x => x.DocumentId == m.DocumentId).ToList();
                balance += day.Sum(x => x.Qty); value += day.Sum(x => x.Value);
                // Only movements that name the product they came from are listed in the Reason and
                // Batch columns; the rest still count in the sum above.
                var lines = day.Where(x => x.BatchId != null).ToList();

                table.Rows.Add(new([m.BusinessDate, docs.GetValueOrDefault(m.DocumentId, ""),
                    string.Join(", ", lines.Select(x => batches.GetValueOrDefault(x.BatchId!.Value, "saleable") + "→apart")),
                    null, null, balance, null, value,
                    string.Join(", ", lines.Select(BatchOf).Distinct())],
                    DrillDocId: m.DocumentId));
            }
            else
            {
                balance += m.Qty; value += m.Value;
                // A positive quantity fills In, a negative one fills Out as a positive number, and
                // zero leaves both empty.
                table.Rows.Add(new([m.BusinessDate, docs.GetValueOrDefault(m.DocumentId, ""), m.Reason,
                    m.Qty > 0 ? m.Qty : null, m.Qty < 0 ? -m.Qty : null, balance,
                    Prilarex.Core.Rounding.Money(m.UnitCost), value,
                    BatchOf(m)],
                    DrillDocId: m.DocumentId));
            }
        }
        return table;
    }
}
