/*
 * Posts one counter sale inside a posting scope, either as a new bill, as a revision that keeps
 * the revised bill's number, or as a replacement linked to an earlier bill. The request is priced
 * first, then checked against line limits, the cashier's bill-discount ceiling and the party kind,
 * and then settled against its tenders. After that the document and its lines are built, and stock
 * is issued for each line by batch to gather its cost. The journal, customer credit balance,
 * optional delivery order, audit entries and a posted-document event are then queued on the same
 * scope and db. The caller receives the document and the change due.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

/// <summary>
/// Counter sales.
/// </summary>
public partial class SalesService : ServiceBase
{
    /// <summary>
    /// When both are given, revises wins over replaces as the source of original lines, but only
    /// revises controls numbering and the revision count.
    /// </summary>
    public async Task<(Document Doc, decimal Change)> PostSaleCoreAsync(PrilarexDb db, PostingScope scope, Session s, SaleRequest r,
        Document? revises = null, Document? replaces = null)
    {
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var date = await ResolveBusinessDateAsync(db, store, r.BusinessDate);

        var original = revises ?? replaces;
        // Lines of the earlier bill are read untracked, so loading them never marks them for
        // saving.
        var originalLines = original != null
            ? await db.DocumentLines.AsNoTracking().Where(x => x.DocumentId == original.Id).ToListAsync()
            : [];
        // Earlier lines are keyed by id for pricing only when that bill was under the Regular
        // regime; otherwise pricing gets null.
        var originalLinesById = original is { Regime: TaxRegime.Regular }
            ? originalLines.ToDictionary(x => x.Id) : null;

        var (bill, resolved) = await PriceAsync(db, store, policy, r, date, originalLinesById);
        // Approver stays null when no approval is supplied; Manager is the role the approval must
        // meet.
        var approver = await ApproverAsync(db, s, r.Approval, UserRole.Manager);
        var adminNotes = new List<string>();
        var partyId = r.PartyId is Guid pid ? await db.Parties.FindAsync(pid) : null;

        // A walk-in sale, with no party, is priced at PriceLevel.None; a party brings its own rate
        // level.
        PriceLevel billLevel = partyId?.RateLevel ?? PriceLevel.None;

        // The returned quotedBatches is used later to work out the master price for
        // PriceOverridden.
        var quotedBatches = await CheckLineLimitsAsync(db, scope, s, policy, approver, bill, resolved, billLevel,
            originalLines.Select(x => x.ProductId).ToList(), adminNotes);

        // The bill-discount percentage is measured after item and scheme discounts. For example,
        // gross 1000 less 50 and 50 gives a base of 900, so a bill discount of 90 is 10%.
        var billBase = bill.Gross - bill.ItemDiscount - bill.SchemeDiscount;
        var billPct = bill.Gross == 0 || billBase == 0 ? 0m : bill.BillDiscount * 100m / billBase;
        // Managers and above skip this check; a cashier above the ceiling needs an approver, and
        // the excess is noted for the approval audit.
        if (bill.BillDiscount > 0 && billPct > policy.CashierMaxDiscountPercent && !s.IsAtLeast(UserRole.Manager))
        {
            if (approver == null)
                throw new PrilarexException($"Bill discount above {policy.CashierMaxDiscountPercent}% needs manager approval.", "Approval");
            adminNotes.Add($"bill discount ₹{Inv.Inr(bill.BillDiscount)} ({Inv.S(Math.Round(billPct, 2))}%), above the cashier's {policy.CashierMaxDiscountPercent}%");
        }

        if (partyId != null && partyId.Kind != PartyKind.Customer)
            throw new PrilarexException("Select a customer, not a supplier.");

        var attention = new List<string>();
        // Cash is the default tender mode. The message is the error text for credit tendered
        // without a customer.
        var (tenders, loyaltyBasis, change) = await PayTendersAsync(db, s, policy, approver, partyId, bill.Total, r.Tenders,
            r.RedeemPoints, TenderMode.Cash, "Select a customer (F1) for a credit bill.", date, adminNotes, attention);

        // The year worked out from the business date is used only to number a new bill.
        var fy = FinancialYear.For(date, store.FyStartMonth);
        int number;
        string docNo, series;
        if (revises == null)
        {
            (number, docNo, series) = await scope.NextNumberAsync(policy.SaleSeries, fy);
        }
        else
        {
            // The superseded bill keeps its number: corrections must not punch holes in the sequence.
            (number, docNo, series) = (revises.Number, revises.DocNo, revises.Series);
        }
        // A revision also keeps the revised bill's year, so the reused number stays in its own
        // series year.
        if (revises != null) fy = revises.Fy;

        // A walk-in name falls back to "Cash" when empty. Any IGST makes the supply inter-state.
        // Walk-in address, state code and mobile are kept only when there is no party.
        var doc = new Document
        {
            Revision = revises == null ? 0 : revises.Revision + 1,
            OriginalDocId = revises?.Id ?? replaces?.Id,
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.Sale, Series = series, Fy = fy,
            Number = number, DocNo = docNo,
            BusinessDate = date, PostedAt = scope.Now, UserId = s.UserId,
            PartyId = partyId?.Id, PartyName = partyId?.Name ?? (r.WalkInName != "" ? r.WalkInName : "Cash"),
            PartyGstin = partyId?.Gstin ?? "", RefNo = partyId == null ? r.WalkInMobile : "",
            Regime = store.Regime, PriceMode = store.PriceMode,
            WalkInAddress = partyId == null ? r.WalkInAddress.Trim() : "", WalkInStateCode = partyId == null ? r.WalkInStateCode.Trim() : "",
            Supply = bill.Igst != 0 ? SupplyType.InterState : SupplyType.IntraState,
            Gross = bill.Gross, ItemDiscount = bill.ItemDiscount, SchemeDiscount = bill.SchemeDiscount,
            BillDiscount = bill.BillDiscount, Taxable = bill.Taxable, Cgst = bill.Cgst, Sgst = bill.Sgst, Igst = bill.Igst,
            Cess = bill.Cess, RoundOff = bill.RoundOff, Total = bill.Total, LoyaltyRedeemed = r.RedeemPoints,
            Narration = r.Narration,
            IdempotencyKey = r.IdempotencyKey, Version = 1,
            ExchangeLinkId = await ExchangeLinkAsync(db, s.StoreId, r.ExchangeLinkId),
        };
        // Each tender gets a fresh id and is tied to this document before being attached.
        foreach (var t in tenders)
        {
            t.Id = Guid.CreateVersion7();
            t.DocumentId = doc.Id;
            doc.Tenders.Add(t);
        }

        // Batches for every product on the bill are loaded once, before the line loop.
        var batchCache = await LoadBatchesAsync(db, resolved.Select(l => l.Item1.Id).ToList());
        for (var i = 0; i < resolved.Count; i++)
        {
            var (product, unit, factor, unitPrice, free, req, taxRate, cessRate) = resolved[i];
            // Relies on PriceAsync returning bill lines in the same index order as resolved.
            var lr = bill.Lines[i]; // same order as resolved
            // Tax rates are zeroed unless the store is Regular. PriceOverridden is true only when
            // a price was typed and differs from the master price for the requested batch and
            // party level.
            var dl = new DocumentLine
            {
                Id = Guid.CreateVersion7(), DocumentId = doc.Id, LineNo = i + 1,
                ProductId = product.Id, ProductName = product.Name, Hsn = product.Hsn,
                Unit = unit?.Unit ?? product.BaseUnit, UnitFactor = factor,
                Qty = req.Qty, FreeQty = free, TypedFreeQty = req.TypedFreeQty,
                BaseQty = FreeAtCounter.BaseQty(req.Qty, req.TypedFreeQty, factor),
                UnitPrice = unitPrice, DiscountPercent = req.DiscountPercent,
                ItemDiscount = lr.ItemDiscount, SchemeDiscount = lr.SchemeDiscount, BillDiscount = lr.BillDiscount,
                Gross = lr.Gross, Taxable = lr.Taxable,
                TaxRate = store.Regime == TaxRegime.Regular ? taxRate : 0, CessRate = store.Regime == TaxRegime.Regular ? cessRate : 0,
                Cgst = lr.Cgst, Sgst = lr.Sgst, Igst = lr.Igst, Cess = lr.Cess, LineTotal = lr.LineTotal,
                PriceOverridden = req.UnitPrice is { } entered && entered != MasterPrice(product, unit, factor, req.BatchId is Guid bid ? quotedBatches.GetValueOrDefault(bid) : null, billLevel),
            };
            doc.Lines.Add(dl);

            // Stock goes out batch by batch, each at its own cost; with no batch allocated it is issued without one.
            var cost = 0m;
            var policyNeg = ItemRules.AllowNegative(product.NegativeStock, policy.AllowNegativeStock);
            // A Refuse product fails before any stock moves. For example, OnHand 3 against BaseQty
            // 5 throws on the Qty field.
            if (product.NegativeStock == NegativeStock.Refuse && dl.BaseQty > product.OnHand)
                throw new PrilarexException(ItemRules.RefusedBelowZero(product.Name, product.OnHand, product.BaseUnit), "Qty");

            var batches = batchCache.GetValueOrDefault(product.Id) ?? [];
            // An empty allocation issues the whole base quantity with no batch.
            var used = AllocateBatches(product, batches, req.BatchId, dl.BaseQty, policyNeg);
            if (used.Count == 0)
            {
                var issued = await scope.IssueAsync(product, dl.BaseQty, doc, dl, "sale", null, policyNeg);
                cost += issued.CostAmount;
            }
            else
            {
                foreach (var (batch, issueQty) in used)
                {
                    var issued = await scope.IssueAsync(product, issueQty, doc, dl, "sale", batch, policyNeg);
                    cost += issued.CostAmount;
                }

                // When stock is split across batches, the line records the first allocated batch.
                var picked = used[0].Item1;
                dl.BatchId = picked.Id; dl.BatchNo = picked.BatchNo; dl.Expiry = picked.Expiry; dl.MfgDate = picked.MfgDate;
            }

            // MRP follows the batch named in the request, not necessarily the allocated one.
            // Without it, the product MRP is used, scaled by the unit factor.
            var mrpBatch = req.BatchId is Guid sbid ? batchCache.GetValueOrDefault(product.Id)?.FirstOrDefault(b => b.Id == sbid) : null;
            dl.Mrp = LinePrice.Mrp(product.Mrp, factor, mrpBatch?.Mrp);
            dl.CostAmount = cost;
            // Unit cost is per base unit: cost 120 over BaseQty 12 gives 10.
            dl.UnitCost = Rounding.UnitPrice(cost / dl.BaseQty);
        }

        doc.CostTotal = doc.Lines.Sum(l => l.CostAmount);

        // The journal below reads doc.LoyaltyEarned, so this call must come first.
        await LoyaltyAsync(db, policy, partyId, doc, r.RedeemPoints, loyaltyBasis, date);

        // Journal: tenders against sales, output taxes and round-off; cost of sales against inventory.
        var entries = new List<(string, Guid?, decimal, decimal)>();
        foreach (var t in doc.Tenders)
            entries.Add((Acc.ForTender(t.Mode), t.Mode == TenderMode.Credit ? partyId?.Id : null, t.Amount, 0));
        entries.Add(("4000", null, 0, doc.Taxable));
        entries.Add(("2100", null, 0, doc.Cgst));
        entries.Add(("2110", null, 0, doc.Sgst));
        entries.Add(("2120", null, 0, doc.Igst));
        entries.Add(("2130", null, 0, doc.Cess));
        entries.Add(("4900", null, 0, doc.RoundOff));
        entries.Add(("5000", null, doc.CostTotal, 0));
        entries.Add(("1200", null, 0, doc.CostTotal));

        if (doc.LoyaltyEarned > 0)
        {
            // Earned points are valued at policy rate and rounded as money; for example, 20 points
            // at 0.25 gives 5.00.
            var value = Rounding.Money(doc.LoyaltyEarned * policy.LoyaltyPointValue);
            entries.Add(("5200", null, value, 0));
            entries.Add(("2200", null, 0, value));
        }

        scope.Journal(doc, $"Sale {docNo}", entries, null);

        // Only credit tenders raise the customer's balance, for example by 500 when 500 is billed
        // on credit.
        var credit = doc.Tenders.Where(t => t.Mode == TenderMode.Credit).Sum(t => t.Amount);
        if (partyId != null && credit != 0)
        {
            partyId.Balance += credit; partyId.UpdatedAt = scope.Now;
        }

        var delivery = r.Delivery;
        // A delivery block is ignored when delivery is disabled in policy.
        if (delivery is not null && policy.EnableDelivery)
        {
            db.DeliveryOrders.Add(new DeliveryOrder
            {
                Id = Guid.CreateVersion7(), DocumentId = doc.Id, Address = delivery.Address,
                Phone = delivery.Phone, Notes = delivery.Notes, UpdatedAt = scope.Now,
            });
        }

        db.Documents.Add(doc);

        // The approval audit carries the admin notes gathered from the line, discount and tender
        // checks.
        if (approver != null)
            scope.Audit("approval", "Document", doc.Id, ApprovalWords(doc, s, approver, adminNotes));
        // Attention notes from tender settlement are raised for owner review only when the user is
        // below Owner.
        if (attention.Count > 0 && !s.IsAtLeast(UserRole.Owner))
            scope.Audit(CreditReviewAction, "Document", doc.Id,
                $"{s.UserName} billed ₹{Inv.Inr(credit)} on credit to {partyId!.Name} ({doc.DocNo}). "
                + $"{string.Join(" ", attention)}"
                + (approver != null ? $" Approved by {approver.Username}." : "") + " Saved, for the owner to review.");

        // The posted event carries version 1 and a snapshot of the finished document.
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));

        // Change is the amount worked out during tender settlement.
        return (doc, change);
    }
}
