/*
 * Works out how customer returns are set off against the cash that sale bills took, and checks a
 * sale's tenders, loyalty points and line prices and discounts before it is posted.
 * AdjustmentsAsync does the cash attribution over current posted bills. AdjustedAgainstAsync first
 * gathers the bills that one credit note could touch, and AdjustmentsAmongAsync runs the same
 * attribution over bills the caller already loaded. PayTendersAsync and CheckLineLimitsAsync throw
 * PrilarexException when a non-manager breaks a limit with no approver. With an approver, they
 * append a line to the caller's approved list, which ApprovalWords joins into a single text.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class SalesService : ServiceBase
{
    public virtual async Task<PostResult?> FindByKeyAsync(string key)
    {
        await using var db = Dbs.Create();
        // A blank or whitespace key returns null without querying.
        return string.IsNullOrWhiteSpace(key) ? null : await ExistingAsync(db, key);
    }

    // Customer returns against a cash bill are money taken back, same as the till paying them out.
    // Attributed in the order the bills were posted.
    static async Task<List<ReturnAdjustment>> AdjustmentsAsync(PrilarexDb db, IEnumerable<Document> bills)
    {
        // Only posted sale bills take part, and any other document passed in is ignored.
        var posted = bills.Where(b => b.Type == DocType.Sale && b.Status == DocStatus.Posted).ToList();
        // A bill is dropped when another posted bill in the set points back at it through
        // OriginalDocId under a different DocNo, so a replaced bill is never counted twice
        // alongside its replacement.
        var current = posted
            .Where(b => !posted.Any(n => n.OriginalDocId is Guid o && o == b.Id && n.DocNo != b.DocNo))
            .OrderBy(b => b.PostedAt).ThenBy(b => b.Number).ToList();
        if (current.Count == 0) return [];
        // The result is keyed by bill id. Each entry holds the credit notes taken against that
        // bill, and its status and refund are read below.
        var taken = await TakenAsync(db, current);
        var done = new List<ReturnAdjustment>();
        foreach (var b in current)
        {
            // Bills with no returns taken against them are skipped.
            if (!taken.GetValueOrDefault(b.Id, []).Any()) continue;
            var cash = b.Tenders.FirstOrDefault(t => t.Mode == TenderMode.Cash);
            // If the cash actually handed over is less than all refunds claimed against the bill,
            // including unposted notes, nothing on this bill is attributed.
            if (cash == null || cash.Tendered < taken[b.Id].Sum(c => CashRefund(c))) continue;
            // The budget is the cash applied to the bill, not the cash tendered. For example, with
            // Amount 500, Tendered 1000 and refunds of 300 and 400, the first note gets 300 and
            // the second gets min(400, 200) = 200.
            decimal take = cash.Amount;
            foreach (var c in taken[b.Id])
                if (c.Status == DocStatus.Posted && !done.Any(a => a.CreditNoteId == c.Id))
                {
                    var refund = Math.Min(CashRefund(c), take);
                    // When the budget is used up, later notes get nothing.
                    if (refund <= 0) continue;
                    done.Add(new(c.Id, b.Id, b.DocNo, refund));
                    take -= refund;
                }
        }
        return done;
    }

    internal static async Task<ReturnAdjustment?> AdjustedAgainstAsync(PrilarexDb db, Document creditNote)
    {
        // Only a posted sale return can be adjusted.
        if (creditNote.Type != DocType.SaleReturn || creditNote.Status != DocStatus.Posted) return null;
        var latest = await ChangedIntoAsync(db, creditNote);
        // When the note's original bill was replaced, the whole note total is assigned to the
        // replacement without any cash check.
        if (latest != null) return new(creditNote.Id, latest.Id, latest.DocNo, creditNote.Total);
        var store = creditNote.StoreId;
        var bills = new List<Document>();
        var seen = new HashSet<Guid> { creditNote.Id };
        var frontier = new List<Guid> { creditNote.Id };
        // This is a breadth-first walk over exchange links in the same store, limited to
        // MaxExchangeLinks rounds. Sale documents are collected as candidate bills, and unseen
        // returns become the next frontier.
        for (int step = 0; step < MaxExchangeLinks && frontier.Count > 0; step++)
        {
            // The frontier is copied into a local so the query captures this round's list before
            // it is reassigned.
            var ids = frontier;
            var found = await db.Documents.AsNoTracking().Include(d => d.Tenders)
                .Where(d => d.StoreId == store && d.ExchangeLinkId != null && ids.Contains(d.ExchangeLinkId!.Value))
                .ToListAsync();
            bills.AddRange(found.Where(d => d.Type == DocType.Sale));
            // The seen set keeps a return that links back into the chain from being walked twice.
            frontier = [.. found.Where(d => d.Type == DocType.SaleReturn && seen.Add(d.Id)).Select(d => d.Id)];
        }
        // Bills with no exchange link that name the credit note in their narration.
        string no = creditNote.DocNo;
        // The narration must start with ReturnsAdjustedPrefix and also contain the credit note's
        // DocNo.
        bills.AddRange(await db.Documents.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.Type == DocType.Sale && d.StoreId == store && d.Status == DocStatus.Posted
                && d.ExchangeLinkId == null && d.Narration.StartsWith(ReturnsAdjustedPrefix) && d.Narration.Contains(no))
            .ToListAsync());
        // The attribution runs over all candidate bills, so notes competing for the same cash are
        // resolved in posting order, and only this note's share is returned.
        return (await AdjustmentsAsync(db, bills)).FirstOrDefault(a => a.CreditNoteId == creditNote.Id);
    }

    // For a report over bills already loaded, without reading them back.
    internal static async Task<List<ReturnAdjustment>> AdjustmentsAmongAsync(PrilarexDb db, IReadOnlyCollection<Document> docs)
    {
        var ids = docs.Select(d => d.Id).ToHashSet();
        // Adjustments are computed over every sale in the set, then kept only when their credit
        // note is also in the set.
        return (await AdjustmentsAsync(db, docs.Where(d => d.Type == DocType.Sale))).Where(a => ids.Contains(a.CreditNoteId)).ToList();
    }

    /// <summary>
    /// A document matches as either the bill or the credit note, so the same helper totals adjusted
    /// cash for both.
    /// </summary>
    internal static decimal AdjustedCash(Document doc, IEnumerable<ReturnAdjustment> adjusted) =>
        adjusted.Where(a => a.BillId == doc.Id || a.CreditNoteId == doc.Id).Sum(a => a.Amount);

    internal static Task<Document?> ReplacementAsync(PrilarexDb db, Document bill) =>
        db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Type == DocType.Sale && d.OriginalDocId == bill.Id && d.DocNo != bill.DocNo);

    // A credit note belongs to the bill that replaced the one it points at.
    internal static async Task<Document?> ChangedIntoAsync(PrilarexDb db, Document creditNote)
    {
        // A note with no OriginalDocId, or any document that is not a sale return, has no
        // replacement bill.
        if (creditNote.Type != DocType.SaleReturn || creditNote.OriginalDocId is not { } billId) return null;
        var bill = await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == billId && d.Type == DocType.Sale);
        return bill == null ? null : await ReplacementAsync(db, bill);
    }

    static async Task<Guid?> ExchangeLinkAsync(PrilarexDb db, Guid storeId, Guid? link)
    {
        // The link is kept only when it names a sale return in the given store. Otherwise it
        // becomes null.
        return link is { } id && await db.Documents.AnyAsync(d => d.Id == id && d.StoreId == storeId && d.Type == DocType.SaleReturn) ? id : null;
    }

    // The bill as it stands now, after every amendment posted over it.
    internal static async Task<Document> LatestAsync(PrilarexDb db, Document bill)
    {
        var cur = bill;
        // Each round steps to the highest-Revision sale that points at the current one. The walk
        // stops when none is found, or after MaxExchangeLinks hops.
        for (int i = 0; i < MaxExchangeLinks; i++)
        {
            var id = cur.Id;
            var head = await db.Documents.AsNoTracking().Where(d => d.Type == DocType.Sale && d.OriginalDocId == id).OrderByDescending(d => d.Revision).FirstOrDefaultAsync();
            if (head == null) break;
            cur = head;
        }
        return cur;
    }

    static string ApprovalWords(Document doc, Session s, User approver, List<string> approved) =>
        $"{doc.DocNo} · by {s.UserName} · approved by {approver.Username}: "
        + (approved.Count > 0 ? string.Join("; ", approved) : "nothing on it needed approval");

    static async Task<(List<Tender> Tenders, decimal PointsValue, decimal Change)> PayTendersAsync(PrilarexDb db, Session s, StorePolicy policy, User? approver,
        Party? party, decimal total, IReadOnlyList<TenderRequest> given, decimal redeemPoints, TenderMode fallback, string creditNeedsParty,
        DateOnly date, List<string> approved, List<string> creditPast)
    {
        var tenders = new List<Tender>();
        decimal pointsValue = 0;
        // Points become a Loyalty tender first, so only the remainder is left for the other
        // tenders.
        if (redeemPoints > 0)
        {
            if (!policy.EnableLoyalty || party == null) throw new PrilarexException("Points can be used only for a selected customer.");
            if (redeemPoints > party.LoyaltyPoints) throw new PrilarexException($"Customer has only {party.LoyaltyPoints:0.##} points.");
            pointsValue = Prilarex.Core.Rounding.Money(redeemPoints * policy.LoyaltyPointValue);
            // For example, 150 points at a point value of 1 gives 150, which is rejected on a bill
            // of 120.
            if (pointsValue > total) throw new PrilarexException("Points value is more than the bill amount.");
            tenders.Add(new Tender { Mode = TenderMode.Loyalty, Amount = pointsValue, Tendered = pointsValue, Verification = PaymentVerification.NotApplicable });
        }
        decimal due = total - pointsValue;
        var paying = given.Where(t => t.Amount != 0).ToList();
        // When every given tender is zero, the whole due goes on the fallback mode. A negative due
        // would give a negative fallback amount, which the next check rejects.
        if (paying.Count == 0 && due != 0) paying.Add(new TenderRequest(fallback, due, "", PaymentVerification.CashierConfirmed));
        if (paying.Any(t => t.Amount < 0)) throw new PrilarexException("Payment amounts cannot be negative.");
        // An amount that Rounding.Money would change is rejected, and so are points with more than
        // two decimals.
        if (paying.Any(t => Prilarex.Core.Rounding.Money(t.Amount) != t.Amount) || Math.Round(redeemPoints, 2) != redeemPoints)
            throw new PrilarexException("Amounts can have at most 2 decimals.", "Tender");
        if (paying.Any(t => t.Mode == TenderMode.Loyalty)) throw new PrilarexException("Use the points field to redeem loyalty points.");
        decimal nonCash = paying.Where(t => t.Mode != TenderMode.Cash).Sum(t => t.Amount);
        decimal cashTendered = paying.Where(t => t.Mode == TenderMode.Cash).Sum(t => t.Amount);
        // Non-cash tenders may not exceed the due, so change can only come from cash.
        if (nonCash > due) throw new PrilarexException("UPI/card/credit amount is more than the bill. Correct the amount.");
        // For example, a due of 900 with UPI 400 and cash 600 gives cashApplied 500 and change
        // 100.
        decimal cashApplied = due - nonCash;
        if (cashTendered < cashApplied)
            throw new PrilarexException("Payment is short by ₹" + Inv.Inr(cashApplied - cashTendered) + ". Enter the remaining amount or choose Credit.", "Tender");
        decimal change = cashTendered - cashApplied;
        foreach (var t in paying)
        {
            if (t.Mode == TenderMode.Cash)
            {
                // All cash requests merge into one Cash tender that holds the totals, so any later
                // cash request adds nothing.
                if (!tenders.Any(x => x.Mode == TenderMode.Cash))
                    tenders.Add(new Tender { Mode = TenderMode.Cash, Amount = cashApplied, Tendered = cashTendered, Change = change, Verification = PaymentVerification.NotApplicable });
                continue;
            }
            if (t.Mode == TenderMode.Credit)
            {
                if (party == null) throw new PrilarexException(creditNeedsParty, "Party");
                decimal after = party.Balance + t.Amount;
                var past = new List<string>();
                var told = new List<string>();
                // A credit limit of zero means no limit is checked. The projected balance includes
                // this credit amount.
                if (party.CreditLimit > 0 && after > party.CreditLimit)
                {
                    string over = $"{party.Name} will cross the credit limit of ₹{Inv.Inr(party.CreditLimit)}: ₹{Inv.Inr(after)} due after this bill, ₹{Inv.Inr(after - party.CreditLimit)} over.";
                    // creditPast gets the warning for every role. Only the approval step below
                    // depends on the role.
                    creditPast.Add(over);
                    // The full figures are shown only when BalanceRule.Sees allows it for this
                    // session. Otherwise the LimitCrossed text is used.
                    told.Add(BalanceRule.Sees(s, policy, BalanceOf.Party) ? over : BalanceRule.LimitCrossed(party));
                    past.Add("over the credit limit of ₹" + Inv.Inr(party.CreditLimit));
                }
                // The age check runs only when the party has credit days set and already owes
                // something. The oldest outstanding bill age is compared against the credit
                // period, with no bills counting as 0 days.
                if (party.CreditDays > 0 && party.Balance > 0)
                {
                    int oldest = (await AccountsService.OutstandingBillsAsync(db, party.Id, date, false)).Select(o => o.AgeDays).DefaultIfEmpty(0).Max();
                    if (oldest > party.CreditDays)
                    {
                        string late = $"{party.Name} has a bill unpaid for {oldest} days; the credit period is {party.CreditDays} days.";
                        creditPast.Add(late);
                        told.Add(late);
                        past.Add($"past the credit period of {party.CreditDays} days");
                    }
                }
                // Managers and above pass without any approval entry.
                if (past.Count > 0 && !s.IsAtLeast(UserRole.Manager))
                {
                    if (approver == null) throw new PrilarexException(string.Join(" ", told) + " Ask the manager or owner to approve.", "Approval");
                    approved.Add($"₹{Inv.Inr(t.Amount)} on credit to {party.Name}, {string.Join(" and ", past)}");
                }
            }
            tenders.Add(new Tender
            {
                Mode = t.Mode, Amount = t.Amount, Tendered = t.Amount, Reference = t.Reference,
                Verification = t.Mode == TenderMode.Credit ? PaymentVerification.NotApplicable : t.Verification
            });
        }
        return (tenders, pointsValue, change);
    }

    static async Task LoyaltyAsync(PrilarexDb db, StorePolicy policy, Party? party, Document doc, decimal redeemPoints, decimal pointsValue, DateOnly date)
    {
        if (policy.EnableLoyalty && party != null && policy.LoyaltyRupeesPerPoint > 0)
        {
            // Points are earned on the amount not paid with points, rounded down. For example, a
            // total of 1050 with 50 paid by points and 100 rupees per point earns 10 points.
            decimal earned = decimal.Floor((doc.Total - pointsValue) / policy.LoyaltyRupeesPerPoint);
            if (earned > 0)
            {
                doc.LoyaltyEarned = earned;
                db.LoyaltyEntries.Add(new LoyaltyEntry
                {
                    Id = Guid.CreateVersion7(), PartyId = party.Id, DocumentId = doc.Id, Kind = LoyaltyKind.Earn, Points = earned,
                    Value = Prilarex.Core.Rounding.Money(earned * policy.LoyaltyPointValue), BusinessDate = date,
                    ExpiresOn = date.AddMonths(policy.LoyaltyExpiryMonths), Remaining = earned
                });
                party.LoyaltyPoints += earned;
            }
        }
        if (redeemPoints > 0 && party != null)
        {
            // Redemption is recorded as a negative entry and taken off the party's points after
            // the earn for this bill is added.
            await ConsumePointsAsync(db, party.Id, redeemPoints);
            db.LoyaltyEntries.Add(new LoyaltyEntry
            {
                Id = Guid.CreateVersion7(), PartyId = party.Id, DocumentId = doc.Id, Kind = LoyaltyKind.Redeem, Points = -redeemPoints,
                Value = -pointsValue, BusinessDate = date
            });
            party.LoyaltyPoints -= redeemPoints;
        }
    }

    static async Task<Dictionary<Guid, Batch>> CheckLineLimitsAsync(PrilarexDb db, PostingScope scope, Session s, StorePolicy policy, User? approver,
        Prilarex.Core.BillResult bill, List<(Product Product, ProductUnit Unit, decimal Factor, decimal Qty, decimal, SaleLineRequest Request, decimal, decimal)> lines,
        PriceLevel level, IReadOnlyCollection<Guid> earlier, List<string> approved)
    {
        // Discontinued products are refused unless their id is in earlier.
        var discontinued = lines.FirstOrDefault(l => l.Product.Discontinued && !earlier.Contains(l.Product.Id)).Product;
        if (discontinued != null) throw new PrilarexException(ItemRules.Discontinued(discontinued.Name, false), "Item");
        var batchIds = lines.Where(l => l.Request.BatchId.HasValue).Select(l => l.Request.BatchId!.Value).ToList();
        // Batches are loaded once for all lines. A batch id not found leaves the line priced
        // without a batch.
        var batches = await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id);
        for (int i = 0; i < lines.Count; i++)
        {
            // lines[i] and bill.Lines[i] must describe the same item, because the loop pairs them
            // by index.
            var (product, unit, factor, qty, _, req, _, _) = lines[i];
            var batch = req.BatchId is { } batchId ? batches.GetValueOrDefault(batchId) : null;
            decimal master = MasterPrice(product, unit, factor, batch, level);
            // A line without a UnitPrice uses the master price and needs no check.
            if (req.UnitPrice is { } charged && charged != master)
            {
                if (!s.IsAtLeast(UserRole.Manager) && !policy.CashierCanOverridePrice)
                {
                    if (approver == null) throw new PrilarexException("Changing the rate of " + product.Name + " needs manager approval.", "Approval");
                    approved.Add($"rate of {product.Name} ₹{Inv.Inr(master)} → ₹{Inv.Inr(charged)}");
                }
                // Every rate change is audited, whether or not it needed approval.
                scope.Audit("price.override", "Product", product.Id,
                    $"master={Inv.S(master)} charged={Inv.S(charged)} approver={approver?.Username ?? s.UserName}");
            }
            var billed = bill.Lines[i];
            // The limit is a percentage. The rupee cap is that percentage of the line's gross, so
            // a gross of 200 with a limit of 10 allows 20, and a discount of 25 is over.
            decimal limit = ItemRules.CashierDiscountLimit(policy.CashierMaxDiscountPercent, product.DiscountPercent, product.MaxDiscountPercent);
            bool overDiscount = req.DiscountPercent > limit || billed.ItemDiscount > Prilarex.Core.Rounding.Money(billed.Gross * limit / 100);
            // Free quantity typed at the counter is checked against the same limit.
            bool overFree = FreeAtCounter.OverLimit(billed.Gross, billed.ItemDiscount, req.TypedFreeQty, qty, limit);
            if ((overDiscount || overFree) && !s.IsAtLeast(UserRole.Manager))
            {
                if (approver == null) throw new PrilarexException($"Discount above {Inv.S(limit)}% on {product.Name} needs manager approval.", "Approval");
                string free = req.TypedFreeQty > 0 ? FreeAtCounter.Approved(req.TypedFreeQty, qty) : "";
                approved.Add(overDiscount
                    ? $"discount {(req.DiscountPercent > limit ? Inv.S(req.DiscountPercent) + "%" : "₹" + Inv.Inr(billed.ItemDiscount))} on {product.Name}{(free == "" ? "" : " and " + free)}, above the cashier's {Inv.S(limit)}%"
                    : $"{free} on {product.Name}, above the cashier's {Inv.S(limit)}%");
            }
        }
        // The loaded batches are returned so the caller need not read them again.
        return batches;
    }

    internal static decimal MasterPrice(Product p, ProductUnit unit, decimal factor, Batch? batch, PriceLevel level = PriceLevel.None) =>
        MrpLots.MasterRate(p, unit, factor, batch?.SalePrice ?? 0, batch != null && MrpLots.IsLot(batch) ? batch.Mrp : 0, level);
}
