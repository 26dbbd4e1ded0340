/*
 * Posts vendor purchases and purchase returns as documents, each inside a posting scope and a
 * database transaction. Both methods open the scope, read the store, create a draft document, add
 * checked lines, finalize the document, then save, finish the sync batch and commit, in that
 * order. A purchase also computes receipt totals and, on the document's first booking, binds the
 * vendor, records a vendor bill and may post a due-date change. A return copies grouped peer lines
 * where a request line matches a source line and adds plain lines otherwise.
 */
using Prilarex.Core;
using Prilarex.Core.Pricing;

using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>Vendor purchases and purchase returns.</summary>
public partial class PurchaseService(PrilarexDb db, ISyncPublisher? sync, DocumentService docs)
    : ServiceBase(db)
{
    public async Task<PostResult> CreatePurchaseAsync(Session s, PurchaseRequest r, CancellationToken ct = default)
    {
        // This check runs before any scope or transaction is opened: it denies when another active
        // branch besides codes.Branch exists and the request names no FromBranch.
        if (db.Branches.Any(b => b.IsActive && b.Id != codes.Branch) && r.FromBranch == null)
            return Deny(BusinessErrorCode.StoreHasBranches, "set FromBranch: this store has more than one branch");
        // A failed scope returns its own fail result unchanged; a successful one is disposed when
        // the method exits.
        var scopeResult = await post.OpenPostingScopeAsync(s, ct);
        if (scopeResult.ok is not { } scope)
            return scopeResult.fail!;
        await using var _ = scope;
        var store = await new StoreReadService(db).RequireStoreAsync(ct);
        var policy = PolicyReader.FromJson(policies.FromJson(store.Policies));
        var today = clock.Today();
        var number = r.Number?.Trim();
        if (number == null && role.IsReference(s.Role, "DocumentNumbers", "VendorBill", "Purchase"))
            return Deny(BusinessErrorCode.DocumentNumberRequired, $"{numbers.DisplayFor(DocumentType.Purchase)} number is required");
        var invoiceDate = r.InvoiceDate;
        // The invoice date defaults to today only when an invoice reference was supplied.
        if (invoiceDate == null && r.Invoice?.Invoice != null) invoiceDate = today;
        // Every early return after this point disposes the transaction without committing, so the
        // draft and its lines are rolled back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var doc = await docs.CreateDraftAsync(DocumentType.Purchase, today, null, r.Note ?? r.Invoice?.Invoice, s, saleType: null,
            documentNumber: number, invoiceDate: invoiceDate, ct);
        var header = await BindPartyAsync(store, doc, r.Party, partyKind: "customer", ct);
        // Lines without a PromotionLine get numbers above the highest one given. For example,
        // lines with 2, null, 5, null get 2, 6, 5, 7. With no lines, or with every PromotionLine
        // null, numbering starts at 1.
        var nextPromotionLine = ((r.Lines.Select(l => (int?)l.PromotionLine).Max()) ?? 0) + 1;
        var lineInputs = new List<Triple<Guid?, decimal, decimal>>();
        foreach (var ln in r.Lines)
        {
            var rawQty = Raw(ln.Qty);
            if (!consumable.AllowsQty(rawQty)) return Deny(consumable.Reject(rawQty));
            var product = await products.ResolveAsync(ln.Product, ln.NewProduct, ct);
            if (product == null) return Deny(($"Unknown product '{ln.Product}'"));
            // Bonus lines keep the cleaned raw quantity and skip normalization.
            var qty = ln.Bonus ? rawQty : consumable.Normalize(rawQty);
            if (Guard(consumable.EnforceDecimals(product, rawQty, qty)) is { } qtyGuard) return qtyGuard;
            var promotionLine = ln.PromotionLine ?? nextPromotionLine++;
            // resultLine is null for bonus lines and for lines the request left unnumbered. It
            // picks the default receipt cost and decides whether a regular line is Plain or
            // Derived.
            var resultLine = ln.Bonus ? null : ln.PromotionLine;
            // An explicit UnitCost always wins over the receipt default.
            var cost = ln.UnitCost ?? ReceiptDefaults.ReceiptCost(resultLine, product.CostPrice);
            DocumentLine line;
            // Bonus lines carry no cost and link to SourceLine or resultLine. Regular lines link
            // to SourceLine or else to their own promotion line.
            if (ln.Bonus)
                line = await doc.AddBonusLineAsync(product, qty, sales.EffectiveStockOn(product, store), note: ln.Note,
                    promotionLine: promotionLine, promotionPriority: ln.PromotionPriority, sourceLine: ln.SourceLine ?? resultLine, ct: ct);
            else
                line = await doc.AddLineAsync(product, qty, cost, sales.EffectiveStockOn(product, store), note: ln.Note, discount: ln.Discount ?? 0m,
                    promotionLine: promotionLine, promotionPriority: ln.PromotionPriority, sourceLine: ln.SourceLine ?? promotionLine,
                    lineKind: resultLine == null ? LineKinds.Plain : LineKinds.Derived, ct: ct);
            if (Guard(consumable.EnforceDecimals(line, product)) is { } lineGuard) return lineGuard;
            // A batch-costed product must resolve a batch. Otherwise the denial lists the
            // product's existing batch codes.
            if (product.Costing == "BATCH")
            {
                var batch = await batches.ResolveForReceiptAsync(product.Id, ln.Batch, ln.NewBatch, ln.Mfg, ln.Exp, ct);
                if (batch == null) return Deny(($"{product.Name} is batch-tracked: pick a batch ({string.Join(", ", (await batches.ForProductAsync(ct, product.Id)).Select(b => b.Code))})"));
                line.BatchCode = batch.Code;
            }
            // Bonus lines are added here too, with the cost computed above, so they reach the
            // totals.
            lineInputs.Add(new(product.Id, qty, cost));
        }
        var totals = await ReceiptTotalsAsync(doc, lineInputs, new ReceiptBreakdown(r.Disc, r.ColloAmt, r.Delivery, r.Unload, r.AdvancePaid), ct);
        var total = totals.Total;
        // Vendor binding, the receipt and any due-date post run only when the document is not yet
        // booked under "Purchases".
        var firstBooking = !await docs.IsBookedAsync(doc.Id, "Purchases", ct);
        if (firstBooking)
        {
            var party = await parties.ResolveAsync(r.Party, isSupplier: true, ct);
            if (party == null) return Deny(($"Unknown vendor '{r.Party}'"));
            header.Party = party;
            // Cash purchases owe 0. Otherwise the amount is the advance, capped at the total:
            // total 1000 with advance 1200 gives 1000, and no advance gives 0.
            decimal owed = r.Payment == "CASH"
                ? 0 : Math.Min(total, r.AdvancePaid ?? 0);
            // A non-blank form number is used as given. Failing that, a new builty number is drawn
            // only when there is a delivery or unload charge.
            if (r.BuiltyNo?.Trim() is { Length: > 0 } formBuiltyNo)
                header.BuiltyNo = formBuiltyNo;
            else if ((r.Delivery ?? 0) != 0 || (r.Unload ?? 0) != 0)
                header.BuiltyNo = await docs.NextBuiltyNoAsync(ct);
            // A phone or address on the request overrides the vendor's stored one.
            header.Phone = parties.CleanPhone(r.Phone ?? party.Phone);
            header.Address = r.Address ?? party.Address;
            var receipt = await doc.RecordReceiptAsync(s, ReceiptKind.VendorBill, r.Payment, total, party.Label, owed, r.Party,
                r.Invoice, r.Phone, r.ChqCash, r.PosSlip, r.ZtAmt, r.EasyPaisaAmt,
                r.UnitsDueCode, r.UnitsDue, r.UnitsDueDate, r.Broker, r.Freight ?? 0, r.OtherDeductions ?? 0, ct);
            if (Guard(receipt.fail) is { } receiptGuard)
                return receiptGuard;
            if ((r.DueDatePost ?? 0m) != 0m)
            {
                // The third argument tells the evaluator whether the document has no DueDatePostBy
                // yet. The post is applied only if the decision passes the guard.
                var decision = vendorPolicy.EvaluateDueDateChange(s, doc.DueDate, string.IsNullOrWhiteSpace(doc.DueDatePostBy), r.DueDatePost,
                    r.DueDatePostedBy ?? s.Login, r.DueDatePostBy, r.DueDatePostReason, r.DueDatePostPrevious);
                if (Guard(decision) is { } decisionGuard) return decisionGuard;
                else doc.SetDueDatePost(r.DueDatePost, r.DueDatePostedBy ?? s.Login, r.DueDatePostBy, r.DueDatePostReason, r.DueDatePostPrevious);
            }
        }
        if (Guard(await doc.SaveAndFinalizeAsync(s, ct: ct)) is { } guard)
            return guard;

        // The sequence and heads are read before SaveChangesAsync, and the batch is finished after
        // it but before the commit.
        var syncBatch = Guid.NewGuid();
        var syncAt = clock.UtcNow();
        var syncSeq = sync == null ? default : await sync.NextSequenceAsync(s.Login, syncBatch, ct);
        var syncHeads = sync == null ? default : await sync.HeadsAsync(ct);
        await db.SaveChangesAsync(ct);
        if (sync != null)
            syncSeq = await sync.FinishBatchAsync(s.Login, syncBatch, syncSeq, syncAt, syncHeads, ct);
        await tx.CommitAsync(ct);
        // A drain is requested only after the commit, when the store policy enables AutoSync and
        // this login has fewer than 100 batches.
        if (sync != null && policy.AutoSync && await sync.BatchCountAsync(s.Login, ct) < 100)
            sync.RequestDrain();
        if (sync != null)
            syncSeq = await sync.WakeHubForSubmissionAsync(s.Login, syncBatch, syncSeq, ct);
        // The result reports the sync batch with the range fromSeq = syncSeq - 1 to toSeq =
        // syncSeq.
        return PostResult.Ok(doc.Id, total, 0m, 0m, null, "Purchases", null, null, r.UnitsDueCode, r.UnitsDue,
            r.UnitsDue, r.UnitsDueDate, s.Login, batchId: syncBatch, fromSeq: syncSeq - 1, toSeq: syncSeq);
    }
    /// <summary>
    /// Unlike a purchase, a return has no branch check, totals, receipt or vendor bill, and its
    /// document date can come from CreatedOn.
    /// </summary>
    public async Task<PostResult> CreatePurchaseReturnAsync(Session s, PurchaseReturnRequest r, CancellationToken ct = default)
    {
        var scopeResult = await post.OpenPostingScopeAsync(s, ct);
        if (scopeResult.ok is not { } scope)
            return scopeResult.fail!;
        await using var _scope = scope;
        var store = await new StoreReadService(db).RequireStoreAsync(ct);
        var today = clock.Today();
        var createdOn = r.CreatedOn ?? today;
        var invoiceDate = r.InvoiceDate;
        // Here the invoice date defaults to the document date, not to today.
        if (invoiceDate == null && r.Invoice?.Invoice != null) invoiceDate = createdOn;

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var doc = await docs.CreateDraftAsync(DocumentType.Return, createdOn, null, r.Note ?? r.Invoice?.Invoice, s, kind: "PURR",
            documentNumber: r.Number, invoiceDate: invoiceDate, ct);
        var header = await BindPartyAsync(store, doc, r.Party, partyKind: "customer", ct);
        // Peer lines are keyed by SourceLine, then by PromotionLine, then by 0, and key 0 is
        // dropped. For example, a peer with no SourceLine and PromotionLine 3 joins group 3.
        var peers = (await docs.FindPeerLinesAsync(((Guid?)null, null), r.SourceLine, s.Role, true, ct)).lines
            .GroupBy(l => l.SourceLine ?? l.PromotionLine ?? 0)
            .Where(g => g.Key > 0)
            .ToDictionary(g => g.Key, g => g.ToList());
        var seen = new HashSet<int>();
        foreach (var ln in r.Lines)
        {
            if (peers.TryGetValue(ln.SourceLine, out var result))
            {
                // The seen set makes each peer group copy once, even when several request lines
                // share its SourceLine.
                if (!seen.Add(ln.SourceLine))
                    continue;
                // Peers are copied with their own product, quantity, cost (0 when missing), stock
                // 0 and line kind, so the request line's quantity is not used.
                foreach (var peer in result)
                    await doc.AddLineAsync(await products.RequireAsync(peer.Product, ct), peer.Qty,
                        peer.UnitCost ?? 0, 0, peer.Note, promotionLine: peer.PromotionLine,
                        promotionPriority: peer.PromotionPriority, sourceLine: peer.SourceLine,
                        lineKind: peer.LineKind, ct: ct);
                continue;
            }
            // A request line that matches no peer group goes through the same quantity checks as a
            // purchase line, with the quantity always normalized.
            var product = await products.RequireAsync(ln.Product, ct);
            var rawQty = Raw(ln.Qty);
            if (!consumable.AllowsQty(rawQty)) return Deny(consumable.Reject(rawQty));
            var qty = consumable.Normalize(rawQty);
            if (Guard(consumable.EnforceDecimals(product, rawQty, qty)) is { } qtyGuard) return qtyGuard;
            var line = await doc.AddLineAsync(product, qty, sales.EffectiveStockOn(product, store), note: ln.Note, ct: ct);
            if (Guard(consumable.EnforceDecimals(line, product)) is { } lineGuard) return lineGuard;
        }

        if (Guard(await doc.SaveAndFinalizeAsync(s, ct: ct)) is { } guard)
            return guard;

        var syncBatch = Guid.NewGuid();
        var syncAt = clock.UtcNow();
        var syncSeq = sync == null ? default : await sync.NextSequenceAsync(s.Login, syncBatch, ct);
        var syncHeads = sync == null ? default : await sync.HeadsAsync(ct);
        await db.SaveChangesAsync(ct);
        if (sync != null)
            syncSeq = await sync.FinishBatchAsync(s.Login, syncBatch, syncSeq, syncAt, syncHeads, ct);
        await tx.CommitAsync(ct);
        // A return reports a total of 0 under the "PURR" label.
        return PostResult.Ok(doc.Id, 0, 0, 0, null, "PURR", null, null, batchId: syncBatch, fromSeq: syncSeq - 1, toSeq: syncSeq);
    }

    /// <summary>
    /// The quantity passes through the detector and only its cleaned value is kept.
    /// </summary>
    private decimal Raw(decimal qty) => consumable.Tsp.Detect(qty).Clean;
}
