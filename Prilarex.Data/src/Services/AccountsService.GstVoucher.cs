/*
 * Posts a GST payment or refund as a numbered voucher and reads the current GST position from the
 * journal. PostGstVoucherAsync checks the role, returns any earlier result for the same
 * idempotency key, and validates the shop's regime, the money account and every tax head. Inside
 * one posting scope it then checks the period and the input GST balance, numbers the document, and
 * builds journal lines whose debits equal their credits. It adds an audit entry and a sync event
 * before committing. GstPositionAsync nets debit minus credit per GST account over the whole
 * journal.
 */
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data;

namespace Prilarex.Data.Services;

public partial class AccountsService : ServiceBase
{
    /// <summary>A GST payment or refund. The liability lives in the GST heads;
    /// CGST, SGST and IGST are separate rows.</summary>
    public virtual async Task<PostResult> PostGstVoucherAsync(Session s, GstVoucherRequest r)
    {
        var word = r.Refund ? "GST refund" : "GST payment";
        RequireRole(s, UserRole.Manager, word);
        await using var db = Dbs.Create();

        // A repeated request with a known key returns the earlier result before any check runs, so
        // a retry never books the tax twice.
        var prior = await SalesService.ExistingAsync(db, r.IdempotencyKey);
        if (prior is not null) return prior;
        var store = await StoreAsync(db, s.StoreId);
        if (store.Regime == TaxRegime.Unregistered)
            throw new PrilarexException(
                $"This shop is not registered for GST, so it has no {word} to book. " +
                "Ask your accountant how to book this shop's tax.", "Regime");
        // Only a regular shop can take a refund, so a composition shop can pay but never be
        // refunded.
        if (r.Refund && store.Regime != TaxRegime.Regular)
            throw new PrilarexException(
                "A GST refund is for a shop registered for regular GST. " +
                "Ask your accountant how to book this shop's tax.", "Regime");
        // A composition shop books its tax on CMP-08: quarterly, CGST
        // and SGST only, and with no input credit to set off.
        var compo = store.Regime == TaxRegime.Composition;
        if (!GstMoneyAccounts.Contains(r.Account))
            throw new PrilarexException($"Choose bank or cash for the {word}.", "Account");

        // A refund may also credit input GST (1300), giving back credit the books carry; a
        // composition payment is limited to the composition heads.
        string[] allowed = r.Refund
            ? [.. GstHeads, "1300"]
            : compo ? CompositionGstHeads : GstHeads;

        // Rows with both amounts zero are dropped first, so blank rows pass the head, duplicate
        // and total checks unnoticed.
        var heads = r.Heads
            .Where(h => h.Cash != 0 || h.Credit != 0)
            .ToList();
        foreach (var h in heads)
        {
            if (!allowed.Contains(h.Head))
                throw new PrilarexException(
                    compo && GstHeads.Contains(h.Head)
                        ? $"A composition shop pays its tax on CMP-08 in CGST and SGST only, not {GstHeadName(h.Head)}."
                        : $"{h.Head} is not a GST ledger a {word} can take.", "Head");
            var name = GstHeadName(h.Head);
            if (h.Cash < 0 || h.Credit < 0)
                throw new PrilarexException($"{name}: an amount cannot be less than zero.", name);
            // Any amount that Rounding.Money would change is refused rather than silently rounded.
            if (Rounding.Money(h.Cash) != h.Cash || Rounding.Money(h.Credit) != h.Credit)
                throw new PrilarexException(
                    $"{name}: GST is paid to the paisa. Type at most two digits after the point.", name);
            if (r.Refund && h.Credit != 0)
                throw new PrilarexException(
                    $"{name}: a refund comes in money only. Input credit is set off on a GST payment.", name);
            if (compo && h.Credit != 0)
                throw new PrilarexException(
                    $"{name}: a composition shop takes no input credit, so nothing is set off. " +
                    "Type the tax paid in money.", name);
        }
        // The duplicate check runs on the filtered rows, so a repeated head is refused only when
        // both rows carry an amount.
        if (heads.Select(h => h.Head).Distinct().Count() != heads.Count)
            throw new PrilarexException("Type each tax head once.", "Head");

        var tax = heads.Sum(h => h.Cash);
        var credit = heads.Sum(h => h.Credit);
        // Amounts are already known to be non-negative, so this fails only when every kept head is
        // zero.
        if (tax + credit <= 0)
            throw new PrilarexException(
                $"Type the {(r.Refund ? "amount refunded" : "tax paid")} " +
                $"under at least one tax head.", "CGST");

        var narration = Cut(r.Narration, NarrationMax);
        var challan = Cut(r.Challan, 40);
        CheckName(narration, "Narration");
        CheckName(challan, "Challan");

        // The finally block disposes the scope on every path, including each throw below; only the
        // success path reaches CommitAsync.
        var sc = await PostingScope.BeginAsync(db, s, Clock);
        try
        {
            var today = await ResolveBusinessDateAsync(db, store, r.BusinessDate);
            // The month or quarter is the one printed on the form.
            var start = compo ? GstQuarterStart(r.Period) : new DateOnly(r.Period.Year, r.Period.Month, 1);
            // The period is compared with the start of the voucher's own month or quarter: a
            // voucher dated in May accepts a May or April period but refuses June.
            if (start > (compo ? GstQuarterStart(today) : new DateOnly(today.Year, today.Month, 1)))
                throw new PrilarexException(
                    compo ? "The quarter cannot be after the quarter of the voucher."
                         : "The tax period cannot be after the month of the voucher.", "Period");
            // A period before GST began is refused.
            if (start < new DateOnly(2017, 7, 1))
                throw new PrilarexException(
                    $"GST began in July 2017: type the " +
                    $"{(compo ? "quarter the CMP-08" : "month the return")} is for.", "Period");

            // The credit set off cannot exceed what the books carry as
            // input GST, and neither can a refund of input GST.
            var volume = (r.Refund ? heads.Where(h => h.Head == "1300").Sum(h => h.Cash) : credit);
            if (volume > 0)
            {
                var inputId = sc.Account("1300");
                var inputs = await db.JournalLines.AsNoTracking()
                    .Where(l => l.AccountId == inputId)
                    .Select(l => new { l.Debit, l.Credit })
                    .ToListAsync();
                // The balance is debit minus credit over every line on 1300, with no filter by
                // date or store.
                var balance = inputs.Sum(l => l.Debit - l.Credit);
                if (volume > balance)
                    throw new PrilarexException(
                        $"Input GST {(r.Refund ? "refunded" : "set off")} ₹{Inv.Inr(volume)} is " +
                        $"more than the ₹{Inv.Inr(Math.Max(0, balance))} input GST in the books.",
                        r.Refund ? "Input GST" : "Credit");
            }

            // The voucher number comes from a GR or GP series within the financial year of the
            // business date.
            var fy = FinancialYear.For(today, store.FyStartMonth);
            var (n, docNo, series) = await sc.NextNumberAsync(r.Refund ? "GR" : "GP", fy);
            var period = GstPeriodWords(start, compo);
            // Total holds only the money paid or refunded; the credit set off is not part of it.
            var doc = new Document
            {
                Id = Guid.CreateVersion7(), StoreId = s.StoreId,
                Type = r.Refund ? DocType.GstRefund : DocType.GstPayment,
                Series = series, Fy = fy, Number = n, DocNo = docNo,
                BusinessDate = today, PostedAt = sc.Now, UserId = s.UserId,
                PartyName = $"GST {period}",
                RefNo = challan, RefDate = start,
                Total = tax,
                IdempotencyKey = r.IdempotencyKey,
                Narration = narration,
                Regime = store.Regime,
                Version = 1,
            };
            // Tendered equals the amount a GST voucher pays, so there is
            // no change, but the mode still lands on the voucher.
            if (tax > 0)
                doc.Tenders.Add(new Tender
                {
                    Id = Guid.CreateVersion7(), DocumentId = doc.Id,
                    Mode = r.Account == "1000" ? TenderMode.Cash : TenderMode.Bank,
                    Amount = tax, Tendered = tax, Reference = challan,
                    Verification = PaymentVerification.CashierConfirmed,
                });

            var lines = new List<(string acct, Guid? party, decimal dr, decimal cr)>();
            // Refund: debit the bank or cash account and credit each head its amount, so an IGST
            // refund of 500 books Dr bank 500, Cr IGST 500.
            if (r.Refund)
            {
                lines.Add((r.Account, null, tax, 0));
                foreach (var h in heads) lines.Add((h.Head, null, 0, h.Cash));
            }
            else
            {
                // Payment: each head is debited its cash plus credit, input GST is credited the
                // credit and the money account the cash. CGST 300 cash plus 200 credit gives Dr
                // CGST 500, Cr 1300 200, Cr bank 300.
                foreach (var h in heads) lines.Add((h.Head, null, h.Cash + h.Credit, 0));
                lines.Add(("1300", null, 0, credit));
                lines.Add((r.Account, null, 0, tax));
            }
            sc.Journal(doc,
                $"{(r.Refund ? "GST refund" : "GST payment")} {docNo} for {period}" +
                (challan == "" ? "" : $", challan {challan}"),
                lines);
            db.Documents.Add(doc);

            // The audit text lists each head at its full amount, cash plus credit.
            var names = string.Join(", ",
                heads.Select(h => $"{GstHeadName(h.Head)} ₹{Inv.Inr(h.Cash + h.Credit)}"));
            sc.Audit(r.Refund ? "voucher.gstrefund" : "voucher.gstpayment", "Document", doc.Id,
                Plain(docNo, $"GST {period}: {names}" +
                    (credit > 0 ? $" (input credit ₹{Inv.Inr(credit)})" : ""),
                    tax, AccountName(r.Account), s));
            // The snapshot is taken after the document is added, so the sync event carries the
            // voucher as it will be committed.
            sc.Emit("Document", doc.Id, doc.Version, "document.posted",
                await Snapshots.DocumentAsync(db, doc));
            await sc.CommitAsync();
            return new PostResult(doc.Id, docNo, doc.Total, 0, false);
        }
        finally { await sc.DisposeAsync(); }
    }

    /// <summary>What the books hold on the GST heads: the output CGST, SGST, IGST and cess still owed,
    /// and the input GST in hand to set off against them.</summary>
    public virtual async Task<GstPosition> GstPositionAsync()
    {
        await using var db = Dbs.Create();
        string[] codes = [.. GstHeads, Acc.InputGst];
        // All journal lines on the GST heads and input GST are read and joined to their account
        // codes, with no filter by store or date.
        var lines = await db.JournalLines.AsNoTracking()
            .Join(db.Accounts.Where(a => codes.Contains(a.Code)), l => l.AccountId, a => a.Id,
                (l, a) => new { a.Code, l.Debit, l.Credit })
            .ToListAsync();
        // Net is debit minus credit for one code; a code with no lines nets to zero.
        decimal Net(string code) => lines.Where(l => l.Code == code).Sum(l => l.Debit - l.Credit);
        // The output heads stand in credit, so their debit net is turned round to read as what is
        // owed; input GST stands in debit and reads as it is.
        return new GstPosition(-Net(Acc.OutputCgst), -Net(Acc.OutputSgst), -Net(Acc.OutputIgst),
            -Net(Acc.OutputCess), Net(Acc.InputGst));
    }
}
