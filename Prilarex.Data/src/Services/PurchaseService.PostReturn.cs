/*
 * Posts a purchase return against an earlier purchase bill of the session's store. The idempotency
 * key is checked first, so a repeated request returns the earlier result. Otherwise a posting
 * scope numbers the new document, removes stock at cost, writes a balanced journal and lowers the
 * supplier balance. Quantities from earlier posted returns on the same bill lines are summed and
 * passed into pricing, and the return settles against whatever is still owed on the bill. All work
 * runs on one context and scope, committed at the end.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>Purchase-side stock moves.</summary>
public partial class PurchaseService : ServiceBase
{
    public virtual async Task<PostResult> PostReturnAsync(Session s, PurchaseReturnRequest r)
    {
        await using var db = Dbs.Create();
        // A non-null result means this key was already posted; that result is returned as is and
        // nothing new is written.
        var replay = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (replay != null) return replay;
        await using var Scope = await PostingScope.BeginAsync(db, s, Clock);

        RequireRole(s, UserRole.Manager, "Purchase return");
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);

        // The business date comes from the store, not the bill, and it fixes the financial year
        // used for numbering.
        var BillDate = await ResolveBusinessDateAsync(db, store, null);
        var bill = await db.Documents.Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == r.OriginalDocId && d.StoreId == s.StoreId && d.Type == DocType.Purchase)
            ?? throw new PrilarexException("Purchase bill not found.");
        if (bill.Status == DocStatus.Cancelled)
            throw new PrilarexException("This purchase is cancelled.");

        var supplier = await db.Parties.FindAsync(bill.PartyId)
            ?? throw new InvalidOperationException();
        var Ids = r.Lines.Select(l => l.OriginalLineId).ToList();
        // Only posted returns count, matched by original line id across any return document, so a
        // cancelled return is not counted.
        var prior = await (from l in db.DocumentLines
                           join d in db.Documents on l.DocumentId equals d.Id
                           where d.Type == DocType.PurchaseReturn && d.Status == DocStatus.Posted
                              && l.OriginalLineId != null && Ids.Contains(l.OriginalLineId.Value)
                           select new { l.OriginalLineId, l.Qty, l.FreeQty }).ToListAsync();
        var fy = FinancialYear.For(BillDate, store.FyStartMonth);

        var (number, docNo, series) = await Scope.NextNumberAsync("PR", fy);
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.PurchaseReturn, Series = series, Fy = fy,
            Number = number, DocNo = docNo, BusinessDate = BillDate, PostedAt = Scope.Now, UserId = s.UserId,
            PartyId = supplier.Id, PartyName = supplier.Name, PartyGstin = supplier.Gstin, RefNo = bill.RefNo,
            OriginalDocId = bill.Id, Regime = bill.Regime, PriceMode = bill.PriceMode, Supply = bill.Supply,
            IdempotencyKey = r.IdempotencyKey, Narration = r.Reason, Version = 1
        };

        // Quantities already taken back by earlier returns, per original line.
        var already = prior.GroupBy(a => a.OriginalLineId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Qty));

        // Lines with zero or negative quantity are dropped here; if pricing then yields no lines,
        // the request is rejected.
        var requested = r.Lines.Where(x => x.Qty > 0).ToList();
        // Earlier returned quantities and the policy's round-off step go into CalculateReturn,
        // which yields the priced lines and the rounded totals.
        var (priced, totals) = CalculateReturn(bill, requested.Select(x => (x.OriginalLineId, x.Qty)), already, policy.RoundOffStep);
        if (priced.Count == 0) throw new PrilarexException("Enter the quantity being returned.");

        var stockVariance = 0m;
        for (var n = 0; n < priced.Count; n++)
        {
            var l = priced[n];
            l.Id = Guid.CreateVersion7();
            l.DocumentId = doc.Id;
            l.LineNo = n + 1;
            l.Reason = requested[n].Reason;
            doc.Lines.Add(l);
            var product = await db.Products.FindAsync(l.ProductId) ?? throw new InvalidOperationException();
            var batch = l.BatchId is { } bid ? await db.Batches.FindAsync(bid) : null;
            // Stock leaves at the line's cost amount, and any variance the removal reports is
            // added to the cost credited in the journal.
            var receipt = await Scope.RemoveAtCostAsync(product, l.BaseQty, l.CostAmount, doc, l,
                "purchase-return", batch, policy.AllowNegativeStock);
            stockVariance += receipt.Variance;
        }

        doc.Gross = doc.Lines.Sum(l => l.Gross);
        doc.Taxable = doc.Lines.Sum(l => l.Taxable);
        doc.Cgst = doc.Lines.Sum(l => l.Cgst);
        doc.Sgst = doc.Lines.Sum(l => l.Sgst);
        doc.Igst = doc.Lines.Sum(l => l.Igst);
        doc.Cess = doc.Lines.Sum(l => l.Cess);
        doc.ItemDiscount = doc.Lines.Sum(l => l.ItemDiscount);
        doc.BillDiscount = doc.Lines.Sum(l => l.BillDiscount);
        doc.CostTotal = doc.Lines.Sum(l => l.CostAmount);

        var tax = doc.Cgst + doc.Sgst + doc.Igst + doc.Cess;
        // RoundOff and Total come from CalculateReturn rather than from the summed line amounts.
        doc.RoundOff = totals.RoundOff;
        doc.Total = totals.Total;

        var cost = doc.CostTotal + stockVariance;
        // Tax goes back to the tax account wherever the bill claimed it as input (a regular GST
        // bill, intra- or inter-state); otherwise it sits in the cost. For example, with total
        // 1180, cost 800 and tax 180, goodsIn is 200.
        var taxControl = bill.Regime == TaxRegime.Regular ? tax : 0m;
        // goodsIn is the remainder, so the supplier debit of Total equals cost plus taxControl
        // plus goodsIn and the entry balances.
        var goodsIn = doc.Total - cost - taxControl;
        Scope.Journal(doc, $"Purchase return {docNo} against {bill.DocNo}",
            [("2000", supplier.Id, doc.Total, 0),
             ("1200", null, 0, cost),
             ("1300", null, 0, taxControl),
             ("5110", null, 0, goodsIn)]);
        // The supplier's balance falls by the full return total.
        supplier.Balance -= doc.Total;
        supplier.UpdatedAt = Scope.Now;

        // Return settles against what is still owed on the original bill.
        var owed = await SalesService.OutstandingAsync(db, bill.Id);
        // The allocation is capped at the smaller of the amount owed and the return total. For
        // example, 500 owed against a 1180 return allocates 500, and nothing is allocated when
        // nothing is owed.
        if (owed > 0)
            db.Allocations.Add(new Allocation
            {
                Id = Guid.CreateVersion7(), SourceDocId = doc.Id, TargetDocId = bill.Id,
                Amount = Math.Min(owed, doc.Total)
            });
        // The whole total is recorded as one credit tender.
        doc.Tenders.Add(new Tender { Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = TenderMode.Credit,
            Amount = doc.Total, Tendered = doc.Total });

        db.Documents.Add(doc);
        Scope.Audit("purchase.return", "Document", doc.Id, $"against {bill.DocNo} total={Inv.S(doc.Total)}");
        Scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        // Commit runs last, after the document, audit entry and emitted snapshot are queued.
        await Scope.CommitAsync();
        return new PostResult(doc.Id, doc.DocNo, doc.Total, 0, false);
    }
}
