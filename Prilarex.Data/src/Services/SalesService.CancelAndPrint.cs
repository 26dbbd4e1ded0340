/*
 * Handles sales cancellation, print recording and shared posting helpers for the sales service.
 * CancelAsync first replays any earlier result for the same idempotency key. It then checks the
 * reason and manager approval, opens a posting scope, runs CancelCoreAsync inside it and commits.
 * AllocateBatches only plans batch draws and writes nothing. OutstandingAsync nets a bill's credit
 * against posted and not-yet-saved allocations. MarkPrintedAsync raises the print count and adds
 * its audit row in one transaction.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using static Prilarex.Core.Inv;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    internal sealed record ReturnAdjustment(Guid CreditNoteId, Guid BillId, string BillNo, decimal Amount);

    /// <summary>What SaleAsync returns for a request already answered.</summary>
    internal static async Task<PostResult?> ExistingAsync(PrilarexDb db, string key)
    {
        // A blank or whitespace key throws instead of being looked up, so every caller must supply
        // a real key.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Idempotency key required");
        var prior = await db.Documents.AsNoTracking().Include(x => x.Tenders)
            .FirstOrDefaultAsync(x => x.IdempotencyKey == key);
        // Change is summed over all tenders of the earlier document, and the trailing flag is true
        // here where a fresh cancel result passes false.
        return prior is null ? null : new PostResult(prior.Id, prior.DocNo,
            ResultTotal(prior), prior.Tenders.Sum(t => t.Change), true);
    }

    /// <summary>
    /// Stock adjustments and openings whose Total is zero report CostTotal instead; an opening with
    /// Total 0 and CostTotal 500 reports 500.
    /// </summary>
    public static decimal ResultTotal(Document d)
        => d.Type is DocType.StockAdjustment or DocType.Opening && d.Total == 0m
            ? d.CostTotal : d.Total;

    /// <summary>
    /// Products with no batches get no key in the dictionary, so lookups must allow for a missing
    /// entry.
    /// </summary>
    private static async Task<Dictionary<Guid, List<Batch>>> LoadBatchesAsync(PrilarexDb db, List<Guid> productIds)
        => (await db.Batches.Where(b => productIds.Contains(b.ProductId)).ToListAsync())
            .GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>
    /// Decide which batch each line is taken from, without any writing.
    /// </summary>
    internal static List<(Batch Batch, decimal Qty)> AllocateBatches(
        Product p, List<Batch> batches, Guid? chosen, decimal qty, bool allowNegative)
    {
        // For products kept as MRP lots, a chosen id that matches a lot is used directly; an
        // unmatched id falls through to the ordinary batch rules below.
        if (MrpLots.Kept(p) && chosen is { } lotId)
        {
            var lot = batches.FirstOrDefault(x => x.Id == lotId);
            if (lot is not null)
            {
                if (!allowNegative && lot.OnHand < qty)
                    throw new PrilarexException(MrpLots.ShortWords(lot.Mrp, lot.OnHand));
                return [(lot, qty)];
            }
        }
        // Untracked products, or products with no batches, get an empty plan, meaning no batch is
        // drawn from.
        if (!p.TrackBatches || batches.Count == 0) return [];
        if (chosen is { } id)
        {
            var one = batches.FirstOrDefault(x => x.Id == id) ?? throw new PrilarexException("Selected batch not found.");
            if (!allowNegative && one.OnHand < qty)
                throw new PrilarexException($"Batch {one.BatchNo}: only {one.OnHand:0.###} left. Choose another batch.");
            return [(one, qty)];
        }
        var plan = new List<(Batch, decimal)>();
        var remaining = qty;
        // Draws earliest expiry first, with undated batches last and ties broken by BatchNo. For
        // qty 10 with A (January, 4 on hand) and B (March, 10 on hand), the plan is A 4 and B 6.
        foreach (var b in batches.Where(x => x.OnHand > 0).OrderBy(x => x.Expiry ?? DateOnly.MaxValue).ThenBy(x => x.BatchNo))
        {
            if (remaining <= 0) break;
            var take = Math.Min(remaining, b.OnHand);
            plan.Add((b, take));
            remaining -= take;
        }
        if (remaining > 0)
        {
            if (!allowNegative) throw new PrilarexException($"{p.Name}: only {qty - remaining:0.###} {p.BaseUnit} in stock.");
            // The shortfall is booked to the latest-expiring batch, even one with nothing on hand,
            // and is merged into its entry if one exists. For qty 12 with A 4 and B 6, where B is
            // latest, the plan becomes A 4 and B 8.
            var last = batches.OrderByDescending(x => x.Expiry ?? DateOnly.MaxValue).First();
            var existing = plan.FindIndex(x => x.Item1.Id == last.Id);
            if (existing >= 0) plan[existing] = (last, plan[existing].Item2 + remaining);
            else plan.Add((last, remaining));
        }
        return plan;
    }

    /// <summary>What is still owed on a bill: its credit tenders (or an
    /// opening due's total) less what posted documents have settled.</summary>
    internal static async Task<decimal> OutstandingAsync(PrilarexDb db, Guid docId)
    {
        var bill = await db.Documents.AsNoTracking().Include(x => x.Tenders)
            .FirstAsync(x => x.Id == docId);
        // Opening dues owe their whole total; other bills owe only the amounts of their credit
        // tenders.
        var owed = bill.Type == DocType.Opening ? bill.Total
            : bill.Tenders.Where(t => t.Mode == TenderMode.Credit).Sum(t => t.Amount);
        // Only allocations whose source document is posted count as settled.
        var settled = (await db.Allocations.AsNoTracking()
            .Where(a => a.TargetDocId == docId)
            .Join(db.Documents.Where(x => x.Status == DocStatus.Posted),
                a => a.SourceDocId, x => x.Id, (a, x) => a.Amount)
            .ToListAsync()).Sum();
        // Allocations added in this context but not yet saved are not in the database query. They
        // are added here so a settlement being built in the same unit counts. For credit 1000,
        // posted 300 and pending 200, the result is 500.
        settled += db.Allocations.Local
            .Where(a => a.TargetDocId == docId && db.Entry(a).State == EntityState.Added)
            .Sum(a => a.Amount);
        return owed - settled;
    }

    public virtual async Task<PostResult> CancelAsync(Session s, Guid docId, string reason, Approval approval, string idempotencyKey)
    {
        await using var db = Dbs.Create();
        // The replay comes before any validation, so a retried request gets the earlier result
        // back.
        if (await ExistingAsync(db, idempotencyKey) is { } prior) return prior;
        if (string.IsNullOrWhiteSpace(reason))
            throw new PrilarexException("Enter the reason for cancelling.", "Reason");
        await CountApprovalAsync(s, approval, UserRole.Manager);
        await using var scope = await PostingScope.BeginAsync(db, s, Clock);
        var approver = await ApproverAsync(db, s, approval, UserRole.Manager);
        // Users below manager need an approver, otherwise the cancel is refused.
        if (!s.IsAtLeast(UserRole.Manager) && approver is null)
            throw new PrilarexException("Cancelling a bill needs manager approval.", "Approval");
        var doc = await CancelCoreAsync(db, scope, s, docId, reason, approver, idempotencyKey, null);
        await scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0m, false);
    }

    /// <summary>
    /// Passes no approver and an empty idempotency key. The caller owns the scope and commits it.
    /// </summary>
    internal Task<Document> CancelInScopeAsync(PrilarexDb db, PostingScope scope, Session s, Guid docId, string reason, DateOnly onDate)
        => CancelCoreAsync(db, scope, s, docId, reason, null, "", onDate);

    /// <summary>Put back the sale prices a purchase changed, unless they
    /// were edited since; the saved prior prices are removed either way.</summary>
    private static async Task RevertPurchasePricesAsync(PrilarexDb db, PostingScope scope, Document orig, Document cancel)
    {
        var row = await db.Settings.FindAsync(PriorPrices.Key(orig.Id));
        // A purchase with no saved prior prices needs no reverting.
        if (row is null) return;
        foreach (var (productId, was) in PriorPrices.Read(row.Value))
        {
            var p = await db.Products.FindAsync(productId);
            if (p is null) continue;
            // If the price was edited after the purchase, it is left alone and only a price.keep
            // audit entry is written.
            if (!was.Applies(p))
            {
                scope.Audit("price.keep", "Product", p.Id,
                    $"{orig.DocNo} cancelled; prices edited since, left at sale {S(p.SalePrice)}");
                continue;
            }
            scope.Audit("price.change", "Product", p.Id,
                $"sale price {S(p.SalePrice)} -> {S(was.SalePrice)} via {cancel.DocNo} (cancel {orig.DocNo})");
            was.PutBack(p);
            // The version bump and the emitted snapshot, with the category name or null, let other
            // readers see the restored price.
            p.Version++;
            p.UpdatedAt = scope.Now;
            var category = p.CategoryId is { } catId ? (await db.Categories.FindAsync(catId))?.Name : null;
            scope.Emit("Product", p.Id, p.Version, "product.upserted", Snapshots.Product(p, category));
        }
        // The saved row is removed whichever branch each product took.
        db.Settings.Remove(row);
    }

    /// <summary>The <c>Details</c> text of an audited print event.</summary>
    public static string PrintedDetails(int copy, string layout)
        => $"copy {copy}, {layout}";

    /// <summary>Record that the bill was printed and leave a trace in the
    /// audit. The count steps in the database, and the count and the audit
    /// row are one transaction, so the bill can never read as printed
    /// without the audit row saying so.</summary>
    public virtual async Task MarkPrintedAsync(Session s, Guid docId, string layout)
    {
        await using var db = Dbs.Create();
        await using var tx = await db.Database.BeginTransactionAsync();
        // The increment runs as one database statement rather than a read and write in memory.
        var n = await db.Documents
            .Where(d => d.Id == docId)
            .ExecuteUpdateAsync(d => d.SetProperty(x => x.PrintCount, x => x.PrintCount + 1));
        // Returning here disposes the transaction without committing it.
        if (n == 0) return; // the row is gone; nothing to print, nothing to audit
        // Reads the count back inside the same transaction, so the first print records copy 1.
        var copy = await db.Documents.Where(d => d.Id == docId)
            .Select(d => d.PrintCount).SingleAsync();
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = PrintedEvent, EntityType = "Document", EntityId = docId,
            Details = PrintedDetails(copy, layout),
        });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Credit and loyalty tenders are not money received, so only the remaining modes are summed.
    /// </summary>
    internal static decimal MoneyTendered(IEnumerable<Tender> ts)
    => ts.Where(t => t.Mode is not (TenderMode.Credit or TenderMode.Loyalty)).Sum(t => t.Amount);
}
