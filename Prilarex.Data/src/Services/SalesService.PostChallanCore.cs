/*
 * Posts a sales or counter challan: it validates the remarks and the party, prices the lines
 * through the sale pricing path, checks line limits, then numbers and builds the document. For
 * each line it issues stock from the allocated batches, or without a batch, and sums the issue
 * costs into the line. That total cost is journalled, and the document is added, audited and
 * emitted as a snapshot. Every step runs against the one PostingScope, which supplies the number,
 * time, stock issues, journal, audit and events.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>
    /// Sales challan (SC): goods out, party already chosen; remarks
    /// may be empty. Counter challan (CC): buyer at the shop, walk-in
    /// or a customer. Both create no tax rows.
    /// </summary>
    public async Task<Document> PostChallanCoreAsync(PrilarexDb db, PostingScope scope, Session s, ChallanRequest r)
    {
        // Checked before any lookup, so an over-long remark fails without loading the store or
        // settings.
        if (r.Narration.Length > 300)
            throw new PrilarexException("Remarks can have at most 300 characters.", nameof(r.Narration));

        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var date = await ResolveBusinessDateAsync(db, store, null);
        Party? party = null;
        // A given party id must exist; a missing party throws rather than falling back to a
        // walk-in buyer.
        if (r.PartyId is { } pid)
            party = await db.Parties.FindAsync(pid)
                ?? throw new PrilarexException("Party not found. Choose the party again.", "Party");
        if (party is not null && party.Kind != PartyKind.Customer)
            throw new PrilarexException("Select a customer, not a supplier.", "Party");
        // Only a counter challan may have no party; a sale challan without one is refused here.
        if (party is null && !r.Counter)
            throw new PrilarexException("Choose the party: a sale challan is made out to a party. " +
                                    "For a buyer at the counter, use Counter Challan (Alt+Ins).", "Party");

        // Only these fields reach pricing, so the narration and the counter flag play no part in
        // it.
        var sale = new SaleRequest
        {
            IdempotencyKey = r.IdempotencyKey,
            PartyId = r.PartyId,
            WalkInName = r.WalkInName,
            WalkInMobile = r.WalkInMobile,
            Lines = r.Lines,
            Approval = r.Approval
        };
        // The loop below reads result.Lines[i] beside lines[i], so the two lists must match by
        // index.
        var (result, lines) = await PriceAsync(db, store, policy, sale, date, null);
        // May return null; then no approval audit is written.
        var approver = await ApproverAsync(db, s, r.Approval, UserRole.Manager);
        var belowBought = new List<string>();

        // A walk-in buyer prices at PriceLevel.None. The same level feeds both the limit checks
        // and the MasterPrice comparison, so both use one price list.
        var ratePriceLevel = party?.RateLevel ?? PriceLevel.None;
        // belowBought is filled by this call and later passed to ApprovalWords; the returned
        // batches serve the price-override check.
        var batchById = await CheckLineLimitsAsync(db, scope, s, policy, approver,
            result, lines, ratePriceLevel, Array.Empty<Guid>(), belowBought);

        // Counter challans number in their own series.
        var counter = r.Counter;
        // The number is drawn with the series prefix and this financial year, which comes from the
        // business date and the store's start month.
        var fy = FinancialYear.For(date, store.FyStartMonth);
        var (number, docNo, series) = await scope.NextNumberAsync(
            counter ? "CC" : "SC", fy);
        // PartyName falls back to the walk-in name, then "Cash": a counter challan with an empty
        // walk-in name shows "Cash". RefNo keeps the walk-in mobile only when there is no party.
        var doc = new Document
        {
            Id = Guid.CreateVersion7(),
            StoreId = s.StoreId,
            Type = counter ? DocType.CounterChallan : DocType.SaleChallan,
            Series = series,
            Fy = fy,
            Number = number,
            DocNo = docNo,
            BusinessDate = date,
            PostedAt = scope.Now,
            UserId = s.UserId,
            PartyId = party?.Id,
            PartyName = party?.Name ?? (r.WalkInName != "" ? r.WalkInName : "Cash"),
            PartyGstin = party?.Gstin ?? "",
            RefNo = party is null ? r.WalkInMobile : "",
            Regime = store.Regime,
            PriceMode = store.PriceMode,
            Supply = SupplyFor(store, party),
            Gross = result.Gross,
            ItemDiscount = result.ItemDiscount,
            SchemeDiscount = result.SchemeDiscount,
            BillDiscount = result.BillDiscount,
            Taxable = result.Taxable,
            Cgst = result.Cgst, Sgst = result.Sgst, Igst = result.Igst, Cess = result.Cess,
            RoundOff = result.RoundOff,
            Total = result.Total,
            Narration = r.Narration,
            IdempotencyKey = r.IdempotencyKey,
            Version = 1
        };
        // Batches for every product on the bill are loaded once, grouped by product id.
        var batchesById = await LoadBatchesAsync(db,
            lines.Select(l => l.Product.Id).ToList());
        for (var i = 0; i < lines.Count; i++)
        {
            // BaseQty is Qty times factor: 2 boxes with factor 10 give 20 base units.
            var (p, u, factor, price, free, req, taxRate, cessRate) = lines[i];
            var bl = result.Lines[i];
            var line = new DocumentLine
            {
                Id = Guid.CreateVersion7(),
                DocumentId = doc.Id,
                LineNo = i + 1,
                ProductId = p.Id,
                ProductName = p.Name,
                Hsn = p.Hsn,
                Unit = u?.Unit ?? p.BaseUnit,
                UnitFactor = factor,
                Qty = req.Qty,
                FreeQty = free,
                BaseQty = req.Qty * factor,
                UnitPrice = price,
                Mrp = Rounding.UnitPrice(p.Mrp * factor),
                DiscountPercent = req.DiscountPercent,
                ItemDiscount = bl.ItemDiscount,
                SchemeDiscount = bl.SchemeDiscount,
                BillDiscount = bl.BillDiscount,
                Gross = bl.Gross,
                Taxable = bl.Taxable,
                TaxRate = store.Regime == TaxRegime.Regular ? taxRate : 0m,
                CessRate = store.Regime == TaxRegime.Regular ? cessRate : 0m,
                Cgst = bl.Cgst, Sgst = bl.Sgst, Igst = bl.Igst, Cess = bl.Cess,
                LineTotal = bl.LineTotal,
            };
            // Price overridden at the counter: held on the line so
            // the variance risk's question (sold amount vs MRP) is
            // answerable from the bill alone.
            line.PriceOverridden = req.UnitPrice is { } qp
                && qp != MasterPrice(p, u, factor,
                    req.BatchId is { } sbid ? batchById.GetValueOrDefault(sbid) : null, ratePriceLevel);
            // Mrp set above from the product alone is overwritten after the batch is known.
            doc.Lines.Add(line);

            // Challan: value leaves at cost, negative allowed under
            // the same batch policy.
            decimal cost = 0m;
            // Whether this line may take stock below zero depends on the item setting together
            // with the store policy.
            var negOnLine = ItemRules.AllowNegative(
                p.NegativeStock, policy.AllowNegativeStock);
            // Refuse items are checked against OnHand before allocation: OnHand 5 with BaseQty 6
            // throws.
            if (p.NegativeStock == NegativeStock.Refuse && line.BaseQty > p.OnHand)
                throw new PrilarexException(
                    ItemRules.RefusedBelowZero(p.Name, p.OnHand, p.BaseUnit), "Qty");

            var batches = batchesById.GetValueOrDefault(p.Id) ?? new List<Batch>();
            // The chosen batch first, then the rest FIFO.
            var take = AllocateBatches(p, batches, req.BatchId, line.BaseQty, negOnLine);

            // With no batch allocated, the whole base quantity is issued once without a batch;
            // otherwise one issue per allocated batch, and the costs add up.
            if (take.Count == 0)
            {
                cost += (await scope.IssueAsync(p, line.BaseQty, doc, line,
                    "challan", null, negOnLine)).CostAmount;
            }
            else
                foreach (var (b, qty) in take)
                {
                    cost += (await scope.IssueAsync(p, qty, doc, line,
                        "challan", b, negOnLine)).CostAmount;
                }

            // Only the first allocated batch is recorded on the line, even when the quantity spans
            // several.
            var first = take.Count > 0 ? take[0].Batch : null;
            if (first is not null)
            {
                line.BatchId = first.Id;
                line.BatchNo = first.BatchNo;
                line.Expiry = first.Expiry;
                line.MfgDate = first.MfgDate;
            }

            // If the chosen id is not among the loaded batches, chosenBatch is null and the MRP
            // comes from the product.
            var chosenBatch = req.BatchId is { } chosenId
                ? batches.FirstOrDefault(b => b.Id == chosenId) : null;
            line.Mrp = LinePrice.Mrp(p.Mrp, factor, chosenBatch?.Mrp);
            line.CostAmount = cost;
            // A cost of 150 over 20 base units gives a UnitCost of 7.5.
            line.UnitCost = Rounding.UnitPrice(cost / line.BaseQty);
        }

        // Summed after the loop, so it covers every line's issued cost.
        doc.CostTotal = doc.Lines.Sum(l => l.CostAmount);

        // The goods went out; no bill yet. Cost moves from Stock In
        // Trade to Goods.
        scope.Journal(doc,
            (counter ? "Counter challan" : "Sale challan") + " " + doc.DocNo + ": goods sent, not billed",
            [
                ("1210", null, doc.CostTotal, 0m),
                ("1200", null, 0m, doc.CostTotal)
            ]);

        // Added only after the lines and the journal are built, so the audit and snapshot below
        // see the finished document.
        db.Documents.Add(doc);
        // The approval record is written only when an approver was returned.
        if (approver is not null)
            scope.Audit("approval", nameof(Document), doc.Id,
                ApprovalWords(doc, s, approver, belowBought));
        scope.Audit("challan.post", nameof(Document), doc.Id,
            $"{doc.DocNo} to {doc.PartyName} value={Inv.S(doc.Total)} by {s.UserName}");
        // The snapshot is built from the document as added, at Version 1.
        scope.Emit(nameof(Document), doc.Id, doc.Version, "document.posted",
            await Snapshots.DocumentAsync(db, doc));
        return doc;
    }
}
