/*
 * Builds the stock-by-MRP report for a business date by splitting each product's on-hand quantity
 * and value into rows, one per MRP. Product positions and per-batch quantities both come from the
 * moves fetched up to the day after today. Receipts dated up to today give each batch its own cost
 * rate and first-receipt date. Any quantity that no batch accounts for falls to the product's own
 * MRP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilarex.Core;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class ReportService
{
    public virtual async Task<StockByMrpReport> StockByMrpAsync(DateOnly today, bool oldOnly = false)
    {
        await using var db = Dbs.Create();

        var products = await db.Products.AsNoTracking().ToListAsync();
        // The same moves feed both the product positions and the per-batch adjustments, so the two
        // stay consistent.
        var moves = await MovesAsync(db, today.AddDays(1));
        var positions = Positions(products, moves);
        var laterByBatch = (from m in moves
                            where m.BatchId is { }
                            group m by m.BatchId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Qty));
        var batchesByProduct = (await db.Batches.AsNoTracking().ToListAsync()).ToLookup(b => b.ProductId);
        // Only positive, non-reversed receipts into saleable stock count, which gives each batch
        // its average inward cost and its earliest receipt date.
        var receiptTotals = ((await db.StockMovements.AsNoTracking()
            .Where(m => m.BatchId != null && m.Qty > 0 && m.ReversalOfId == null && m.Location == StockLocation.Saleable && m.BusinessDate <= today)
            .Select(m => new { Batch = m.BatchId!.Value, m.Qty, m.Value, m.BusinessDate })
            .ToListAsync())
            .GroupBy(x => x.Batch)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Qty), Value: g.Sum(x => x.Value), Date: g.Min(x => x.BusinessDate))));
        var fyStart = await FyStartAsync(db, today);

        var rows = new List<StockByMrpRow>();
        foreach (var p in products.OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            var position = positions[p.Id];
            var onHand = position.Qty;
            if (!Listed(p, false, onHand != decimal.Zero)) continue;
            var batches = batchesByProduct[p.Id];
            // A product with zero quantity and zero value is still kept if any batch has positive
            // residual stock.
            if (onHand == decimal.Zero && position.Value == decimal.Zero && !batches.Any(b => b.OnHand - laterByBatch.GetValueOrDefault(b.Id) > decimal.Zero)) continue;
            // When the product has no quantity, its average cost is used so that no division by
            // zero occurs.
            var baseRate = onHand != decimal.Zero ? position.Value / onHand : p.AvgCost;
            var parts = new List<MrpPart>();
            foreach (var b in batchesByProduct[p.Id])
            {
                // The batch's stored on-hand minus its summed move quantities; batches that come
                // to zero produce no part.
                var residual = b.OnHand - laterByBatch.GetValueOrDefault(b.Id);
                if (residual == decimal.Zero) continue;
                var costRate = receiptTotals.TryGetValue(b.Id, out var inv) && inv.Qty != decimal.Zero ? inv.Value / inv.Qty : baseRate;
                parts.Add(new MrpPart(b.Mrp > decimal.Zero ? b.Mrp : p.Mrp, residual, MrpLots.Rate(b, p.SalePrice), costRate, b));
            }
            // For example, on-hand 10 with batch residuals 4 and 3 leaves 3, which goes to the
            // product's MRP with no batch; the leftover can be negative.
            var residualTotal = onHand - parts.Sum(x => x.Qty);
            if (residualTotal != decimal.Zero || parts.Count == 0) parts.Add(new MrpPart(p.Mrp, residualTotal, p.SalePrice, baseRate, null));
            // Parts sharing an MRP merge into one row, in ascending MRP order, matching the list
            // passed to Share.
            var chains = parts.GroupBy(x => x.Mrp).OrderBy(g => g.Key).ToList();
            var values = Share(position.Value, chains.Select(g => g.Key).ToList(), baseRate);
            for (var i = 0; i < chains.Count; i++)
            {
                var chain = chains[i].ToList();
                var qty = chain.Sum(x => x.Qty);
                // A lot and its receipt date are shown only when the row comes from exactly one
                // batch part that MrpLots treats as a lot.
                var inv = chain is { Count: 1 } ? chain[0] is { Batch: { } ib } && MrpLots.IsLot(ib) ? ib : null : null;
                rows.Add(new StockByMrpRow(
                    p.Name, p.BaseUnit, chains[i].Key, p.Mrp, qty,
                    // Rate (what it sells at) comes before Lot cost (what it came in at), as StockByMrpRow declares them.
                    Prilarex.Core.Rounding.UnitPrice(Weighted(chain, x => x.Rate)), Prilarex.Core.Rounding.UnitPrice(Weighted(chain, x => x.UnitCost)),
                    values[i], Prilarex.Core.Rounding.Money(qty * chains[i].Key),
                    inv is { } b2 && receiptTotals.TryGetValue(b2.Id, out var rec) ? rec.Date : null,
                    p.Id, inv?.Id, StockDrills.ItemLedger(p.Id, fyStart, today)));
            }
        }

        // Keeps only rows whose MRP differs from the product's current MRP.
        if (oldOnly) rows = rows.Where(r => r.Mrp != r.ItemMrp).ToList();

        return new StockByMrpReport(today, oldOnly, rows, rows.Sum(r => r.Value), rows.Sum(r => r.MrpValue));
    }
}
