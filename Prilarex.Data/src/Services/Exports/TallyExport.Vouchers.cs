/*
 * Turns saved shop documents into accounting vouchers for a Tally export, writes them out, and
 * keeps running counts and notes. AsSaved picks the voucher builders by document type. Reversal
 * builds opposite vouchers for cancellations whose originals are dated before _r.From. The
 * builders (PurchaseSide, FromJournal, Points, FreeUnitsBack) return a Voucher or null, and each
 * result goes through Write, which balances stray differences onto round-off, drops zero entries,
 * marks ledgers as used and updates counters. Side collections such as _notSent, _gstVouchers and
 * _freight fill up along the way, and VoucherNotes turns them into text afterwards. Positive
 * amounts are debits throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data;

namespace Prilarex.Data.Services.Exports;

internal sealed partial class TallyExport
{
    /// <summary>
    /// Builds a purchase bill (sign +1) or a debit note (sign -1), plus a separate payment or
    /// receipt when the document has non-credit tenders; otherwise the second value is null. For
    /// sign +1 the supplier ledger is credited with the total, while items, input GST, freight and
    /// round-off are debited. Sign -1 flips every amount. Reversal reuses this method with the
    /// original document and the opposite sign.
    /// </summary>
    private (Voucher, Voucher) PurchaseSide(Document d, int sign, string type, string itemsKey, string number, DateOnly date, Guid remoteId, string narration)
    {
        // Under the regular regime, items carry the taxable value and GST goes to separate input
        // ledgers. Otherwise each item carries the full line total and no GST ledger is added.
        bool regular = d.Regime == TaxRegime.Regular;
        string party = PartyLedger(d.PartyId, PartyKind.Supplier);
        var bill = new Voucher
        {
            Type = type,
            Number = number,
            Date = date,
            RemoteId = remoteId,
            Invoice = true,
            PartyName = d.PartyName,
            Gstin = d.PartyGstin,
            State = _shopState,
            Reference = d.RefNo,
            ReferenceDate = d.RefDate,
            Narration = narration,
            Registration = Registration(PartyOf(d.PartyId), d.PartyGstin, false),
        };
        bill.Add(party, -sign * d.Total);
        string itemsLedger = Sys(itemsKey);
        foreach (var line in d.Lines.OrderBy(l => l.LineNo))
        {
            // Purchases bill the typed quantity times its unit factor, rounded; other types use
            // the stored base quantity. For example, Qty 2 with UnitFactor 12 bills 24.
            decimal billed = d.Type == DocType.Purchase ? Rounding.Quantity(line.Qty * line.UnitFactor) : line.BaseQty;
            bill.Items.Add(ItemLine(line, sign * (regular ? line.Taxable : line.LineTotal), itemsLedger, line.BaseQty, billed, sign > 0, regular));
        }
        if (regular)
        {
            RateChanged(d.Lines, number);
            bill.Add(Sys("input-cgst"), sign * d.Cgst);
            bill.Add(Sys("input-sgst"), sign * d.Sgst);
            bill.Add(Sys("input-igst"), sign * d.Igst);
            bill.Add(Sys("input-cess"), sign * d.Cess);
        }
        bill.Add(Sys("freight"), sign * d.OtherCharges);
        // This running total feeds the freight note in VoucherNotes. Debit notes subtract from it,
        // so the note appears only when the net total is positive.
        _freight += sign * d.OtherCharges;
        bill.Add(Sys("round-off"), sign * d.RoundOff);
        SetParty(bill, party);

        // Credit tenders and zero amounts are left out; what remains was settled with the bill.
        var paid = d.Tenders.Where(t => t.Mode != TenderMode.Credit && t.Amount != 0m).ToList();
        if (paid.Count == 0)
            return (bill, null);

        // The payment gets its own number and a remote id derived from the bill's, so it stays
        // distinct from the bill. For example, bill P-7 gives P-7-PAID.
        var payment = new Voucher
        {
            Type = sign > 0 ? "Payment" : "Receipt",
            Number = number + "-PAID",
            Date = date,
            RemoteId = Derived(remoteId, "paid"),
            PartyName = d.PartyName,
            Narration = "Paid with bill " + number,
        };
        // For sign +1 the party is debited with the paid sum, clearing that much of the credit the
        // bill put on it. Each tender's ledger is credited with its own amount, so the voucher
        // balances.
        payment.Add(party, sign * paid.Sum(t => t.Amount));
        foreach (var tender in paid)
            payment.Add(this.Tender(tender.Mode, d.PartyId, PartyKind.Supplier), -sign * tender.Amount);
        SetParty(payment, party);
        return (bill, payment);
    }

    /// <summary>
    /// Builds a voucher straight from journal lines, with context supplying the party name and
    /// reference. Each line becomes its ledger's net debit (Debit minus Credit), and lines that
    /// LedgerOf maps to null are skipped.
    /// </summary>
    private Voucher FromJournal(Document context, string type, IEnumerable<JLine> lines, string number, DateOnly date, Guid remoteId, string narration)
    {
        var voucher = new Voucher
        {
            Type = type,
            Number = number,
            Date = date,
            RemoteId = remoteId,
            PartyName = context.PartyName,
            Reference = context.RefNo,
            Narration = narration,
        };
        foreach (var line in lines)
        {
            string ledger = LedgerOf(line.AccountId, line.PartyId, context);
            if (ledger != null)
                voucher.Add(ledger, line.Debit - line.Credit);
        }

        // Debits go first, and each group is sorted by ordinal ledger name, so the same lines give
        // the same order on every export. Zero and credit amounts both fall in the second group.
        var sorted = voucher.Ledgers
            .OrderBy(e => e.Dr > 0m ? 0 : 1)
            .ThenBy(e => e.Ledger, StringComparer.Ordinal)
            .ToList();
        voucher.Ledgers.Clear();
        voucher.Ledgers.AddRange(sorted);

        // The first party ledger in this order becomes the voucher's party, so with two parties
        // the debited one wins.
        var partyEntry = voucher.Ledgers.FirstOrDefault(e => IsParty(e.Ledger));
        if (partyEntry is not null)
            SetParty(voucher, partyEntry.Ledger);

        // Notes also carry a GSTIN and registration. If the party ledger is not in _ledgers, the
        // GSTIN is empty and the flag passed to Registration is true only for a Credit Note.
        // Otherwise the flag is true when the party is a customer.
        if (type == "Credit Note" || type == "Debit Note")
        {
            PartyInfo party = _ledgers.TryGetValue(voucher.PartyLedger, out var use) ? use.Party : null;
            voucher.Gstin = ExportText.Clean(party?.Gstin ?? "").Trim().ToUpperInvariant();
            voucher.Registration = Registration(party, voucher.Gstin, party is null ? type == "Credit Note" : party.Kind == PartyKind.Customer);
        }
        return voucher;
    }

    private Voucher Points(Document d, IEnumerable<JLine> lines, string number, DateOnly date, Guid remoteId)
    {
        // Sums the net debit on accounts whose first item in _accounts is "5200". A zero total
        // returns null, which Write ignores, and a negative total posts the two loyalty ledgers
        // the other way round.
        decimal points = lines
            .Where(l => _accounts[l.AccountId].Item1 == "5200")
            .Sum(l => l.Debit - l.Credit);
        if (points == 0m)
            return null;

        // Example: document D-3 with 50 on that account gives D-3-PTS, debiting loyalty-expense by
        // 50 and crediting loyalty-liability by 50.
        var voucher = new Voucher
        {
            Type = "Journal",
            Number = number + "-PTS",
            Date = date,
            RemoteId = Derived(remoteId, "points"),
            Narration = "Loyalty points with " + d.DocNo,
        };
        voucher.Add(Sys("loyalty-expense"), points);
        voucher.Add(Sys("loyalty-liability"), -points);
        return voucher;
    }

    /// <summary>
    /// A free line has a zero charged quantity but a nonzero typed free quantity.
    /// </summary>
    private static bool FreeLine(DocumentLine l) => l.Qty == 0m && l.TypedFreeQty != 0m;

    /// <summary>
    /// The Count check matters because All is true on an empty list; without it, a return with no
    /// lines would count as free-only.
    /// </summary>
    private static bool FreeOnly(Document d) =>
        d.Type == DocType.SaleReturn && d.Lines.Count > 0 && d.Lines.All(FreeLine);

    /// <summary>
    /// Builds a stock journal that moves free units back, valued from _freeBack by line id. Lines
    /// without a value there are skipped, and null comes back when no line has one. Item lines use
    /// an empty ledger name and the base quantity for both quantity and billed.
    /// </summary>
    private Voucher FreeUnitsBack(Document d, int sign, string number, DateOnly date, Guid remoteId, string narration)
    {
        var voucher = new Voucher
        {
            Type = "Stock Journal",
            Number = number,
            Date = date,
            RemoteId = remoteId,
            Narration = narration,
        };
        foreach (var line in d.Lines.Where(FreeLine).OrderBy(l => l.LineNo))
        {
            if (_freeBack.TryGetValue(line.Id, out decimal value))
                voucher.Items.Add(ItemLine(line, sign * value, "", line.BaseQty, line.BaseQty, sign > 0, false));
        }
        return voucher.Items.Count != 0 ? voucher : null;
    }

    /// <summary>
    /// GST payments with a positive total go as Payment, and zero or negative ones go as Journal.
    /// </summary>
    private static string TypeOf(Document d) => d.Type switch
    {
        DocType.Sale => "Sales",
        DocType.SaleReturn or DocType.CreditNote => "Credit Note",
        DocType.Purchase => "Purchase",
        DocType.PurchaseReturn or DocType.DebitNote => "Debit Note",
        DocType.Receipt or DocType.GstRefund => "Receipt",
        DocType.Payment or DocType.Expense => "Payment",
        DocType.GstPayment => d.Total > 0m ? "Payment" : "Journal",
        DocType.Contra => "Contra",
        _ => "Journal",
    };

    private static string GstNarration(Document d) =>
        d.Narration != "" ? d.PartyName + ": " + d.Narration : d.PartyName;

    private static bool IsInvoice(DocType t) =>
        t is DocType.Sale or DocType.SaleReturn or DocType.Purchase or DocType.PurchaseReturn;

    /// <summary>
    /// A document is superseded when _maxRevision holds a higher revision for the same type and
    /// number.
    /// </summary>
    private bool Superseded(Document d) =>
        _maxRevision.TryGetValue((d.Type, d.DocNo), out int revision) && revision > d.Revision;

    private void NotSent(Document d, string what, string toDo) =>
        NotSent(d.BusinessDate, d.DocNo, what, toDo);

    /// <summary>
    /// Records a document left out of the export, with what it was and what the shop should do by
    /// hand. VoucherNotes later counts these entries by their what text.
    /// </summary>
    private void NotSent(DateOnly date, string no, string what, string toDo) =>
        _notSent.Add((date, no, what, toDo));

    /// <summary>
    /// Returns a cancelled voucher with the document's own id, number and type and no ledger lines.
    /// Write skips round-off balancing for it and counts it under its kind with " (cancelled)"
    /// appended.
    /// </summary>
    private Voucher Cancelled(Document d)
    {
        _cancelled++;
        return new Voucher
        {
            Type = TypeOf(d),
            Number = d.DocNo,
            Date = d.BusinessDate,
            RemoteId = d.Id,
            Invoice = IsInvoice(d.Type),
            Cancelled = true,
            PartyName = d.PartyName,
            Narration = "Cancelled in Prilarex",
        };
    }

    /// <summary>
    /// Sends one saved document as the vouchers Tally needs. Usually that is one voucher, but sales
    /// and sale returns can add a loyalty points journal and a free-units stock journal, and
    /// purchases can add a payment. Null results from the builders are dropped in Write.
    /// </summary>
    private void AsSaved(TallyXml x, Document d, List<JLine> lines)
    {
        switch (d.Type)
        {
            case DocType.Sale:
                Write(x, SaleSide(d, 1, "Sales", "sales", d.DocNo, d.BusinessDate, d.Id, d.Narration));
                Write(x, Points(d, lines, d.DocNo, d.BusinessDate, d.Id));
                return;
            case DocType.SaleReturn:
            {
                string narration = d.Narration != "" ? "Against bill " + d.RefNo + ": " + d.Narration : "Against bill " + d.RefNo;
                // A return of only free units moves no money, so it becomes a stock journal alone.
                // If none of its lines has a value in _freeBack, nothing is written and the
                // document is listed as not sent.
                if (FreeOnly(d))
                {
                    var freeBack = FreeUnitsBack(d, 1, d.DocNo, d.BusinessDate, d.Id, narration);
                    if (freeBack != null)
                    {
                        Write(x, freeBack);
                        return;
                    }
                    NotSent(d, "Free units back as damaged or expired", "No money and no saleable stock moved, so there is nothing to enter in Tally.");
                    return;
                }
                Write(x, SaleSide(d, -1, "Credit Note", "sales-returns", d.DocNo, d.BusinessDate, d.Id, narration));
                // The free-units journal gets a derived remote id because the credit note already
                // uses the document's id.
                Write(x, FreeUnitsBack(d, 1, d.DocNo, d.BusinessDate, Derived(d.Id, "free-units"), "Against bill " + d.RefNo + ": Free units back"));
                Write(x, Points(d, lines, d.DocNo, d.BusinessDate, d.Id));
                // Taken-back goods that are not free and have a disposition other than the default
                // are written off in Prilarex but counted back in stock by Tally, so they are listed
                // for the shop to fix by hand.
                if (d.Lines.Any(l => !FreeLine(l) && l.Disposition != default))
                    NotSent(d, "Damaged or expired goods taken back", "Prilarex wrote them off; Tally counts them back in stock. Write them off in Tally with a Physical Stock voucher.");
                return;
            }
            case DocType.Purchase:
            {
                var (bill, payment) = PurchaseSide(d, 1, "Purchase", "purchase", d.DocNo, d.BusinessDate, d.Id, d.Narration);
                Write(x, bill);
                Write(x, payment);
                return;
            }
            case DocType.PurchaseReturn:
            {
                var (note, refund) = PurchaseSide(d, -1, "Debit Note", "purchase-returns", d.DocNo, d.BusinessDate, d.Id,
                    d.Narration != "" ? "Return of goods: " + d.Narration : "Return of goods");
                Write(x, note);
                Write(x, refund);
                return;
            }
            case DocType.Receipt:
                Write(x, FromJournal(d, "Receipt", lines, d.DocNo, d.BusinessDate, d.Id, d.Narration));
                return;
            case DocType.Payment:
                Write(x, FromJournal(d, "Payment", lines, d.DocNo, d.BusinessDate, d.Id, d.Narration));
                return;
            case DocType.Expense:
                Write(x, FromJournal(d, "Payment", lines, d.DocNo, d.BusinessDate, d.Id,
                    d.Narration != "" ? d.ExpenseHead + ": " + d.Narration : d.ExpenseHead));
                return;
            case DocType.Contra:
            {
                string type = "Contra";
                // A cash difference goes as a Receipt when its net on the account keyed "1000" is
                // a debit, and as a Payment otherwise, including zero.
                if (AccountsService.IsCashDifference(d))
                {
                    decimal cash = lines
                        .Where(l => _accounts[l.AccountId].Item1 == "1000")
                        .Sum(l => l.Debit - l.Credit);
                    type = cash > 0m ? "Receipt" : "Payment";
                }
                Write(x, FromJournal(d, type, lines, d.DocNo, d.BusinessDate, d.Id, d.Narration != "" ? d.Narration : d.PartyName));
                return;
            }
            case DocType.LoyaltyExpiry:
                Write(x, FromJournal(d, "Journal", lines, d.DocNo, d.BusinessDate, d.Id, "Loyalty points expired"));
                return;
            case DocType.Journal:
                Write(x, FromJournal(d, "Journal", lines, d.DocNo, d.BusinessDate, d.Id, d.Narration));
                return;
            case DocType.DebitNote:
            case DocType.CreditNote:
                Write(x, FromJournal(d, TypeOf(d), lines, d.DocNo, d.BusinessDate, d.Id, d.Narration));
                return;
            case DocType.GstPayment:
            case DocType.GstRefund:
                Write(x, FromJournal(d, TypeOf(d), lines, d.DocNo, d.BusinessDate, d.Id, GstNarration(d)));
                // Recorded for the note telling the CA that these went to Tally as ordinary
                // vouchers.
                _gstVouchers.Add(d.DocNo);
                return;
            default:
                // Any other type is listed as not sent rather than written.
                NotSent(d, DocTypes.Name(d.Type), "Not a Tally voucher type: enter it in Tally by hand if the CA needs it.");
                return;
        }
    }

    /// <summary>
    /// Writes the opposite of a cancelled document, using the cancellation's number, date and id.
    /// The original supplies lines, party and reference, while the lines passed in drive
    /// FromJournal and Points.
    /// </summary>
    private void Reversal(TallyXml x, Document cancellation, Dictionary<Guid, Document> originals, List<JLine> lines)
    {
        // A cancellation without an original id, or whose original is not in originals, is listed
        // as not sent.
        if (cancellation.OriginalDocId is not Guid originalId || !originals.TryGetValue(originalId, out var original))
        {
            NotSent(cancellation, "Cancellation", "The cancelled entry is not in this shop file.");
            return;
        }
        // Originals that ChallanRules.Is accepts are skipped silently. So are originals dated on
        // or after _r.From; only earlier originals get a reversing voucher here.
        if (ChallanRules.Is(original.Type))
            return;
        if (original.BusinessDate >= _r.From)
            return;

        // Example: cancelling S-12 with the narration "wrong party" gives "Cancellation of S-12 of
        // <its date as dd-MM-yyyy>: wrong party".
        string narration = $"Cancellation of {original.DocNo} of {original.BusinessDate:dd-MM-yyyy}"
            + (cancellation.Narration != "" ? ": " + cancellation.Narration : "");
        string no = cancellation.DocNo;
        DateOnly date = cancellation.BusinessDate;
        Guid id = cancellation.Id;

        switch (original.Type)
        {
            case DocType.Sale:
                // The credit note uses the sales ledger key, not sales-returns, so the reversal
                // undoes the sale on the same ledger it was booked to.
                Write(x, SaleSide(original, -1, "Credit Note", "sales", no, date, id, narration));
                Write(x, Points(cancellation, lines, no, date, id));
                return;
            case DocType.SaleReturn:
                // Free-only returns reverse as a negative stock journal. Unlike AsSaved, nothing
                // is listed when no free value exists.
                if (FreeOnly(original))
                {
                    Write(x, FreeUnitsBack(original, -1, no, date, id, narration));
                    return;
                }
                Write(x, SaleSide(original, 1, "Sales", "sales-returns", no, date, id, narration));
                Write(x, FreeUnitsBack(original, -1, no, date, Derived(id, "free-units"), narration));
                Write(x, Points(cancellation, lines, no, date, id));
                return;
            case DocType.Purchase:
            {
                // A purchase reverses as a debit note on the purchase ledger key, with any tenders
                // coming back as a receipt.
                var (note, refund) = PurchaseSide(original, -1, "Debit Note", "purchase", no, date, id, narration);
                Write(x, note);
                Write(x, refund);
                return;
            }
            case DocType.PurchaseReturn:
            {
                var (bill, payment) = PurchaseSide(original, 1, "Purchase", "purchase-returns", no, date, id, narration);
                Write(x, bill);
                Write(x, payment);
                return;
            }
            case DocType.Receipt:
                Write(x, FromJournal(original, "Payment", lines, no, date, id, narration));
                return;
            case DocType.Payment:
            case DocType.Expense:
                Write(x, FromJournal(original, "Receipt", lines, no, date, id, narration));
                return;
            case DocType.Contra:
                Write(x, FromJournal(original, "Contra", lines, no, date, id, narration));
                return;
            case DocType.LoyaltyExpiry:
            case DocType.Journal:
                Write(x, FromJournal(original, "Journal", lines, no, date, id, narration));
                return;
            case DocType.DebitNote:
                Write(x, FromJournal(original, "Credit Note", lines, no, date, id, narration));
                return;
            case DocType.CreditNote:
                Write(x, FromJournal(original, "Debit Note", lines, no, date, id, narration));
                return;
            case DocType.GstPayment:
                // Mirrors TypeOf: a positive GST payment reverses with a Receipt, and any other
                // with a Journal.
                Write(x, FromJournal(original, original.Total > 0m ? "Receipt" : "Journal", lines, no, date, id, narration));
                return;
            case DocType.GstRefund:
                Write(x, FromJournal(original, "Payment", lines, no, date, id, narration));
                return;
            default:
                NotSent(cancellation, "Cancellation", $"Cancels {original.DocNo} ({DocTypes.Name(original.Type)}), which Tally has no voucher for: adjust it in Tally by hand.");
                return;
        }
    }

    /// <summary>
    /// Last step for every voucher: balance it, trim it, mark its ledgers as used, write it and
    /// count it. Null is ignored, which lets builders return null when there is nothing to send.
    /// </summary>
    private void Write(TallyXml x, Voucher v)
    {
        if (v == null)
            return;

        // Any leftover difference, except on cancelled vouchers and stock journals, is posted the
        // other way to round-off and noted. For example, a residual of 0.02 adds -0.02 (a credit)
        // to round-off.
        decimal residual = v.Residual;
        if (!v.Cancelled && v.Type != "Stock Journal" && residual != 0m)
        {
            string roundOff = Sys("round-off");
            v.Add(roundOff, -residual);
            _noteNames.Add(roundOff);
            _notes.Add($"{v.Number}: its amounts differ by ₹{Rupees(Math.Abs(residual))}; the difference is put on {roundOff} so Tally takes it. Check this entry in Prilarex.");
        }
        // Zero entries are dropped after balancing and before marking use, so a ledger that only
        // had zero amounts is not marked as used.
        v.Ledgers.RemoveAll(e => e.Dr == 0m);

        // For TallyPrime, non-invoice receipts and payments also mark their cash and bank lines as
        // party lines.
        if (_r.Version == TallyVersion.TallyPrime && !v.Invoice && v.Type is "Receipt" or "Payment")
            CashBankParty(v);

        foreach (var entry in v.Ledgers)
            Used(entry.Ledger);
        foreach (var item in v.Items)
            Used(item.Ledger);
        if (v.PartyLedger != "")
            Used(v.PartyLedger);

        WriteVoucher(x, v);
        _vouchers++;
        _kinds.Add(v.Type);
        // Counts are keyed by TallyBooks.VoucherType of the type, and cancelled vouchers are
        // counted under a separate key.
        string kind = TallyBooks.VoucherType(v.Type);
        string key = v.Cancelled ? kind + " (cancelled)" : kind;
        _counts[key] = _counts.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Flags each cash or bank entry as a party entry by replacing the record with a copy made
    /// through with. If the voucher has no party yet, the first cash or bank ledger becomes its
    /// party.
    /// </summary>
    private void CashBankParty(Voucher v)
    {
        for (int i = 0; i < v.Ledgers.Count; i++)
        {
            if (!v.Ledgers[i].Party && IsCashBank(v.Ledgers[i].Ledger))
                v.Ledgers[i] = v.Ledgers[i] with { Party = true };
        }
        if (v.PartyLedger == "")
        {
            var cashBank = v.Ledgers.FirstOrDefault(e => IsCashBank(e.Ledger));
            if (cashBank is not null)
                v.PartyLedger = cashBank.Ledger;
        }
    }

    /// <summary>
    /// Ledgers that are not in _ledgers are ignored.
    /// </summary>
    private void Used(string ledger)
    {
        if (_ledgers.TryGetValue(ledger, out var use))
            use.InVouchers = true;
    }

    private static string Rupees(decimal d) => Inv.Inr(d);

    /// <summary>
    /// Example: 13 names give the first 10 joined by commas, followed by " and 3 more".
    /// </summary>
    private static string Some(IReadOnlyCollection<string> list) =>
        string.Join(", ", list.Take(10)) + (list.Count > 10 ? $" and {list.Count - 10} more" : "");

    /// <summary>
    /// Builds the closing notes from what writing collected, so its counts are complete only after
    /// every document has passed through Write. Item and ledger names mentioned in notes are added
    /// to _noteNames.
    /// </summary>
    private void VoucherNotes()
    {
        int stockAdjustments = _notSent.Count(n => n.Item3 == "Stock adjustment");
        if (stockAdjustments > 0)
            _notes.Add($"{stockAdjustments} stock adjustment(s) were not sent to Tally: enter them there (the sheet Not sent to Tally lists them).");

        _noteNames.UnionWith(_taxableAtZero);
        if (_taxableAtZero.Count > 0)
            _notes.Add("These items are Taxable in Item Master but were billed at GST 0: " + Some(_taxableAtZero) + ". Prilarex's GSTR-1 reports such lines as nil rated; Tally takes a line's GST type from its stock item. Ask your CA if any of them is exempt or non-GST, and set its GST type in Item Master.");

        // Item names go into _noteNames even when _noHsn is empty.
        _noteNames.UnionWith(_noHsnItems);
        if (_noHsn.Count > 0)
            _notes.Add("These bills and notes have a line whose item has no HSN: " + Some(_noHsn) + ". TallyPrime's GSTR-1 holds such a bill as Uncertain (HSN/SAC not specified) until the HSN is set; Prilarex's GSTR-1 leaves out only that line, and names it. Type the HSN of " + Some(_noHsnItems) + " in Masters › Item Master (Ctrl+I), then make the export again.");

        if (_gstAccepted.Count > 0)
            _notes.Add("Marked as accepted for TallyPrime's GSTR-1: " + Some(_gstAccepted) + ". Tally works out GST on the whole bill and gets a paisa different from the bill's own line-by-line GST, so it would hold these bills as Uncertain. The bill's GST is as printed."
                + (_acceptedManyHsn ? " Tally's HSN summary may split the GST of such a bill with more than one HSN between its HSNs a paisa differently from Prilarex's GSTR-1; the bill's total GST is the same." : ""));

        if (_rateChanged.Count > 0)
            _notes.Add("These bills and notes were made at a GST rate different from their item's rate in Item Master now: " + Some(_rateChanged) + ". Tally takes the GST rate from the item as it is now, so Tally's GST reports may not agree with these bills. The bill's GST is as printed: check these in Tally.");

        if (_table8.Count > 0)
            _notes.Add("These bills and notes have nil rated, exempt or non-GST lines beside taxed ones, or non-GST lines: " + Some(_table8) + ". Tally's GSTR-1 may report the nil rated lines of a taxed bill at 0% with its taxed lines, and leave non-GST lines out of Table 8: compare Tally's Table 8 with Prilarex's GSTR-1 before filing.");

        if (_gstVouchers.Count > 0)
            _notes.Add("GST paid or refunded (" + Some(_gstVouchers) + ") went to Tally as ordinary vouchers: the books are right, but Tally's GST returns do not count them as GST paid. Your CA marks each as a GST payment in Tally.");

        // Only a net positive freight total (bills less debit notes) produces this note, and its
        // wording depends on the Tally version.
        if (_freight > 0m)
        {
            string freight = Sys("freight");
            _noteNames.Add(freight);
            _notes.Add("Purchase bills in this period carry ₹" + Rupees(_freight) + " of freight and other charges. Prilarex adds them to the cost of the goods; "
                + (_r.Version == TallyVersion.TallyPrime
                    ? "the masters file asks Tally to do the same, by value, through the ledger " + freight + ". If Tally's stock value is still lower than Prilarex's, the difference is this freight: "
                    : "Tally books them to the ledger " + freight + ", so Tally's stock value can be lower than Prilarex's by up to that amount: ")
                + "Prilarex's value stays as it is.");
        }
    }

    /// <summary>
    /// Gives eight digits, year then month then day, independent of the current culture.
    /// </summary>
    public static string Date(DateOnly d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The text is the negated debit: a debit of 100 prints "-100.00" and a credit of 100 prints
    /// "100.00". Zero is returned as "0.00" directly.
    /// </summary>
    public static string Amount(decimal dr) =>
        dr == 0m ? "0.00" : (-dr).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped: 2.5 with unit kg prints "2.5 kg".
    /// </summary>
    public static string Qty(decimal q, string unit) =>
        q.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;

    /// <summary>
    /// Gives a rate only when it reproduces the amount exactly. For example, 100 over 4 gives
    /// "25.00/" plus the unit. But 100 over 3 rounds to 33.33, and 33.33 times 3 is 99.99, so the
    /// result is null; a zero or negative billed quantity also gives null.
    /// </summary>
    private static string Rate(VItem i)
    {
        if (i.Billed <= 0m)
            return null;
        decimal amount = Math.Abs(i.Dr);
        decimal rate = Math.Round(amount / i.Billed, 2, MidpointRounding.AwayFromZero);
        if (Math.Round(rate * i.Billed, 2, MidpointRounding.AwayFromZero) != amount)
            return null;
        return rate.ToString("0.00", CultureInfo.InvariantCulture) + "/" + i.Unit;
    }

    /// <summary>
    /// Returns "Yes" for a debit, and for zero only when debitWhenNil is set; credits give "No".
    /// </summary>
    private static string YesNo(decimal dr, bool debitWhenNil) =>
        dr > 0m || (dr == 0m && debitWhenNil) ? "Yes" : "No";
}
