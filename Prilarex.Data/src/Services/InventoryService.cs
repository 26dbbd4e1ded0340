using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// Non-sales stock movements: the physical count and opening stock. The Stock account moves
/// by the line's value, losses post to Cost of sales and gains to Miscellaneous income.
/// A count needs a manager or a manager's approval.
/// </summary>
public class InventoryService : ServiceBase
{
    /// <summary>The activity-log action a manager files a cashier's stock count under.</summary>
    public const string AdjustmentReviewAction = "adjustment.review";

    public InventoryService(DbFactory dbs, IClock clock) : base(dbs, clock) { }

    public virtual async Task<PostResult> PostAdjustmentAsync(Session s, AdjustmentRequest r)
    {
        await using var db = Dbs.Create();
        // Retry detection is purely an idempotency-key lookup, and it must run before any
        // authorisation below.
        if (await SalesService.ExistingAsync(db, r.IdempotencyKey) is { } existing)
            return CostRule.Sees(s) ? existing : existing with { Total = 0m };
        await CountApprovalAsync(s, r.Approval, UserRole.Manager);
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var mgr = await ApproverAsync(db, s, r.Approval, UserRole.Manager);
        // The approver of a cashier's count is recorded in the activity log against the
        // approving user.
        if (!s.IsAtLeast(UserRole.Manager) && r.Approval is not null && mgr is null)
            throw new PrilarexException(
                "Approval not accepted: PIN or passphrase is wrong for that user, " +
                "or the user is not a manager.",
                nameof(r.Approval));
        if (mgr is not null)
            scope.Audit("adjustment.approved", "User", mgr.Id, $"{r.Reason} by {s.UserName}");

        var store = await StoreAsync(db, s.StoreId);
        var date = await ResolveBusinessDateAsync(db, store, null);
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (n, no, series) = await scope.NextNumberAsync("ADJ", fy);

        var doc = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId,
            Type = DocType.StockAdjustment,
            Series = series,
            Fy = fy,
            Number = n,
            DocNo = no,
            BusinessDate = date,
            PostedAt = scope.Now,
            UserId = s.UserId,
            PartyName = r.Reason.ToString(),
            Narration = r.Narration,
            IdempotencyKey = r.IdempotencyKey,
            Version = 1
        };

        decimal stockLoss = 0, stockGain = 0, opening = 0;
        var ln = 0;
        foreach (var l in r.Lines)
        {
            var p = await db.Products.FindAsync(l.ProductId)
                ?? throw new PrilarexException("Item not found.");
            var b = l.BatchId is not null
                ? await db.Batches.FindAsync(l.BatchId.Value)
                : null;
            // A batch id that is not found leaves b null, and null never equals p.Id, so an
            // unknown batch also fails here.
            if (l.BatchId is not null && b?.ProductId != p.Id)
                throw new PrilarexException($"{p.Name}: the selected batch is not of this item.");

            // A counted figure is absolute and compared with the batch's own count when one
            // is given (the two are the same when there are no batches); a stated difference
            // is a change regardless.
            var onHand = b?.OnHand ?? p.OnHand;
            // A counted figure becomes a signed change against what is held: 12 held and 9 counted
            // gives -3, and 12 held and 15 counted gives +3. When no count is given, the stated
            // difference is used, and a missing one counts as zero.
            var qty = l.CountedQty is { } counted ? counted - onHand : l.QtyDelta.GetValueOrDefault();
            // Lines that make no change are left out. If every line is like that, the check after
            // the loop rejects the whole count.
            if (qty == 0) continue;
            // A fractional change is accepted only for items sold loose, whether it came from a
            // count or a stated difference.
            if (!p.IsLoose && qty != decimal.Truncate(qty))
                throw new PrilarexException($"{p.Name}: enter whole {p.BaseUnit}.");

            var line = new DocumentLine
            {
                Id = Guid.CreateVersion7(),
                DocumentId = doc.Id,
                LineNo = ++ln,
                ProductId = p.Id,
                ProductName = p.Name,
                Unit = p.BaseUnit,
                Qty = qty,
                BaseQty = Math.Abs(qty),
                BatchId = b?.Id,
                BatchNo = b?.BatchNo ?? "",
                Reason = r.Reason.ToString()
            };
            doc.Lines.Add(line);

            if (qty < 0)
            {
                var iss = await scope.IssueAsync(p, -qty, doc, line,
                    r.Reason.ToString().ToLowerInvariant(), batch: b, allowNegative: true);
                line.UnitCost = iss.UnitCost;
                line.CostAmount = iss.CostAmount;
                stockLoss += iss.CostAmount;
                opening -= iss.CostAmount;
                // Damaged and expired losses are also moved out of saleable stock. The cost has
                // already been taken by the issue above.
                if (r.Reason is AdjustmentReason.Damaged or AdjustmentReason.Expired)
                    scope.MoveDamaged(p, -qty, doc, line, r.Reason.ToString().ToLowerInvariant());
            }
            else
            {
                // With no cost entered, the average cost is used, falling back to the last
                // purchase cost when the average is not positive.
                var uc = l.UnitCost ?? (p.AvgCost > 0 ? p.AvgCost : p.LastPurchaseCost);
                var cost = Rounding.Money(qty * uc);
                var rec = await scope.ReceiveAsync(p, qty, cost, doc, line, "surplus", batch: b);
                // Stock found on a count rates at the entered cost, or the item's cost when
                // none is entered.
                line.UnitCost = uc;
                line.CostAmount = cost;
                stockGain += cost;
                // The receipt's variance is charged to Cost of sales, so the entry balances.
                stockLoss += rec.Variance;
                // This keeps the entry balanced. For a gain of 10 at 4.00 (cost 40.00) with a
                // receipt variance of 6.00, Cost of sales takes Dr 6.00, Stock takes Dr 34.00 and
                // income takes Cr 40.00. For a loss, stockLoss and opening move by the same amount
                // in opposite directions, so the two debits cancel except for the transfer out of
                // Stock.
                opening += cost - rec.Variance;
            }
        }

        if (doc.Lines.Count == 0)
            throw new PrilarexException("No change in stock to save.");

        // Negative Stock (Dr) reduces the asset; the other side is Cost of sales (Dr) for a
        // loss or Miscellaneous income (Cr) for a gain.
        doc.CostTotal = stockLoss - stockGain;
        // Debits are stockLoss + opening and credits are stockGain. The 1200 line is negative when
        // losses outweigh gains, so it reduces Stock rather than adding to it.
        scope.Journal(doc, $"Stock adjustment {no} ({r.Reason})",
        [
            ("5100", null, stockLoss, 0m),
            ("1200", null, opening, 0m),
            ("4100", null, 0m, stockGain)
        ]);
        db.Documents.Add(doc);
        scope.Audit("stock.adjust", "Document", doc.Id,
            $"{r.Reason} lines={doc.Lines.Count} loss={Inv.S(stockLoss)} gain={Inv.S(stockGain)}");
        // This runs only when a user below a manager posted and no approver was recorded. That can
        // happen when no approval was supplied at all, because a supplied approval that fails was
        // already rejected above.
        if (!s.IsAtLeast(UserRole.Manager) && mgr is null)
            // A count below a manager without an approver is filed for the owner to review.
            scope.Audit(AdjustmentReviewAction, "Document", doc.Id,
                $"{s.UserName} adjusted stock ({no}, {r.Reason}): " +
                $"{string.Join(", ", doc.Lines.Select(l => $"{l.ProductName} {Signed(l.Qty)} {l.Unit}"))}. " +
                "Saved, for the owner to review.");
        scope.Emit("Document", doc.Id, doc.Version, "document.posted",
            await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        // The total is the net cost of the change. Never sent to a user below a manager.
        return new PostResult(doc.Id, doc.DocNo,
            CostRule.Sees(s) ? stockLoss - stockGain : 0m, 0, false);
    }

    /// <summary>
    /// Examples: 3 gives "+3", -1.5 gives "-1.5", and 0.12345 gives "+0.123".
    /// </summary>
    private static string Signed(decimal qty)
        => qty.ToString("+0.###;-0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Stock that predates this software. Not a purchase, but stock with a value at cost,
    /// posted against Opening Inventory. Lines with a batch number go to that batch.
    /// </summary>
    public virtual async Task<PostResult> PostOpeningStockAsync(
        Session s, string idempotencyKey, IReadOnlyList<OpeningStockLine> lines, DateOnly? asOf = null)
    {
        RequireRole(s, UserRole.Owner, "Opening stock");
        return await PostOpeningAsync(s, idempotencyKey, lines, asOf);
    }

    /// <summary>
    /// Stock of an item just added, posted while the shop is working. A manager posts it;
    /// below that, a manager's approval is required.
    /// </summary>
    public virtual async Task<PostResult> PostNewItemStockAsync(
        Session s, string idempotencyKey, Guid productId, decimal qty,
        decimal? unitCost = null, Approval? approval = null)
    {
        // Below a manager, a supplied approval lets the call through here. The approval is then
        // checked in PostOpeningAsync, which throws if it does not name a manager.
        if (!s.IsAtLeast(UserRole.Manager) && approval is null)
            RequireRole(s, UserRole.Manager, "Stock of a new item");
        if (qty == 0) throw new PrilarexException("No change in stock to save.");
        return await PostOpeningAsync(s, idempotencyKey,
        [
            new OpeningStockLine(productId, qty, unitCost ?? 0, "")
        ], null, newItem: true, approval: approval);
    }

    private async Task<PostResult> PostOpeningAsync(Session s, string idempotencyKey,
        IReadOnlyList<OpeningStockLine> lines, DateOnly? asOf, bool newItem = false,
        Approval? approval = null)
    {
        await using var db = Dbs.Create();
        // Retry detection before authorisation: a client retrying after a timeout may no
        // longer be who the authorisation below expects, and must not redo a posted stocking
        // (or see an error instead of the original result) on that account alone.
        if (await SalesService.ExistingAsync(db, idempotencyKey) is { } existing)
            return CostRule.Sees(s) ? existing : existing with { Total = 0m };
        if (newItem)
            await CountApprovalAsync(s, approval, UserRole.Manager);
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        if (newItem)
        {
            // Below a manager, the stock of a new item needs an approver; the approver is
            // recorded against their own user.
            var mgr = await ApproverAsync(db, s, approval, UserRole.Manager);
            if (!s.IsAtLeast(UserRole.Manager) && mgr is null)
                throw new PrilarexException(
                    "Approval not accepted: PIN or passphrase is wrong for that user, " +
                    "or the user is not a manager.", nameof(Approval));
            if (mgr is not null)
                scope.Audit("newitem.stock.approved", "User", mgr.Id, $"Stock of a new item by {s.UserName}");
        }
        var store = await StoreAsync(db, s.StoreId);
        var date = await ResolveBusinessDateAsync(db, store, asOf);
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (n, no, series) = await scope.NextNumberAsync("OPS", fy);

        var doc = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId,
            Type = DocType.Opening,
            Series = series,
            Fy = fy,
            Number = n,
            DocNo = no,
            BusinessDate = date,
            PostedAt = scope.Now,
            UserId = s.UserId,
            PartyName = "Opening stock",
            IdempotencyKey = idempotencyKey,
            Version = 1
        };
        // Stated in the document's own narration where a record of it is kept.
        if (newItem) doc.Narration = "Stock of a new item";

        var ln = 0;
        // Zero lines are skipped, and a negative line fails the whole posting. A list with only
        // zero lines produces a document with no lines and a zero entry.
        foreach (var l in lines.Where(x => x.Qty != 0))
        {
            if (l.Qty < 0)
                throw new PrilarexException("Opening stock cannot be negative.");
            var p = await db.Products.FindAsync(l.ProductId)
                ?? throw new PrilarexException("Item not found.");

            var unitCost = l.UnitCost;
            if (newItem)
            {
                // Counted in whole pieces where the item is not sold loose.
                if (!p.IsLoose && l.Qty != decimal.Truncate(l.Qty))
                    throw new PrilarexException($"{p.Name}: enter whole {p.BaseUnit}.");
                // An item with stock entries already has its starting stock; it is counted
                // instead.
                if (await db.StockMovements.AnyAsync(m => m.ProductId == p.Id))
                    throw new PrilarexException($"{p.Name} already has stock entries (a bill, a purchase " +
                        "or a count), so this is not the stock it starts with. A manager counts it in " +
                        "Transactions › Physical stock count.");

                // A cost of zero or less is replaced by the average cost, or else by the last
                // purchase cost. This fallback applies only to a new item; imported opening stock
                // keeps the cost as given.
                if (unitCost <= 0)
                    unitCost = p.AvgCost > 0 ? p.AvgCost : p.LastPurchaseCost;
            }

            // A batch ties the stock to an expiry, an MRP and a lot. One batch per lot: a later
            // stocking reuses it.
            Batch? batch = null;
            if (l.BatchNo != "")
            {
                // The lot is looked up in the database first, then among the batches added
                // earlier in this posting and not yet saved.
                var mrp = l.Mrp ?? p.Mrp;
                // A lot is identified by item, lot number and MRP together, so the same lot number
                // at two MRPs gives two batches. The search of Local covers two lines of one
                // posting naming the same lot, where the first batch has not been saved yet.
                batch = await db.Batches.FirstOrDefaultAsync(b =>
                        b.ProductId == p.Id && b.BatchNo == l.BatchNo && b.Mrp == mrp)
                    ?? db.Batches.Local.FirstOrDefault(b =>
                        b.ProductId == p.Id && b.BatchNo == l.BatchNo && b.Mrp == mrp);
                if (batch is null)
                {
                    batch = new Batch
                    {
                        Id = Guid.CreateVersion7(),
                        ProductId = p.Id,
                        BatchNo = l.BatchNo,
                        Expiry = l.Expiry,
                        Mrp = mrp,
                        SalePrice = p.SalePrice,
                        MfgDate = l.MfgDate
                    };
                    db.Batches.Add(batch);
                }
            }

            // The dates are checked against the posting's business date, which for opening stock
            // may be the asOf date.
            var problem = MfgDates.Problem(l.MfgDate, l.Expiry, date);
            if (problem is not null)
                throw new PrilarexException($"{p.Name}: {problem}", nameof(l.MfgDate));

            // An item that keeps one lot per MRP gets its lot the way a receipt does.
            if (batch is null && MrpLots.Kept(p))
                batch = await scope.LotForReceiptAsync(p, doc,
                    mrp: l.Mrp ?? p.Mrp, setsItemMrp: false,
                    rate: l.SalePrice ?? p.SalePrice,
                    mfg: l.MfgDate, expiry: l.Expiry);
            var cost = Rounding.Money(l.Qty * unitCost);
            var line = new DocumentLine
            {
                Id = Guid.CreateVersion7(),
                DocumentId = doc.Id,
                LineNo = ++ln,
                ProductId = p.Id,
                ProductName = p.Name,
                Unit = p.BaseUnit,
                Qty = l.Qty,
                BaseQty = l.Qty,
                UnitCost = unitCost,
                CostAmount = cost,
                BatchId = batch?.Id,
                BatchNo = l.BatchNo,
                // The dates come from the line rather than the batch.
                Expiry = l.Expiry,
                MfgDate = l.MfgDate,
                Reason = "opening"
            };
            doc.Lines.Add(line);

            var rec = await scope.ReceiveAsync(p, l.Qty, cost, doc, line, "opening", batch: batch);
            // Opening stock is the first stock: the item must not already hold a negative
            // balance.
            if (rec.Variance != 0)
                throw new PrilarexException($"{p.Name} already has negative stock; post opening " +
                    "stock before billing.");
            // The opening cost becomes the item's last purchase cost only when none has been
            // recorded yet.
            if (p.LastPurchaseCost == 0) p.LastPurchaseCost = unitCost;
        }

        doc.CostTotal = doc.Lines.Sum(l => l.CostAmount);
        doc.Total = 0;
        // Opening stock is a straight Dr Stock / Cr Opening Inventory entry for the total value,
        // with no income or cost effect.
        scope.Journal(doc, "Opening stock", [
            ("1200", null, doc.CostTotal, 0m),
            ("3100", null, 0m, doc.CostTotal)
        ]);
        db.Documents.Add(doc);
        scope.Audit("opening.stock", "Document", doc.Id,
            $"{(newItem ? "new item " : "")}lines={doc.Lines.Count} value={Inv.S(doc.CostTotal)}");
        scope.Emit("Document", doc.Id, doc.Version, "document.posted",
            await Snapshots.DocumentAsync(db, doc));
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo,
            CostRule.Sees(s) ? doc.CostTotal : 0m, 0, false);
    }

    /// <summary>
    /// Opening stock for many products, so one document does not carry thousands of lines.
    /// Posts in slices, one document each, under derived request ids so a retried import
    /// converges: slices already posted are returned as they were.
    /// </summary>
    public virtual async Task<IReadOnlyList<PostResult>> PostOpeningStockChunkedAsync(
        Session s, string keyPrefix, IReadOnlyList<OpeningStockLine> lines,
        DateOnly? asOf = null, int chunk = 500)
    {
        var results = new List<PostResult>();
        // For example, 1,201 lines with a chunk size of 500 post three documents keyed prefix:0,
        // prefix:1 and prefix:2 holding 500, 500 and 201 lines. A retry with the same prefix and
        // the same line order maps each slice to the same key.
        for (var i = 0; i * chunk < lines.Count; i++)
            results.Add(await PostOpeningStockAsync(
                s, $"{keyPrefix}:{i}", lines.Skip(i * chunk).Take(chunk).ToList(), asOf));
        return results;
    }

    /// <summary>
    /// Reconciliation report: each item's running balance per the movement register, next
    /// to its held quantity and value, listing where they differ.
    /// </summary>
    public virtual async Task<IReadOnlyList<(
        Guid ProductId, string Name,
        decimal OnHand, decimal MovementSum,
        decimal StockValue, decimal MovementValue)>> ReconcileAsync()
    {
        await using var db = Dbs.Create();
        // Only saleable stock is summed, so quantities moved out as damaged are not compared with
        // OnHand.
        var sums = (await db.StockMovements.AsNoTracking()
                .Where(m => m.Location == StockLocation.Saleable)
                .Select(m => new { m.ProductId, m.Qty, Value = m.Value }).ToListAsync())
            .GroupBy(m => m.ProductId).ToDictionary(g => g.Key,
                g => (Qty: g.Sum(x => x.Qty), Value: g.Sum(x => x.Value)));
        var rows = (await db.Products.AsNoTracking()
                .Select(p => new { p.Id, p.Name, p.OnHand, p.StockValue }).ToListAsync())
            .Select(p =>
            {
                // An item with no saleable movements gets (0, 0), so it is listed only if it holds
                // a quantity or a value.
                var (q, v) = sums.GetValueOrDefault(p.Id);
                return (p.Id, p.Name, p.OnHand, q, p.StockValue, v);
            })
            .Where(x => x.OnHand != x.q || x.StockValue != x.v).ToList();
        return rows;
    }
}
