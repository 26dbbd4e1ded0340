/*
 * Cancels a posted document in full or, for a sale bill, issues a credit note that mirrors it. A
 * series of guards first rejects cases that must be undone another way. Only after all guards pass
 * is a number drawn and a new document built against the original. The method then walks the
 * original's stock movements, journal lines, party balance and loyalty entries and posts the
 * opposite of each against the new document. Last, it settles or closes the original, cancels its
 * open delivery order, audits, and emits the new document.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using static Prilarex.Core.Inv;

namespace Prilarex.Data.Services;

/// <summary>Invoicing: sales and returns. The document is built in memory, validated,
/// and only then given a number and saved — there are no holes in a series when validation fails.</summary>
public partial class SalesService : ServiceBase
{
    /// <summary>
    /// With creditNote false the result is a Cancellation in series "X" and the original becomes
    /// Cancelled; with creditNote true it is a SaleReturn in the policy's return series and the
    /// original stays posted.
    /// </summary>
    public async Task<Document> CancelCoreAsync(PrilarexDb db, PostingScope scope, Session s, Guid docId, string reason, User? approver, string? idempotencyKey, DateOnly? onDate = null, bool creditNote = false)
    {
        Store cancelStore = await StoreAsync(db, s.StoreId);
        StorePolicy cancelPolicy = await SettingsStore.LoadPolicyAsync(db);
        // The original is looked up only within the session's store, so a document of another
        // store reads as not found.
        Document orig = await db.Documents.Include(d => d.Lines).Include(d => d.Tenders)
            .FirstOrDefaultAsync(d => d.Id == docId && d.StoreId == s.StoreId) ?? throw new PrilarexException("Document not found.");
        if (AccountsService.IsCashDifference(orig))
            throw new PrilarexException("This is the cash short/excess from closing the day. Reopen the day (Daily Reports › Day closing › Reopen this day) and close it again with the correct count.");
        // The freeze check uses the original's date and number, so a frozen original cannot be
        // undone even though the reversal gets a new date.
        await FreezeData.EnsureOpenAsync(db, orig.BusinessDate, orig.DocNo);
        // The reversal's own date is resolved apart from the original's and can be set through
        // onDate.
        DateOnly businessDate = await ResolveBusinessDateAsync(db, cancelStore, onDate);
        if (orig.Status == DocStatus.Cancelled) throw new PrilarexException(orig.DocNo + " is already cancelled.");
        // A cancellation cannot itself be cancelled, so a cancel is never undone by a second one.
        if (orig.Type is DocType.Opening or DocType.Cancellation) throw new PrilarexException("This entry cannot be cancelled.");
        if (MrpLots.IsRecord(orig)) throw new PrilarexException("This is the record of an MRP change in Item Master. It moves no money and no stock value, so it cannot be cancelled or modified. To change the MRP again, use Masters › Item Master.");
        if (creditNote && orig.Type != DocType.Sale) throw new InvalidOperationException("A credit note is made only for a sale bill.");
        // A challan that was billed is cancelled only after its bill; the challan then opens again.
        if (ChallanRules.Is(orig.Type) && (await BilledInAsync(db, [orig.Id])).GetValueOrDefault(orig.Id) is { } billedNo)
            throw new PrilarexException(orig.DocNo + " is billed in " + billedNo + ". Cancel that bill first; the challan then opens again.");

        // A bill changed by Modify Bill is cancelled through its latest version, and the credit note that the change
        // made cannot be cancelled on its own: to undo the change, the new bill is changed back.
        if (orig.Type == DocType.Sale && await ReplacementAsync(db, orig) is not null)
        {
            // The error names the end of the Modify Bill chain, not the next link.
            Document latest = await LatestAsync(db, orig);
            throw new PrilarexException(orig.DocNo + " was changed into " + latest.DocNo + (latest.Status == DocStatus.Cancelled
                ? ", which is cancelled. There is nothing left to cancel."
                : ". Cancel " + latest.DocNo + " instead."));
        }
        // A sale return whose linked bill has itself been replaced is taken to be the credit note
        // Modify Bill made.
        Document? madeWhenChanged = orig.Type == DocType.SaleReturn && orig.OriginalDocId is { } billId
            ? await db.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == billId) : null;
        if (madeWhenChanged is not null && await ReplacementAsync(db, madeWhenChanged) is not null)
        {
            Document now = await LatestAsync(db, madeWhenChanged);
            throw new PrilarexException(orig.DocNo + " is the credit note made when " + madeWhenChanged.DocNo + " was changed into " + now.DocNo + ". It cannot be cancelled: to undo the change, change " + now.DocNo + " back (Modify Bill).");
        }
        // Only posted returns block the cancel.
        if (await db.Documents.AnyAsync(d => d.OriginalDocId == orig.Id && d.Status == DocStatus.Posted
            && (d.Type == DocType.SaleReturn || d.Type == DocType.PurchaseReturn)))
            throw new PrilarexException(orig.DocNo + " has returns. Cancel the returns first.");
        // An allocation blocks the cancel only while its paying document is still posted, so
        // allocations of cancelled receipts do not count.
        if (await db.Allocations.Where(a => a.TargetDocId == orig.Id)
            .Join(db.Documents.Where(d => d.Status == DocStatus.Posted), a => a.SourceDocId, d => d.Id, (a, d) => a).AnyAsync())
            throw new PrilarexException("Payments are adjusted against " + orig.DocNo + ". Cancel those receipts/payments first.");

        // The financial year follows the reversal's date, so an original from a past year is
        // reversed in the current one. The number is drawn only here, after every guard, so a
        // rejected cancel uses none.
        string fy = FinancialYear.For(businessDate, cancelStore.FyStartMonth);
        var (n, docNo, series) = await scope.NextNumberAsync(creditNote ? cancelPolicy.ReturnSeries : "X", fy);
        // RefNo and OriginalDocId point back to the original, and the totals are copied unchanged.
        var doc = new Document
        {
            Id = Guid.CreateVersion7(), StoreId = s.StoreId,
            Type = creditNote ? DocType.SaleReturn : DocType.Cancellation,
            Series = series, Fy = fy, Number = n, DocNo = docNo, BusinessDate = businessDate, PostedAt = scope.Now, UserId = s.UserId,
            PartyId = orig.PartyId, PartyName = orig.PartyName, RefNo = orig.DocNo, OriginalDocId = orig.Id,
            Total = orig.Total, CostTotal = orig.CostTotal, Narration = reason, IdempotencyKey = idempotencyKey, Version = 1,
            Regime = orig.Regime, PriceMode = orig.PriceMode, Supply = orig.Supply
        };
        // Maps each original line id to its copy so that reversing stock movements can be tied to
        // the matching credit-note line; for a plain cancel it stays empty and every movement gets
        // a null line.
        var copiedLines = new Dictionary<Guid, DocumentLine>();
        if (creditNote)
        {
            doc.PartyGstin = orig.PartyGstin; doc.WalkInAddress = orig.WalkInAddress; doc.WalkInStateCode = orig.WalkInStateCode;
            doc.Gross = orig.Gross; doc.ItemDiscount = orig.ItemDiscount; doc.SchemeDiscount = orig.SchemeDiscount;
            doc.BillDiscount = orig.BillDiscount; doc.Taxable = orig.Taxable;
            doc.Cgst = orig.Cgst; doc.Sgst = orig.Sgst; doc.Igst = orig.Igst; doc.Cess = orig.Cess; doc.RoundOff = orig.RoundOff;
            // Each line keeps at most the first 60 characters of the reason.
            string why = reason.Length > 60 ? reason[..60] : reason;
            foreach (DocumentLine l in orig.Lines.OrderBy(l => l.LineNo))
            {
                // Every line is returned with Restock disposition and keeps the id of the line it
                // mirrors.
                var line = new DocumentLine
                {
                    Id = Guid.CreateVersion7(), DocumentId = doc.Id, LineNo = l.LineNo, ProductId = l.ProductId, ProductName = l.ProductName, Hsn = l.Hsn,
                    BatchId = l.BatchId, BatchNo = l.BatchNo, Expiry = l.Expiry, MfgDate = l.MfgDate, Unit = l.Unit, UnitFactor = l.UnitFactor,
                    Qty = l.Qty, FreeQty = l.FreeQty, TypedFreeQty = l.TypedFreeQty, BaseQty = l.BaseQty, UnitPrice = l.UnitPrice, Mrp = l.Mrp,
                    DiscountPercent = l.DiscountPercent, Gross = l.Gross, ItemDiscount = l.ItemDiscount, SchemeDiscount = l.SchemeDiscount, BillDiscount = l.BillDiscount,
                    Taxable = l.Taxable, TaxRate = l.TaxRate, CessRate = l.CessRate, Cgst = l.Cgst, Sgst = l.Sgst, Igst = l.Igst, Cess = l.Cess, LineTotal = l.LineTotal,
                    UnitCost = l.UnitCost, CostAmount = l.CostAmount, PriceOverridden = l.PriceOverridden, OriginalLineId = l.Id,
                    Disposition = ReturnDisposition.Restock, Reason = why,
                };
                doc.Lines.Add(line); copiedLines[l.Id] = line;
            }
            // Zero-amount tenders are skipped, and Tendered is set to Amount, so the credit note
            // shows no change given.
            foreach (Tender t in orig.Tenders.Where(t => t.Amount != 0))
                doc.Tenders.Add(new Tender { Id = Guid.CreateVersion7(), DocumentId = doc.Id, Mode = t.Mode, Amount = t.Amount, Tendered = t.Amount, Reference = t.Reference, Verification = t.Verification });
        }
        string sub = creditNote ? "credit-note" : "cancel";
        bool allowNeg = cancelPolicy.AllowNegativeStock;
        // Movements are replayed in their original Seq order.
        List<StockMovement> moves = await db.StockMovements.Where(m => m.DocumentId == orig.Id).OrderBy(m => m.Seq).ToListAsync();
        foreach (var mv in moves)
        {
            if (mv.Reason == "kept-apart") continue;   // their removal left nothing behind to put back
            // Every moved product must still exist.
            var p = await db.Products.FindAsync(mv.ProductId) ?? throw new InvalidOperationException();
            var batch = mv.BatchId is { } bid ? await db.Batches.FindAsync(bid) : null;
            DocumentLine? was = mv.DocumentLineId is { } lid ? copiedLines.GetValueOrDefault(lid) : null;
            // Stock kept in the damaged location is moved back by the opposite quantity, with no
            // value passed.
            if (mv.Location == StockLocation.Damaged)
            {
                scope.MoveDamaged(p, -mv.Qty, doc, was, sub);
                continue;
            }
            // Each movement is undone by its opposite: a sale that moved -5 at value -250 is
            // received back as 5 at 250, while a positive movement is removed at cost, below zero
            // only if the store policy allows negative stock.
            if (mv.Qty < 0) await scope.ReceiveAsync(p, -mv.Qty, -mv.Value, doc, was, sub, batch);
            else await scope.RemoveAtCostAsync(p, mv.Qty, mv.Value, doc, was, sub, batch, allowNeg);
        }
        // Every line of the original's journal entries is reversed by swapping its debit and
        // credit and keying it by account code.
        var jes = await db.JournalEntries.Include(e => e.Lines).Where(e => e.DocumentId == orig.Id).ToListAsync();
        // Account codes are looked up because the reversed lines are given by code, not id.
        var codes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        var reversed = jes.SelectMany(e => e.Lines).Select(l => (codes[l.AccountId], l.PartyId, Debit: l.Credit, Credit: l.Debit)).ToList();
        Guid salesId = scope.Account("4000");
        Guid invId = scope.Account("1200");
        // What the original entry moved on inventory, set against the value the reversing movements carry.
        decimal purely = jes.SelectMany(e => e.Lines).Where(l => l.AccountId == invId).Sum(l => l.Debit - l.Credit);
        // Values of the reversing movements are read from the change tracker since they are not
        // yet saved. Example: the sale credited inventory 250, so purely is -250; if the movements
        // bring the stock back at 250, costMove is 0, while at 260 it is 10.
        decimal costMove = db.StockMovements.Local.Where(m => m.DocumentId == doc.Id).Sum(m => m.Value) + purely;
        if (costMove != 0)
        {
            // Any difference is posted to inventory against account 5110.
            reversed.Add(("1200", null, costMove, 0m));
            reversed.Add(("5110", null, 0m, costMove));
        }
        // Points earned on this bill that have already expired.
        foreach (LoyaltyEntry rev in await db.LoyaltyEntries.AsNoTracking().Where(e => e.DocumentId == orig.Id && e.Kind == LoyaltyKind.Earn && e.Expired > 0).ToListAsync())
        {
            // Only the value of the points that expired is posted here, in proportion: 100 points
            // worth 50 with 40 expired gives 20.
            decimal value = Rounding.Money(rev.Value * rev.Expired / rev.Points);
            reversed.Add(("2200", null, 0m, value));
            reversed.Add(("5200", null, value, 0m));
        }
        if (creditNote)
            scope.Journal(doc, "Credit note " + doc.DocNo + " against " + orig.DocNo + ": " + reason, reversed);
        else
            scope.Journal(doc, "Cancellation of " + orig.DocNo + ": " + reason, reversed, jes.FirstOrDefault()?.Id);
        if (orig.PartyId is { } pid && await db.Parties.FindAsync(pid) is { } party)
        {
            // The party's balance drops by what the original entry posted to its receivable (customer) or payable account.
            Guid recv = scope.Account("1100"), pay = scope.Account("2000");
            List<JournalLine> lines = [.. jes.SelectMany(e => e.Lines).Where(l => l.PartyId == pid)];
            // For a customer, a sale that debited 1000 to receivables for this party lowers its
            // balance by 1000; other parties use payables, credit minus debit.
            party.Balance -= party.Kind == PartyKind.Customer
                ? lines.Where(l => l.AccountId == recv).Sum(l => l.Debit - l.Credit)
                : lines.Where(l => l.AccountId == pay).Sum(l => l.Credit - l.Debit);
            // Loaded with tracking because Remaining is changed on these entries below.
            List<LoyaltyEntry> earned = await db.LoyaltyEntries.Where(e => e.DocumentId == orig.Id).ToListAsync();
            foreach (LoyaltyEntry rev in earned)
            {
                LoyaltyKind k = rev.Kind;
                if (k is LoyaltyKind.Earn or LoyaltyKind.RedeemReversal)
                {
                    decimal unexpired = rev.Points - rev.Expired;   // points not yet dropped off their window
                    // Example: 100 points worth 50 with 40 expired reverses -60 points worth -30,
                    // since the expired 20 was reversed in the journal above.
                    decimal value = rev.Points == 0 ? 0 : Rounding.Money(rev.Value * rev.Expired / rev.Points);
                    db.LoyaltyEntries.Add(new LoyaltyEntry { Id = Guid.CreateVersion7(), PartyId = pid, DocumentId = doc.Id, Kind = LoyaltyKind.EarnReversal, Points = -unexpired, Value = -(rev.Value - value), BusinessDate = businessDate });
                    party.LoyaltyPoints -= unexpired;
                    // The part of the unexpired points no longer left on this entry is taken from
                    // the party's other points instead.
                    decimal drop = unexpired - rev.Remaining;
                    rev.Remaining = 0;
                    if (drop > 0) await ConsumePointsAsync(db, pid, drop);
                }
                else if (k is LoyaltyKind.Redeem or LoyaltyKind.Expire)
                {
                    // Redeemed or expired points are given back as a new entry whose expiry window
                    // starts on the reversal date, not the original one.
                    db.LoyaltyEntries.Add(new LoyaltyEntry { Id = Guid.CreateVersion7(), PartyId = pid, DocumentId = doc.Id, Kind = LoyaltyKind.RedeemReversal,
                        Points = -rev.Points, Value = -rev.Value, BusinessDate = businessDate,
                        ExpiresOn = businessDate.AddMonths(cancelPolicy.LoyaltyExpiryMonths), Remaining = -rev.Points });
                    // Redeem points are subtracted as stored, so their sign decides whether the
                    // party's total rises.
                    party.LoyaltyPoints -= rev.Points;
                }
            }
            party.UpdatedAt = scope.Now;
        }
        // A cancelled purchase puts back the prices it set.
        if (orig.Type == DocType.Purchase)
            await RevertPurchasePricesAsync(db, scope, orig, doc);
        if (creditNote)
        {
            // The credit note settles what is still outstanding on the bill.
            decimal wasOutstanding = await OutstandingAsync(db, orig.Id);
            // Only a positive outstanding amount is allocated, so a bill already paid in full gets
            // no allocation.
            if (wasOutstanding > 0)
                db.Allocations.Add(new Allocation { Id = Guid.CreateVersion7(), SourceDocId = doc.Id, TargetDocId = orig.Id, Amount = wasOutstanding });
        }
        else
        {
            orig.Status = DocStatus.Cancelled;   // only a full cancel closes the bill; a credit note does not
            orig.CancelledByDocId = doc.Id;
        }
        // Only the first delivery order of the bill that is not already cancelled is cancelled.
        if (await db.DeliveryOrders.FirstOrDefaultAsync(o => o.DocumentId == orig.Id && o.Status != DeliveryStatus.Cancelled) is { } order)
        {
            order.Status = DeliveryStatus.Cancelled; order.UpdatedAt = scope.Now;
        }
        // The new document is added to the context only after its lines, tenders, movements and
        // journal have been built against it.
        db.Documents.Add(doc);
        // A credit note is audited under the new document, a cancel under the original; without an
        // approver the session user's name is recorded.
        if (creditNote) scope.Audit("sale.creditnote", "Document", doc.Id, $"{doc.DocNo} against {orig.DocNo} total={S(doc.Total)} reason={reason} approver={approver?.Username ?? s.UserName}");
        else scope.Audit("document.cancel", "Document", orig.Id, $"{orig.DocNo} reason={reason} approver={approver?.Username ?? s.UserName}");
        // The emitted snapshot is of the new document at version 1, not of the changed original.
        scope.Emit("Document", doc.Id, doc.Version, "document.posted", await Snapshots.DocumentAsync(db, doc));
        return doc;
    }
}
