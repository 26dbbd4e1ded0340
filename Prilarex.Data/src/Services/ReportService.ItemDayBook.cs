/*
 * Builds the item day-book by loading the period's stock moves, then fetching in bulk the
 * documents, cancelled originals, document lines, batch words and products those moves point to,
 * each keyed into a dictionary. Moves are grouped per document, line and product, and each group
 * is summed into a single row. The posting time is converted with the shop's zone, which is read
 * once per call.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    /// <summary>The item day-book: every stock movement in a period, one row per document line and
    /// item, with the batches it touched. The rate is the invoice line's own unit price where the
    /// movement comes from a priced line, and the average of value over quantity otherwise.</summary>
    public virtual async Task<ItemDayBookReport> ItemDayBookAsync(DateOnly from, DateOnly to, Guid? productId)
    {
        // A reversed range is rejected before any database context is opened.
        if (to < from) throw new PrilarexException("The From date is after the To date.", "Date", null);
        await using var db = Dbs.Create();
        var moves = await MovesAsync(db, from, to, productId);
        var docs = await PeriodDocsAsync(db, from, to);
        // The document being cancelled may lie outside the period, so originals are loaded
        // separately, and the particulars lookup tries the period documents first.
        var originals = await DocsByIdAsync(db, docs.Values
            .Where(d => d.OriginalDocId is not null)
            .Select(d => d.OriginalDocId!.Value)
            .Distinct().ToList());

        var lineIds = moves.Where(m => m.LineId is not null).Select(m => m.LineId!.Value).Distinct().ToList();
        // Only the columns needed for the rate and amount are projected, and an empty id list
        // skips the query entirely.
        Dictionary<Guid, DocumentLine> lines = lineIds.Count == 0
            ? new Dictionary<Guid, DocumentLine>()
            : await db.DocumentLines.AsNoTracking()
                .Where(l => lineIds.Contains(l.Id))
                .Select(l => new DocumentLine
                {
                    Id = l.Id, UnitPrice = l.UnitPrice, UnitFactor = l.UnitFactor,
                    LineTotal = l.LineTotal, BatchNo = l.BatchNo
                })
                .ToDictionaryAsync(l => l.Id);

        var batchIds = moves.Where(m => m.BatchId is not null).Select(m => m.BatchId!.Value).Distinct().ToList();
        Dictionary<Guid, string> batchNos = batchIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToListAsync())
                .ToDictionary(b => b.Id, StockReports.BatchWord);

        var products = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Name, p.BaseUnit })
            .ToDictionaryAsync(p => p.Id);
        var zone = await ShopTime.ZoneNameAsync(db);

        List<ItemDayBookRow> rows = [];
        foreach (var group in moves.GroupBy(m => (m.DocumentId, m.LineId, m.ProductId)))
        {
            var first = group.First();
            var qty = group.Sum(m => m.Qty);
            var value = group.Sum(m => m.Value);
            // A group whose quantity and value both net to zero, such as +5 and -5 at equal value,
            // produces no row.
            if (qty == 0 && value == 0) continue;

            var doc = docs.GetValueOrDefault(first.DocumentId);
            var line = first.LineId is Guid lineId ? lines.GetValueOrDefault(lineId) : null;
            // Only sales, purchases and their returns count as priced, so other document types
            // with a line still use the averaged rate.
            var priced = line is not null
                && doc?.Type is DocType.Sale or DocType.SaleReturn or DocType.Purchase or DocType.PurchaseReturn;
            // A UnitFactor of 0 or 1 keeps the line price as it is, and any other factor divides
            // it down, so 120 per pack of 12 gives 10. The fallback rate takes the absolute value,
            // so outward moves show a positive rate, and a zero quantity gives 0.
            var rate = priced
                ? Rounding.UnitPrice(line!.UnitFactor == 0 || line.UnitFactor == 1 ? line.UnitPrice : line.UnitPrice / line.UnitFactor)
                : qty == 0 ? 0 : Rounding.UnitPrice(Math.Abs(value / qty));

            var particulars = doc?.Type switch
            {
                DocType.Opening => "Opening stock",
                DocType.Cancellation => doc.OriginalDocId is Guid original
                        && (docs.GetValueOrDefault(original) ?? originals.GetValueOrDefault(original)) is { } cancelled
                    ? "Cancels " + cancelled.DocNo
                    : "Cancellation",
                _ => doc?.PartyName ?? ""
            };
            // Blank batch words are dropped and repeats removed, so a group drawing twice from one
            // batch lists it once.
            var batches = string.Join(", ", group
                .Select(m => m.BatchId is Guid b ? batchNos.GetValueOrDefault(b) : null)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct());
            var product = products.GetValueOrDefault(first.ProductId);

            rows.Add(new ItemDayBookRow(first.Date,
                ShopTime.Local(first.PostedAt, zone).ToString("HH:mm", CultureInfo.InvariantCulture),
                StockReports.TypeWord(doc?.Type), doc?.DocNo ?? "", particulars,
                product?.Name ?? "", product?.BaseUnit ?? "", batches,
                qty > 0 ? qty : 0, qty < 0 ? -qty : 0, rate,
                priced ? line!.LineTotal : Math.Abs(value),
                first.DocumentId, first.ProductId));
        }

        // The name is empty when no product filter is given or the id is unknown.
        var productName = productId is Guid id ? products.GetValueOrDefault(id)?.Name ?? "" : "";
        return new ItemDayBookReport(from, to, productId, productName, rows);
    }
}
