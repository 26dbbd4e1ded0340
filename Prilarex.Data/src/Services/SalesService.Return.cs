/*
 * Posts a sale return against a posted sale bill of the session's store, all within one posting
 * scope that is committed at the end. It checks the idempotency key, approval and cashier policy,
 * then reads the quantities earlier posted returns already gave back. It builds a return document
 * whose lines each take back a rounded pro rata share of the original line's amounts, and moves
 * the goods back into stock or out as damaged. It then caps round-off and the money refund, gives
 * back redeemed points and claws back earned ones. Finally it journals mirrored entries, sets a
 * credit refund off against the bill's outstanding, audits, emits a snapshot and commits.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    /// <summary>
    /// Every refusal is a PrilarexException thrown before CommitAsync is reached; some carry a
    /// field tag such as "Approval", "Qty" or "Free" as their second argument.
    /// </summary>
    public virtual async Task<PostResult> ReturnAsync(Session s, SaleReturnRequest r)
    {
        await using var db = Dbs.Create();
        // A repeat of a request with the same idempotency key returns the earlier result before
        // any approval check or posting work is done.
        var existing = await ExistingAsync(db, r.IdempotencyKey);
        if (existing != null) { return existing; }

        await CountApprovalAsync(s, r.Approval, UserRole.Manager);
        await using var tx = await PostingScope.BeginAsync(db, s, Clock);
        var store = await StoreAsync(db, s.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        // This one business date drives the return's financial year and number, the cashier day
        // limit and the loyalty entry dates.
        var businessDate = await ResolveBusinessDateAsync(db, store, null);

        // The lookup also filters on the session's store, so a bill from another store reads as
        // not found.
        var orig = await db.Documents.Include(d => d.Lines).Include(d => d.Tenders)
                     .FirstOrDefaultAsync(d => d.Id == r.OriginalDocId && d.StoreId == s.StoreId)
                     ?? throw new PrilarexException("Original bill not found.");
        if (orig.Type != DocType.Sale)
        {
            throw new PrilarexException("Returns can be made only against a sale bill.");
        }

        // A changed bill is two bills: the return is made against the current one
        if (orig.Status == DocStatus.Cancelled)
        {
            throw new PrilarexException("This bill is cancelled; it cannot be returned.");
        }
        // A bill that has been changed has a replacement, and the error names the latest bill in
        // its chain as the one to return against.
        if (await ReplacementAsync(db, orig) != null)
        {
            var current = await LatestAsync(db, orig);
            throw new PrilarexException(
                $"{orig.DocNo} was changed into {current.DocNo}. Make the return against {current.DocNo}.");
        }
        var reviewer = await ApproverAsync(db, s, r.Approval, UserRole.Manager);
        // Cashier rules apply only to a user below Manager with no approver. With
        // CashierReturnDays 7 and a bill of day 10, a business date of day 17 passes and day 18 is
        // refused.
        if (!s.IsAtLeast(UserRole.Manager) && reviewer == null)
        {
            if (!policy.CashierCanReturn)
            {
                throw new PrilarexException("Returns need manager approval.", "Approval");
            }
            if (orig.BusinessDate.AddDays(policy.CashierReturnDays) < businessDate)
            {
                throw new PrilarexException(
                    $"Bill is older than {policy.CashierReturnDays} days. Returns need manager approval.", "Approval");
            }
        }
        // Lines whose quantity and free quantity are both zero are skipped in the loop below, so a
        // request holding only such lines is refused here.
        if (r.Lines.Count == 0 || r.Lines.All(l => l.Qty == 0 && l.TypedFreeQty == 0))
        {
            throw new PrilarexException("Enter the quantity being returned.");
        }
        // A bill without a party is a cash bill, and a credit refund then has no account to go to.
        var party = orig.PartyId == null ? null : await db.Parties.FindAsync(orig.PartyId.Value);
        if (r.RefundMode == TenderMode.Credit && party == null)
        {
            throw new PrilarexException("Cash bill: choose a cash/UPI refund.");
        }
        if (r.RefundMode is TenderMode.Loyalty)
        {
            throw new PrilarexException("Refund to points is not supported.");
        }

        // Everything already given back against these lines by posted returns:
        // no quantity can be returned twice
        var origLineIds = r.Lines.Select(l => l.OriginalLineId).ToList();
        // Matches on original line ids across every posted return, giving per line what has
        // already gone back, both paid and free.
        var before = await db.DocumentLines
            .Join(db.Documents, l => l.DocumentId, d => d.Id,
                (l, d) => new { l, d })
            .Where(x => x.d.Type == DocType.SaleReturn && x.d.Status == DocStatus.Posted
                        && x.l.OriginalLineId != null
                        && origLineIds.Contains(x.l.OriginalLineId.Value))
            .Select(x => new { x.l.OriginalLineId, x.l.Qty, x.l.TypedFreeQty })
            .ToListAsync();
        var fyRange = FinancialYear.For(businessDate, store.FyStartMonth);
        // The number comes from the return series for the financial year that contains the
        // business date.
        var (number, docNo, series) = await tx.NextNumberAsync(policy.ReturnSeries, fyRange);
        var r2 = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId, Type = DocType.SaleReturn,
            Series = series, Fy = fyRange, Number = number, DocNo = docNo,
            BusinessDate = businessDate, PostedAt = tx.Now, UserId = s.UserId,
            PartyId = orig.PartyId, PartyName = orig.PartyName, PartyGstin = orig.PartyGstin,
            RefNo = orig.DocNo, OriginalDocId = orig.Id, Regime = orig.Regime, PriceMode = orig.PriceMode,
            Supply = orig.Supply, WalkInAddress = orig.WalkInAddress,
            WalkInStateCode = orig.WalkInStateCode, IdempotencyKey = r.IdempotencyKey,
            Narration = r.Reason, Version = 1,
            ExchangeLinkId = await ExchangeLinkAsync(db, s.StoreId, r.ExchangeLinkId)
        };

        // Loaded for every product on the original bill, so any returned line finds its product in
        // the dictionary.
        var products = await db.Products.Where(p => orig.Lines.Select(l => l.ProductId).Contains(p.Id))
                          .ToDictionaryAsync(p => p.Id);
        var seq = 0;
        var variance = 0m;
        foreach (var l in r.Lines.Where(l => l.Qty != 0 || l.TypedFreeQty != 0))
        {
            var ol = orig.Lines.FirstOrDefault(x => x.Id == l.OriginalLineId)
                     ?? throw new PrilarexException("Returned item is not on the original bill.");
            if (l.Qty < 0) { throw new PrilarexException("Return quantity must be positive."); }

            // Also counts lines of this same request, so one original line listed twice is checked
            // as a whole. Sold 5, returned 2 before, requested 2 and 2: the first reaches 4; on
            // the second, prior is 4, so 6 is refused with "only 1".
            var prior = before.Where(a => a.OriginalLineId == l.OriginalLineId).Sum(a => a.Qty)
                        + r2.Lines.Where(a => a.OriginalLineId == l.OriginalLineId).Sum(a => a.Qty);
            var after = prior + l.Qty;
            if (after > ol.Qty)
            {
                throw new PrilarexException(
                    $"{ol.ProductName}: only {ol.Qty - prior:0.###} {ol.Unit} can still be returned.", "Qty");
            }

            var p = products[ol.ProductId];
            // For a product that is not loose, quantity times unit factor must be whole: with
            // factor 10, 0.3 gives 3 and passes, while 0.25 gives 2.5 and is refused.
            if (!p.IsLoose && l.Qty * ol.UnitFactor != decimal.Truncate(l.Qty * ol.UnitFactor))
            {
                throw new PrilarexException(p.Name + ": enter a whole quantity.");
            }

            // A free item can go back, but not more than was given free,
            // counting the items returned before
            var priorFree = before.Where(a => a.OriginalLineId == l.OriginalLineId).Sum(a => a.TypedFreeQty)
                            + r2.Lines.Where(a => a.OriginalLineId == l.OriginalLineId).Sum(a => a.TypedFreeQty);
            if (l.TypedFreeQty != 0)
            {
                var refusal = FreeAtCounter.Refusal(ol.ProductName, p.BaseUnit, p.IsLoose, ol.UnitFactor, l.TypedFreeQty);
                if (refusal != null)
                {
                    throw new PrilarexException(refusal, "Free");
                }
                // Free units are capped like paid ones: free given on the bill, less free returned
                // before and in this request.
                if (priorFree + l.TypedFreeQty > ol.TypedFreeQty)
                {
                    throw new PrilarexException(FreeAtCounter.FreeLeft(ol.ProductName, ol.TypedFreeQty,
                        ol.TypedFreeQty - priorFree, ol.Unit), "Free");
                }
            }
            // Shares are measured in paid plus free units. With Gross 100 over 3 units, the first
            // return of 1 takes 33.33 (33.33 − 0), the second takes 33.34 (66.67 − 33.33) and the
            // third takes 33.33 (100 − 66.67), totalling exactly 100.
            var unitsSold = ol.Qty + ol.TypedFreeQty;
            var unitsBefore = prior + priorFree;
            var unitsAfter = after + priorFree + l.TypedFreeQty;

            // The part of a line amount that this return takes back; what the
            // earlier returns took is subtracted, so a full return refunds it exactly
            decimal Share(decimal whole, int decimals) =>
                Math.Round(whole * unitsAfter / unitsSold, decimals)
                - Math.Round(whole * unitsBefore / unitsSold, decimals);

            var rl = new DocumentLine
            {
                Id = Guid.CreateVersion7(), DocumentId = r2.Id, LineNo = ++seq,
                ProductId = ol.ProductId, ProductName = ol.ProductName, Hsn = ol.Hsn,
                BatchId = ol.BatchId, BatchNo = ol.BatchNo, Expiry = ol.Expiry, MfgDate = ol.MfgDate,
                Unit = ol.Unit, UnitFactor = ol.UnitFactor,
                Qty = l.Qty, TypedFreeQty = l.TypedFreeQty,
                BaseQty = Share(ol.BaseQty, 3),
                UnitPrice = ol.UnitPrice, Mrp = ol.Mrp,
                // The line is recomputed from the RETURNED quantity in the ORIGINAL
                // rate, mode, bill discounts and tax rate. Full discount is refunded
                // on full return; partial scales proportionally.
                Gross = Share(ol.Gross, 2),
                ItemDiscount = Share(ol.ItemDiscount, 2),
                SchemeDiscount = Share(ol.SchemeDiscount, 2),
                BillDiscount = Share(ol.BillDiscount, 2),
                Taxable = Share(ol.Taxable, 2),
                TaxRate = ol.TaxRate, CessRate = ol.CessRate,
                Cgst = Share(ol.Cgst, 2),
                Sgst = Share(ol.Sgst, 2),
                Igst = Share(ol.Igst, 2),
                Cess = Share(ol.Cess, 2),
                LineTotal = Share(ol.LineTotal, 2),
                UnitCost = ol.UnitCost,
                CostAmount = Share(ol.CostAmount, 2),
                OriginalLineId = ol.Id, Disposition = l.Disposition,
                Reason = l.Reason
            };
            // Taxable is what remains of the line total after its taxes, so no
            // value sits outside the tax split
            rl.Taxable = rl.LineTotal - rl.Cgst - rl.Sgst - rl.Igst - rl.Cess;
            r2.Lines.Add(rl);
            // The line stays on the document even when its base quantity share rounds to zero or
            // below, but it moves no stock.
            if (rl.BaseQty <= 0)
            {
                continue;
            }

            // Restocked goods are received back at the line's cost amount into the original batch,
            // if any, and each receipt's variance is summed for the journal. Expired and damaged
            // goods go out through the damaged movement, tagged by disposition.
            if (l.Disposition == ReturnDisposition.Restock)
            {
                var batch = ol.BatchId is Guid bid ? await db.Batches.FindAsync(bid) : null;
                var rs = await tx.ReceiveAsync(p, rl.BaseQty, rl.CostAmount, r2, rl, "sale-return", batch);
                variance += rs.Variance;
            }
            else
            {
                tx.MoveDamaged(p, rl.BaseQty, r2, rl,
                    l.Disposition == ReturnDisposition.Expired ? "return-expired" : "return-damaged");
            }
        }

        // Header amounts are the sums of the lines; Total is derived separately below from the
        // line totals and round-off.
        r2.Gross = r2.Lines.Sum(l => l.Gross);
        r2.ItemDiscount = r2.Lines.Sum(l => l.ItemDiscount);
        r2.SchemeDiscount = r2.Lines.Sum(l => l.SchemeDiscount);
        r2.BillDiscount = r2.Lines.Sum(l => l.BillDiscount);
        r2.Taxable = r2.Lines.Sum(l => l.Taxable);
        r2.Cgst = r2.Lines.Sum(l => l.Cgst);
        r2.Sgst = r2.Lines.Sum(l => l.Sgst);
        r2.Igst = r2.Lines.Sum(l => l.Igst);
        r2.Cess = r2.Lines.Sum(l => l.Cess);
        r2.CostTotal = r2.Lines.Sum(l => l.CostAmount);
        var lines = r2.Lines.Sum(l => l.LineTotal);
        // Round-off brings the sum of line totals to the policy's rounding step.
        r2.RoundOff = Rounding.RoundOff(lines, policy.RoundOffStep);

        // Cannot refund more than the bill's total, together with the returns
        // before; round-off could overshoot it
        var prevReturns = await db.Documents.AsNoTracking()
            .Include(d => d.Tenders)
            .Where(d => d.OriginalDocId == orig.Id && d.Type == DocType.SaleReturn && d.Status == DocStatus.Posted)
            .ToListAsync();
        var priorRefund = prevReturns.Sum(d => d.Total);
        if (priorRefund + lines + r2.RoundOff > orig.Total)
        {
            r2.RoundOff = orig.Total - priorRefund - lines;
        }
        r2.Total = lines + r2.RoundOff;
        // A negative total can arise when a cut round-off goes below zero, and it is refused.
        if (r2.Total < 0)
        {
            throw new PrilarexException("Return amount is negative.");
        }

        // Points redeemed on the original bill are given back in proportion,
        // never more than the returns before left over
        var loyaltyUsed = orig.Tenders.Where(t => t.Mode == TenderMode.Loyalty).Sum(t => t.Amount);
        var pointsRefund = 0m;
        // Points value is refunded as the same share of the return that points paid of the bill,
        // capped by what earlier returns left and floored at zero. With 20 redeemed on a 200 bill
        // and a 50 return: 5, or less if only that much remains.
        if (loyaltyUsed > 0 && party != null && orig.Total > 0)
        {
            var refundedPoints = loyaltyUsed -
                                 prevReturns.SelectMany(d => d.Tenders).Where(t => t.Mode == TenderMode.Loyalty).Sum(t => t.Amount);
            pointsRefund = Math.Max(0, Math.Min(refundedPoints, Rounding.Money(r2.Total * loyaltyUsed / orig.Total)));
        }
        if (pointsRefund > 0 && party != null)
        {
            r2.Tenders.Add(new Tender
            {
                Id = Guid.CreateVersion7(), DocumentId = r2.Id, Mode = TenderMode.Loyalty,
                Amount = pointsRefund, Tendered = pointsRefund,
                Verification = PaymentVerification.NotApplicable
            });
            // Restored at the current point value
            var restoredPoints = policy.LoyaltyPointValue > 0
                ? Math.Round(pointsRefund / policy.LoyaltyPointValue, 2)
                : 0m;
            // The reversal entry restores points at the current point value, is stored as an entry
            // that can be spent, and expires after the policy's months. When point value is not
            // positive, no points are restored, though the value is still recorded.
            db.LoyaltyEntries.Add(new LoyaltyEntry
            {
                Id = Guid.CreateVersion7(), PartyId = party.Id, DocumentId = r2.Id,
                Kind = LoyaltyKind.RedeemReversal, Points = restoredPoints,
                Value = pointsRefund, BusinessDate = businessDate,
                ExpiresOn = businessDate.AddMonths(policy.LoyaltyExpiryMonths),
                Remaining = restoredPoints
            });
            party.LoyaltyPoints += restoredPoints;
        }

        // Only the part not given back as points is paid out in the chosen refund mode.
        var refund = r2.Total - pointsRefund;

        // Without approval, a cashier cannot refund more money than the bill
        // took in, counting the receipts against it and the refunds before
        if (r.RefundMode != TenderMode.Credit && !s.IsAtLeast(UserRole.Manager)
            && reviewer == null)
        {
            // Receipt amounts allocated to the original bill count as money it took in.
            var adjustments = await db.Allocations.AsNoTracking()
                .Where(a => a.TargetDocId == orig.Id)
                .Join(db.Documents.Where(d => d.Type == DocType.Receipt && d.Status == DocStatus.Posted),
                    a => a.SourceDocId, d => d.Id, (a, d) => a.Amount)
                .ToListAsync();
            var receiptAdjustments = adjustments.Sum();
            // The limit is money tendered on the bill plus receipts allocated to it, less money
            // tendered on earlier returns, as MoneyTendered counts them. The NotPaidInFullCode
            // lets a caller recognise this refusal.
            if (refund > MoneyTendered(orig.Tenders) + receiptAdjustments - MoneyTendered(prevReturns.SelectMany(d => d.Tenders)))
            {
                throw new PrilarexException(NotPaidInFull(orig.DocNo, r.RefundMode),
                    "Approval", NotPaidInFullCode);
            }
        }

        // The refund tender is added whatever its amount, including zero when points cover the
        // whole return.
        r2.Tenders.Add(new Tender
        {
            Id = Guid.CreateVersion7(), DocumentId = r2.Id, Mode = r.RefundMode,
            Amount = refund, Tendered = refund,
            Verification = PaymentVerification.CashierConfirmed
        });

        // Cost of the goods that go back on the shelf
        var restockedCost = r2.Lines.Where(l => l.Disposition == ReturnDisposition.Restock).Sum(l => l.CostAmount);

        // Mirror the original bill, in reverse
        var credit = r.RefundMode == TenderMode.Credit ? party?.Id : (Guid?)null;
        // The sales side balances because the taxable value plus each tax plus round-off equals
        // Total, which is refund plus points. On the cost side, the three debits (restocked cost
        // less variance, variance, and unrestocked cost) add up to the CostTotal credited. The
        // party is set on the refund entry only for credit refunds.
        var entries = new List<(string Account, Guid? Party, decimal Debit, decimal Credit)>
        {
            ("4010", null, r2.Taxable, 0m),
            ("2100", null, r2.Cgst, 0m), ("2110", null, r2.Sgst, 0m),
            ("2120", null, r2.Igst, 0m), ("2130", null, r2.Cess, 0m),
            ("4900", null, r2.RoundOff, 0m),
            (Acc.ForTender(r.RefundMode), credit, 0m, refund),
            ("2200", null, 0m, pointsRefund),
            ("1200", null, restockedCost - variance, 0m),
            ("5010", null, variance, 0m),
            ("5100", null, r2.CostTotal - restockedCost, 0m), ("5000", null, 0m, r2.CostTotal)
        };

        // Points the original bill earned are clawed back pro rata. When the
        // party has already spent those points, the claw back is capped by
        // what is left.
        if (orig.LoyaltyEarned > 0 && party != null && orig.Total > 0)
        {
            // The claw back floors the cumulative share before and after this return, so the
            // points taken over all returns add to at most the points earned. With 25 earned on
            // 200, 80 credited before and 40 now: floor(15) − floor(10) = 5.
            var creditedSoFar = await db.Documents.Where(d => d.OriginalDocId == orig.Id
                && d.Type == DocType.SaleReturn && d.Status == DocStatus.Posted).SumAsync(d => (decimal?)d.Total) ?? 0m;
            var take = Math.Floor(orig.LoyaltyEarned * Math.Min(1m, (creditedSoFar + r2.Total) / orig.Total))
                       - Math.Floor(orig.LoyaltyEarned * Math.Min(1m, creditedSoFar / orig.Total));
            // The claw back is limited to the party's current balance and is never negative.
            take = Math.Min(take, Math.Max(0, party.LoyaltyPoints));
            if (take > 0)
            {
                var takeValue = Rounding.Money(take * policy.LoyaltyPointValue);
                // Consumes the points before the negative entry is added and the balance is
                // lowered, then books the value at the current point value with mirrored debit and
                // credit lines.
                await ConsumePointsAsync(db, party.Id, take);
                db.LoyaltyEntries.Add(new LoyaltyEntry
                {
                    Id = Guid.CreateVersion7(), PartyId = party.Id, DocumentId = r2.Id,
                    Kind = LoyaltyKind.EarnReversal, Points = -take, Value = -takeValue,
                    BusinessDate = businessDate
                });
                party.LoyaltyPoints -= take;
                entries.Add(("2200", null, takeValue, 0m));
                entries.Add(("5200", null, 0m, takeValue));
            }
        }
        tx.Journal(r2, $"Sale return {r2.DocNo} against {orig.DocNo}", entries);

        // A credit refund lowers the party balance by the money refunded, and sets off against the
        // original bill only up to what is still outstanding on it.
        if (r.RefundMode == TenderMode.Credit && party != null)
        {
            party.Balance -= refund;
            var open = await OutstandingAsync(db, orig.Id);
            var setoff = Math.Min(open, refund);
            if (setoff > 0)
            {
                db.Allocations.Add(new Allocation
                {
                    Id = Guid.CreateVersion7(), SourceDocId = r2.Id, TargetDocId = orig.Id, Amount = setoff
                });
            }
        }

        db.Documents.Add(r2);

        // Records who posted the return and under which authority: an approver, a manager's own
        // role, or cashier rules.
        var approvalText = reviewer != null ? $"by {s.UserName}, approver={reviewer.Username}"
            : s.IsAtLeast(UserRole.Manager) ? $"by {s.UserName}"
            : $"by {s.UserName} (cashier rules)";
        tx.Audit("sale.return", "Document", r2.Id,
            $"against {orig.DocNo} total={Inv.S(r2.Total)} {approvalText}");
        // A return made under cashier rules gets a second audit entry so that the refund can be
        // reviewed.
        if (reviewer == null && !s.IsAtLeast(UserRole.Manager))
        {
            tx.Audit(RefundReviewAction, "Document", r2.Id,
                $"{s.UserName} refunded ₹{Inv.Inr(r2.Total)} by {TenderNames.Name(r.RefundMode)} " +
                $"on {r2.DocNo} (bill {orig.DocNo}): saved, for the owner to review.");
        }
        // The snapshot is taken before commit, after the return document has been added to the
        // context.
        tx.Emit("Document", r2.Id, r2.Version, "document.posted",
            await Snapshots.DocumentAsync(db, r2));
        await tx.CommitAsync();
        return new PostResult(r2.Id, r2.DocNo, r2.Total, 0, false);
    }
}
