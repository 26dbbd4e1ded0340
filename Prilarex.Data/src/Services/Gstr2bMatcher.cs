using System.Globalization;
using System.Text;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>Compares a downloaded GSTR-2B with Prilarex's purchase register, document by document.</summary>
public static class Gstr2bMatcher
{
    public const string Rule =
        "A bill matches on supplier GSTIN and bill number (spaces, dashes, slashes and leading zeros ignored), then " +
        "date, taxable value and each tax must agree within ₹1. A credit note matches a purchase return by amount.";

    public const decimal Tolerance = 1.00m;

    /// <summary>'KG-12/26' and 'kg12 –26' are the same bill; leading zeros in a number do not count.</summary>
    public static string NormaliseBillNo(string s)
    {
        // Work is done on uppercase text, so letters compare without regard to case. Characters
        // that are neither digits nor letters are dropped. Example: 'KG-0012/26' becomes 'KG1226'.
        s = s.Trim().ToUpperInvariant();
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length;) {
            if (char.IsAsciiDigit(s[i])) {
                int j = i;
                while (j < s.Length && char.IsAsciiDigit(s[j])) {
                    j++;
                }
                // Each run of digits loses its leading zeros on its own. A run of all zeros
                // becomes '0', so 'A00' becomes 'A0' and does not collapse to 'A'.
                string d = s[i..j].TrimStart('0');
                sb.Append(d == "" ? "0" : d);
                i = j;
            } else {
                if (char.IsLetter(s[i])) {
                    sb.Append(s[i]);
                }
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// <paramref name="from"/> to <paramref name="to"/> is the same month as the 2B: a bill Prilarex posted in
    /// an earlier month but that the supplier reports in this one is the usual month difference, not a
    /// problem, so it is matched as usual and noted rather than flagged 'Not in the 2B'.
    /// </summary>
    public static Gstr2bMatch Match(Gstr2bFile file, IEnumerable<Document> prilarex, DateOnly from, DateOnly to)
    {
        var entries = prilarex.Where(d => d.Status == DocStatus.Posted && d.Type is DocType.Purchase or DocType.PurchaseReturn)
            .Select(d => new Entry(d)).ToList();
        var rows = new List<Gstr2bMatchRow>();

        int rejected = 0;
        // Accepted invoices come before the ones rejected on IMS, and amended ones after the rest of their group.
        foreach (var b in file.Documents.Where(x => x.Kind == Gstr2bDocKind.Invoice)
                                        .OrderBy(x => x.Rejected).ThenBy(x => x.Section.EndsWith('a'))) {
            string no = NormaliseBillNo(b.Number);
            string old = b.OriginalNumber == "" ? "" : NormaliseBillNo(b.OriginalNumber);
            // Bills are found by the file's number or by its original number. An exact hit on the
            // current number wins, then the closest taxable value, then the closest date. So if a
            // supplier amends a bill, the original number still finds the bill in Prilarex.
            var hit = entries.Where(x => !x.Used && x.Doc.Type == DocType.Purchase && x.Gstin == b.SupplierGstin
                    && (x.No == no || (old != "" && x.No == old)))
                .OrderBy(x => x.No == no ? 0 : 1).ThenBy(x => Math.Abs(x.Taxable - b.Taxable))
                .ThenBy(x => Math.Abs(x.BillDate.DayNumber - b.Date.DayNumber)).FirstOrDefault();
            if (b.Rejected) {
                if (hit == null) {
                    rejected++;
                } else {
                    // A rejected document that still finds a Prilarex bill uses that bill up. This
                    // keeps the bill from being listed again later as 'Not in the 2B'.
                    hit.Used = true;
                    rows.Add(Row(Gstr2bResult.InPrilarexOnly, "Bill", b, hit, 1,
                        "Rejected by you on the Invoice Management System (IMS): it is in the ITC rejected part of the 2B, so its ITC cannot be taken. If the bill is right, ask your CA."));
                }
                continue;
            }

            bool numberDiffers = false;
            if (hit == null) {
                // Same supplier, date and amounts under another bill number: the same bill with its number
                // typed differently.
                hit = entries.FirstOrDefault(x => !x.Used && x.Doc.Type == DocType.Purchase
                    && x.Gstin == b.SupplierGstin && x.BillDate == b.Date && Same(x, b));
                numberDiffers = hit != null;
            }
            if (hit == null) {
                rows.Add(Row(Gstr2bResult.InTwoBOnly, "Bill", b, null, 1,
                    Join("Not entered in Prilarex: enter it in Transactions › Purchase Bill, or ask the supplier if it is not your bill",
                        Flags(b, null))));
            } else {
                hit.Used = true;
                var diff = new List<string>();
                if (numberDiffers) {
                    diff.Add($"bill number differs: 2B {b.Number}, Prilarex {hit.Doc.RefNo}");
                }
                diff.AddRange(Differences(b, hit));
                diff.AddRange(Flags(b, hit));
                var notes = new List<string>();
                if (b.Section.EndsWith('a')) {
                    notes.Add("amended by the supplier" + (b.OriginalNumber == "" ? "" : $" (was {b.OriginalNumber})"));
                }
                // Month notes are added only to matched bills. Unmatched bills from other months
                // are left out by the date filter further down.
                if (hit.Doc.BusinessDate < from || hit.Doc.BusinessDate > to) {
                    notes.Add($"entered in Prilarex on {hit.Doc.BusinessDate:dd-MM-yyyy}, outside this month");
                }
                rows.Add(Row(diff.Count == 0 ? Gstr2bResult.Matched : Gstr2bResult.Mismatch, "Bill", b, hit, 1,
                    Join([.. diff, .. notes])));
            }
        }

        // A purchase return lowers ITC. If the supplier issued a credit note, it is in the file; if he did
        // not, ITC has not been lowered, which is the whole point of this screen.
        foreach (var b in file.Documents.Where(x => x.Kind == Gstr2bDocKind.CreditNote)
                                        .OrderBy(x => x.Rejected).ThenBy(x => x.Section.EndsWith('a'))) {
            // Credit notes have no number to match. A return matches when the supplier GSTIN and
            // all amounts agree, and the nearest entry date breaks a tie.
            var hit = entries.Where(x => !x.Used && x.Doc.Type == DocType.PurchaseReturn && x.Gstin == b.SupplierGstin
                    && Same(x, b))
                .OrderBy(x => Math.Abs(x.Doc.BusinessDate.DayNumber - b.Date.DayNumber)).FirstOrDefault();
            if (b.Rejected) {
                if (hit == null) {
                    rejected++;
                } else {
                    hit.Used = true;
                    rows.Add(Row(Gstr2bResult.Mismatch, "Credit note", b, hit, -1,
                        "Rejected by you on the Invoice Management System (IMS). Ask your CA."));
                }
            } else if (hit == null) {
                rows.Add(Row(Gstr2bResult.InTwoBOnly, "Credit note", b, null, -1,
                    Join($"The supplier's credit note lowers your ITC by ₹{Inv.Inr(b.Tax)} this month. If goods went back, enter it in Transactions › Purchase Return (debit note); if it is a discount, ask your CA",
                        Flags(b, null))));
            } else {
                hit.Used = true;
                var notes = Flags(b, hit).ToList();
                rows.Add(Row(notes.Count == 0 ? Gstr2bResult.Matched : Gstr2bResult.Mismatch, "Credit note", b, hit, -1,
                    Join([.. notes, $"matched by amount with the return of bill {hit.Doc.RefNo}"])));
            }
        }

        // A debit note from the supplier adds to ITC, and Prilarex does not record one at all.
        foreach (var b in file.Documents.Where(x => x.Kind == Gstr2bDocKind.DebitNote && !x.Rejected)) {
            rows.Add(Row(Gstr2bResult.InTwoBOnly, "Debit note", b, null, 1,
                Join($"The supplier's debit note adds ₹{Inv.Inr(b.Tax)} of ITC. Prilarex has no entry for a supplier's debit note: ask your CA",
                    Flags(b, null))));
        }
        // Debit notes never match anything. A rejected one only adds to the count of rejected
        // documents.
        rejected += file.Documents.Count(x => x.Kind == Gstr2bDocKind.DebitNote && x.Rejected);

        // Bills and returns left for GSTR-3B: ITC at risk (the supplier has not reported), or no GST / not
        // registered on it. A sign records the side it lands on in the return.
        foreach (var m in entries.Where(x => !x.Used && x.Doc.BusinessDate >= from && x.Doc.BusinessDate <= to)) {
            bool ret = m.Doc.Type == DocType.PurchaseReturn;
            int sign = ret ? -1 : 1;
            string kind = ret ? "Return" : "Bill";

            (Gstr2bResult result, string check) = m.Doc.Regime != TaxRegime.Regular
                ? (Gstr2bResult.NotItc, "Entered while the shop was not under Regular GST: no ITC")
                : m.Gstin == ""
                    ? (Gstr2bResult.NotItc, "No supplier GSTIN: not ITC. If the supplier is registered, add the GSTIN in Masters › Suppliers and change the bill")
                    : m.Tax == 0
                        ? (Gstr2bResult.NotItc, "No GST on this bill")
                        : !GstCommon.GstinValid(m.Gstin)
                            ? (Gstr2bResult.InPrilarexOnly, $"The supplier GSTIN {m.Gstin} is not a valid GSTIN, so it cannot be in your 2B: correct it in Masters › Suppliers, then change the bill (Transactions › Change a purchase bill)")
                            : ret
                                ? (Gstr2bResult.InPrilarexOnly, "No credit note from the supplier in this 2B. Prilarex still lowers your ITC for this return in GSTR-3B; ask the supplier for the credit note")
                                : (Gstr2bResult.InPrilarexOnly, "ITC at risk: not in this GSTR-2B. Ask the supplier to report it in their GSTR-1; it can come in a later month's 2B");

            rows.Add(new Gstr2bMatchRow
            {
                Result = result, Kind = kind, SupplierGstin = m.Gstin, Supplier = m.Doc.PartyName, BillNo = m.Doc.RefNo, BillDate = m.BillDate,
                PrilarexTaxable = S(sign, m.AllTaxable), PrilarexIgst = S(sign, m.Igst), PrilarexCgst = S(sign, m.Cgst),
                PrilarexSgst = S(sign, m.Sgst), PrilarexCess = S(sign, m.Cess), PrilarexNo = m.Doc.DocNo, PrilarexDocId = m.Doc.Id, Check = check,
            });
        }

        // This is the display order, with problems first and matched rows last. The sort after it
        // is by GSTIN, then date, then number, all ordinal, so it is stable for a given set.
        var order = new[] {
            Gstr2bResult.Mismatch, Gstr2bResult.InPrilarexOnly, Gstr2bResult.InTwoBOnly,
            Gstr2bResult.NotItc, Gstr2bResult.Matched,
        };
        var match = new Gstr2bMatch {
            Gstin = file.Gstin,
            Period = file.Period,
            From = from,
            To = to,
            FileName = file.FileName,
            Version = file.Version,
            Rows = rows.OrderBy(x => Array.IndexOf(order, x.Result)).ThenBy(x => x.SupplierGstin, StringComparer.Ordinal)
                .ThenBy(x => x.BillDate).ThenBy(x => x.BillNo, StringComparer.Ordinal).ToList(),
        };
        match.Notes.Add($"GSTR-2B of {GstCommon.PeriodName(from, to)} (GSTIN {file.Gstin}), generated by the GST system on " +
                     $"{(file.GeneratedOn == "" ? "an unknown date" : file.GeneratedOn)}" +
                     $"{(file.Version == "" ? "" : $", version {file.Version}")}: {file.Documents.Count(x => !x.Rejected)} document(s).");
        match.Notes.Add($"{match.Count(Gstr2bResult.Matched)} matched, {match.Count(Gstr2bResult.Mismatch)} mismatch, {match.Count(Gstr2bResult.InPrilarexOnly)} in Prilarex but not in the 2B, {match.Count(Gstr2bResult.InTwoBOnly)} in the 2B but not in Prilarex, {match.Count(Gstr2bResult.NotItc)} not ITC.");
        if (rejected > 0) {
            match.Notes.Add($"{rejected} document(s) you rejected on the Invoice Management System (IMS) are not in Prilarex either: nothing to do for them.");
        }
        match.Notes.AddRange(file.OtherEntries);
        match.Notes.Add(Rule);
        match.Notes.Add("Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it.");
        return match;
    }

    /// <summary>
    /// Taxable may agree either with lines that carry GST or with the whole bill. That lets a bill
    /// with exempt lines match either way the supplier reported it. Each tax must also be within
    /// Tolerance on its own.
    /// </summary>
    private static bool Same(Entry e, Gstr2bDoc b)
        => (Near(e.Taxable, b.Taxable) || Near(e.AllTaxable, b.Taxable))
           && Near(e.Igst, b.Igst) && Near(e.Cgst, b.Cgst) && Near(e.Sgst, b.Sgst) && Near(e.Cess, b.Cess);

    /// <summary>
    /// The bound is inclusive. For example, ₹100.00 against ₹101.00 is Near, but against ₹101.01 it
    /// is not.
    /// </summary>
    private static bool Near(decimal a, decimal b) => Math.Abs(a - b) <= Tolerance;

    private static IEnumerable<string> Differences(Gstr2bDoc b, Entry e)
    {
        if (e.BillDate != b.Date) {
            yield return $"date: 2B {b.Date:dd-MM-yyyy}, Prilarex {e.BillDate:dd-MM-yyyy}" +
                (e.Doc.RefDate is { } ? "" : " (the supplier's bill date was not typed in Prilarex; Prilarex has the entry date)");
        }
        // This uses the same either-taxable test as Same. The message shows AllTaxable, because
        // that is what Prilarex holds for the whole bill.
        if (!Near(e.Taxable, b.Taxable) && !Near(e.AllTaxable, b.Taxable)) {
            yield return $"taxable value: 2B ₹{Inv.Inr(b.Taxable)}, Prilarex ₹{Inv.Inr(e.AllTaxable)}";
        }
        decimal prilarexTax = e.Cgst + e.Sgst;
        // An IGST-versus-CGST/SGST split usually means the supplier's state is wrong. That is
        // reported as one line instead of three separate tax mismatches.
        if (b.Igst != 0 && e.Igst == 0 && prilarexTax != 0) {
            yield return "the 2B has IGST and Prilarex has CGST + SGST: check the supplier's state in Masters › Suppliers";
        } else if (b.Igst == 0 && b.Cgst + b.Sgst != 0 && e.Igst != 0) {
            yield return "the 2B has CGST + SGST and Prilarex has IGST: check the supplier's state in Masters › Suppliers";
        } else {
            if (!Near(e.Igst, b.Igst)) {
                yield return $"IGST: 2B ₹{Inv.Inr(b.Igst)}, Prilarex ₹{Inv.Inr(e.Igst)}";
            }
            if (!Near(e.Cgst, b.Cgst)) {
                yield return $"CGST: 2B ₹{Inv.Inr(b.Cgst)}, Prilarex ₹{Inv.Inr(e.Cgst)}";
            }
            if (!Near(e.Sgst, b.Sgst)) {
                yield return $"SGST: 2B ₹{Inv.Inr(b.Sgst)}, Prilarex ₹{Inv.Inr(e.Sgst)}";
            }
        }
        if (!Near(e.Cess, b.Cess)) {
            yield return $"cess: 2B ₹{Inv.Inr(b.Cess)}, Prilarex ₹{Inv.Inr(e.Cess)}";
        }
    }

    private static IEnumerable<string> Flags(Gstr2bDoc b, Entry? e)
    {
        if (!b.ItcAvailable) {
            // Reason codes are compared without regard to case. An unknown or empty code gives the
            // bare message.
            yield return "the 2B says ITC is not available" + (b.Reason.ToUpperInvariant() switch {
                "P" => " (place of supply is in the supplier's state: the tax is not your ITC)",
                "C" => " (time limit of CGST Act s.16(4) has passed)",
                _ => "",
            });
        }
        if (b.ReverseCharge) {
            yield return "reverse charge: you pay this tax in cash before taking ITC; Prilarex does not record reverse charge, ask your CA";
        }
        if (e != null && e.Doc.Regime != TaxRegime.Regular) {
            yield return "entered while the shop was not under Regular GST: Prilarex takes no ITC on it";
        }
    }

    private static string Join(string first, IEnumerable<string> more)
    {
        var parts = new List<string> { first };
        parts.AddRange(more);
        return Join(parts);
    }

    private static string Join(IEnumerable<string> parts)
    {
        string s = string.Join("; ", parts.Where(p => p != ""));
        // Empty parts are skipped. The first letter is capitalised and a full stop is added. If
        // all parts are empty the result is empty, with no stray '.'.
        return s == "" ? "" : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..] + ".";
    }

    /// <summary>
    /// The party name from Prilarex is preferred when it has one, else the name the supplier gave. The
    /// document number and Id stay empty or null when there is no Prilarex side.
    /// </summary>
    private static Gstr2bMatchRow Row(Gstr2bResult result, string kind, Gstr2bDoc b, Entry? e, int sign, string check)
        => new()
        {
            Result = result, Kind = kind, SupplierGstin = b.SupplierGstin,
            Supplier = e is { } m && m.Doc.PartyName.Length > 0 ? m.Doc.PartyName : b.SupplierName,
            BillNo = b.Number, BillDate = b.Date,
            TwoBTaxable = S(sign, b.Taxable), TwoBIgst = S(sign, b.Igst), TwoBCgst = S(sign, b.Cgst), TwoBSgst = S(sign, b.Sgst), TwoBCess = S(sign, b.Cess),
            PrilarexTaxable = e == null ? null : S(sign, e.AllTaxable), PrilarexIgst = e == null ? null : S(sign, e.Igst),
            PrilarexCgst = e == null ? null : S(sign, e.Cgst), PrilarexSgst = e == null ? null : S(sign, e.Sgst),
            PrilarexCess = e == null ? null : S(sign, e.Cess),
            PrilarexNo = e?.Doc.DocNo ?? "", PrilarexDocId = e?.Doc.Id, Check = check,
        };

    /// <summary>
    /// A sign of -1 shows credit notes and returns as negatives, on the side they reduce.
    /// </summary>
    private static decimal S(int sign, decimal v) => Gstr3bAmounts.Z(sign * v);

    private sealed class Entry
    {
        public Entry(Document d)
        {
            Doc = d;
            Gstin = d.PartyGstin.Trim().ToUpperInvariant();
            No = NormaliseBillNo(d.RefNo);
            // When the supplier's bill date was never typed, the entry date stands in for it.
            // Differences says so when the dates disagree.
            BillDate = d.RefDate ?? d.BusinessDate;
            AllTaxable = d.Lines.Sum(l => l.Taxable);
            // Taxable counts only lines that GstCommon.Charged accepts. AllTaxable counts every
            // line.
            Taxable = d.Lines.Where(GstCommon.Charged).Sum(l => l.Taxable);
            Igst = d.Lines.Sum(l => l.Igst);
            Cgst = d.Lines.Sum(l => l.Cgst);
            Sgst = d.Lines.Sum(l => l.Sgst);
            Cess = d.Lines.Sum(l => l.Cess);
        }

        public Document Doc { get; }
        public string Gstin { get; }
        public string No { get; }
        public DateOnly BillDate { get; }
        public decimal AllTaxable { get; }
        public decimal Taxable { get; }
        public decimal Igst { get; }
        public decimal Cgst { get; }
        public decimal Sgst { get; }
        public decimal Cess { get; }
        public decimal Tax => Igst + Cgst + Sgst + Cess;
        /// <summary>
        /// Each entry is set once when a document claims it. It is never reset, so one Prilarex
        /// document can match at most one 2B document.
        /// </summary>
        public bool Used { get; set; }
    }
}
