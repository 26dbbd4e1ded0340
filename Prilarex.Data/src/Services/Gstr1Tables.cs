/*
 * Builds the GSTR-1 report tables from a prepared Gstr1Return, which already holds every section's
 * lines, the reconciliation figures and the checks. Section maps an index into Names to one
 * builder. Each builder fills a ReportTable: its title, its columns, a basis note that always
 * starts with the same filing caution, one row per line and a totals row laid out to match the
 * columns. Names and the switch in Section must stay in the same order, because Title looks up the
 * heading by the same index. ReconciliationLine sums the reconciliation up in one sentence.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// GSTR-1 as report tables: the sections of the return, its reconciliation against the books and the
/// lines to check. Enter opens the bill a line traces to.
/// </summary>
public static class Gstr1Tables
{
    /// <summary>
    /// The position of each name is the index that Section switches on and Title reads, so a new
    /// table needs both an entry here and a case at the same position in Section.
    /// </summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "Summary",
        "4A B2B",
        "5 B2C large",
        "7 B2C others",
        "8 Nil rated",
        "9B Credit notes (registered)",
        "9B Credit notes (unregistered)",
        "12 HSN B2B",
        "12 HSN B2C",
        "13 Documents",
        "Reconciliation",
        "Check these",
    ];

    /// <summary>
    /// Any i outside 0 to 11 throws. Indices 1, 2, 5 and 6 share Invoices and differ only in the
    /// list and the gstin and notes flags. i is passed on so each gets its own title. The heading
    /// for index 2 includes the B2C large limit for the period's end date, r.To.
    /// </summary>
    public static ReportTable Section(Gstr1Return r, int i)
        => i switch
        {
            0 => Summary(r),
            1 => Invoices(r, i, "Table 4A: invoices to registered customers (B2B), by customer GSTIN", r.B2b, gstin: true),
            2 => Invoices(r, i, "Table 5: inter-state invoices to unregistered customers above " +
                                $"₹{Inv.Inr(GstCommon.B2clLimit(r.To))} (B2C large)", r.B2cl, gstin: false),
            3 => B2cs(r),
            4 => Nil(r),
            5 => Invoices(r, i, "Table 9B: credit notes to registered customers (CDNR)",
                           r.Cdnr, gstin: true, notes: true),
            6 => Invoices(r, i, "Table 9B: credit notes to unregistered customers on B2C large " +
                                "invoices (CDNUR)", r.Cdnur, gstin: false, notes: true),
            7 => Hsn(r, b2b: true),
            8 => Hsn(r, b2b: false),
            9 => Docs(r),
            10 => Reconciliation(r),
            11 => Checks(r),
            _ => throw new ArgumentOutOfRangeException(nameof(i)),
        };

    public static string ReconciliationLine(Gstr1Return r)
    {
        // With no reconciliation figures there is nothing to report, so the caller gets an empty
        // string rather than a sentence.
        if (r.Reconciliation.Count == 0) return "";
        // The net of the tables is needed only for the reconciled message, which quotes its
        // taxable value and tax.
        var back = r.NetOfTables();

        if (r.Reconciles)
            return $"Reconciled: taxable value ₹{Inv.Inr(back.Taxable)} and GST ₹{Inv.Inr(back.Tax)} in " +
                   $"GSTR-1 match the GST summary and the sale registers for " +
                   $"{GstCommon.PeriodName(r.From, r.To)}.";

        // Only the first mismatching figure is spelled out, and the count says how many there are.
        // For example, 2 mismatches out of 5 figures gives "Does not reconcile (2 of 5 figures)"
        // followed by the first one's books, return and difference.
        var bad = r.Reconciliation.Where(x => !x.Matches).ToList();
        var first = bad[0];

        return $"Does not reconcile ({bad.Count} of {r.Reconciliation.Count} figures): {first.What}: " +
               $"books ₹{Inv.Inr(first.Books)}, GSTR-1 ₹{Inv.Inr(first.Return)}, " +
               $"difference ₹{Inv.Inr(first.Difference)}. See the Reconciliation and Check these tables.";
    }

    /// <summary>
    /// For index 1 this gives "GSTR-1 &lt;period name&gt; · 4A B2B", so each tab's title carries
    /// the same period wording as ReconciliationLine.
    /// </summary>
    private static string Title(Gstr1Return r, int i) => $"GSTR-1 {GstCommon.PeriodName(r.From, r.To)} · {Names[i]}";

    /// <summary>
    /// With empty words the fixed caution stands alone, with no trailing space. Otherwise the words
    /// follow it after a space.
    /// </summary>
    private static string Basis(string words)
        => words == ""
            ? "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it."
            : "Check with your CA before filing. Melrotro Prilarex prepares this return; it does not file it. " + words;

    // ------------------------------------------------------------------ Summary

    /// <summary>
    /// Every table at a glance: counts and the money columns.
    /// </summary>
    private static ReportTable Summary(Gstr1Return r)
    {
        // Adds up the Amounts of a list of invoices or notes, for one summary row.
        Gstr1Amounts Of(IEnumerable<Gstr1Invoice> xs) => Gstr1Amounts.Sum(xs.Select(x => x.Amounts));

        var t = new ReportTable
        {
            Title = Title(r, 0),
            Columns =
            [
                new ReportColumn("Table", ColKind.Text), new ReportColumn("What", ColKind.Text),
                new ReportColumn("Count", ColKind.Int),
                new ReportColumn("Taxable", ColKind.Money), new ReportColumn("IGST", ColKind.Money),
                new ReportColumn("CGST", ColKind.Money), new ReportColumn("SGST", ColKind.Money),
                new ReportColumn("Cess", ColKind.Money),
            ],
            Basis = Basis($"GSTIN {r.Gstin}, return period {r.Fp}. Credit notes (9B) are taken off in the net line. " +
                          $"HSN summary needs at least {r.HsnDigits} digits."),
        };

        One("4A", "B2B invoices (registered customers)", r.B2b.Count, Of(r.B2b));
        One("5", "B2C large invoices (inter-state)", r.B2cl.Count, Of(r.B2cl));
        One("7", "B2C others, by state and rate (net of their credit notes)",
            r.B2cs.Count, Gstr1Amounts.Sum(r.B2cs.Select(x => x.Amounts)));
        // Table 8 carries no tax, so the nil-rated, exempted and non-GST values are added into the
        // first amount and the other four are zero.
        One("8", "Nil rated, exempted and non-GST", r.Nil.Count,
            new Gstr1Amounts(r.Nil.Sum(n => n.NilRated + n.Exempted + n.NonGst), 0, 0, 0, 0));
        One("9B", "Credit notes to registered customers (taken off)", r.Cdnr.Count, Of(r.Cdnr));
        One("9B", "Credit notes to unregistered customers (taken off)", r.Cdnur.Count, Of(r.Cdnur));
        One("12", "HSN summary (B2B and B2C tabs)", r.Hsn.Count, r.HsnTotal());
        // The documents row has only a count, so its money cells are null and it is added directly
        // rather than through One.
        t.Rows.Add(new ReportRow(["13", "Documents issued (net of cancelled)", r.Docs.Sum(d => d.NetIssued),
            null, null, null, null, null]));

        // This row appears only when some bills were made off the regular scheme, so a normal
        // period shows no empty line for it.
        if (r.NotInReturnBills > 0)
            One("", "Not in GSTR-1: bills made off the regular GST scheme", r.NotInReturnBills, r.NotInReturn);

        // The Net totals come from NetOfTables, not from adding up the rows above, so the HSN and
        // documents rows do not change the net.
        var net = r.NetOfTables();
        t.Totals = ["Net", "4A + 5 + 7 + 8 − 9B", null, net.Taxable, net.Igst, net.Cgst, net.Sgst, net.Cess];

        return t;

        // Local function that writes one summary row. It reads t, which is already assigned before
        // the first call.
        void One(string table, string what, int count, Gstr1Amounts a)
            => t.Rows.Add(new ReportRow([table, what, count, a.Taxable, a.Igst, a.Cgst, a.Sgst, a.Cess]));
    }

    // ------------------------------------------------------------------ 4A, 5, 9B: one line per rate

    private static ReportTable Invoices(Gstr1Return r, int i, string what, IReadOnlyList<Gstr1Invoice> invoices,
        bool gstin, bool notes = false)
    {
        // The columns depend on the flags: GSTIN only when gstin is true, and Against bill only
        // for notes. The row and totals code below adds cells in the same order and under the same
        // conditions, so the three must change together.
        var cols = new List<ReportColumn>
        {
            new("Date", ColKind.Date),
            new(notes ? "Note no." : "Invoice no.", ColKind.Text),
            new("Customer", ColKind.Text),
        };
        if (gstin) cols.Add(new("GSTIN", ColKind.Text));
        cols.AddRange(
        [
            new("Place of supply", ColKind.Text),
            new(notes ? "Note value" : "Invoice value", ColKind.Money),
            new("Rate", ColKind.Percent),
            new("Taxable", ColKind.Money), new("IGST", ColKind.Money),
            new("CGST", ColKind.Money), new("SGST", ColKind.Money),
            new("Cess", ColKind.Money),
        ]);
        if (notes) cols.Add(new("Against bill", ColKind.Text));

        var t = new ReportTable
        {
            Title = Title(r, i),
            Columns = cols,
            Basis = Basis(what + (notes ? ". Each note in the month it was made; the portal no longer asks for the bill's number." : ".") +
                          " One line per GST rate; the value is on the first line."),
        };

        foreach (var inv in invoices)
        {
            // One row per item, that is per GST rate on the bill. An invoice with no items gives
            // no rows, but it still counts in the totals below, which are built from the invoice
            // list.
            for (int k = 0; k < inv.Items.Count; k++)
            {
                var it = inv.Items[k];
                // Date, number and customer are repeated on every rate line, so each row reads on
                // its own.
                var row = new List<object?> { inv.Date, inv.Number, inv.PartyName };
                if (gstin) row.Add(inv.Gstin);
                // The invoice value goes only on the first line, so it is not repeated for each
                // rate. An invoice worth ₹11,800 with lines at 5 % and 18 % shows 11,800 on the
                // first row and a blank on the second.
                row.AddRange(
                [
                    GstCommon.StateLabel(inv.Pos),
                    k == 0 ? inv.Value : null,
                    it.Rate,
                    it.Amounts.Taxable, it.Amounts.Igst, it.Amounts.Cgst, it.Amounts.Sgst, it.Amounts.Cess,
                ]);
                if (notes) row.Add(inv.Against);

                // Every rate line of the invoice carries the same DrillDocId, so whichever line is
                // chosen traces to the same bill.
                t.Rows.Add(new ReportRow(row.ToArray(), DrillDocId: inv.DocId));
            }
        }

        // The money totals come from the invoice-level Amounts, not from adding up the item rows.
        var tot = Gstr1Amounts.Sum(invoices.Select(x => x.Amounts));
        var total = new List<object?> { "Total" };
        // The cells fill the columns in order. "Total" goes under Date and the count under the
        // number column. The customer cell is null, the GSTIN cell holds a distinct count, and
        // after it come place of supply, value, rate, the five amounts and, for notes, Against
        // bill.
        if (notes) total.Add($"{invoices.Count} notes"); else total.Add($"{invoices.Count} invoices");
        total.Add(null);
        // Counts customers, not invoices: three invoices to two GSTINs give "2 GSTIN".
        if (gstin) total.Add($"{invoices.Select(x => x.Gstin).Distinct().Count()} GSTIN");
        total.AddRange([null, invoices.Sum(x => x.Value), null, tot.Taxable, tot.Igst, tot.Cgst, tot.Sgst, tot.Cess]);
        if (notes) total.Add(null);
        t.Totals = total.ToArray();

        return t;
    }

    // ------------------------------------------------------------------ 7

    private static ReportTable B2cs(Gstr1Return r)
    {
        var t = new ReportTable
        {
            Title = Title(r, 3),
            Columns =
            [
                new("Place of supply", ColKind.Text), new("Supply", ColKind.Text),
                new("Rate", ColKind.Percent),
                new("Taxable", ColKind.Money), new("IGST", ColKind.Money),
                new("CGST", ColKind.Money), new("SGST", ColKind.Money),
                new("Cess", ColKind.Money),
            ],
            Basis = Basis("Table 7: sales to unregistered customers that are not B2C large, by place of supply " +
                          "and rate, less the credit notes made against them this period."),
        };

        // One row per state, supply type and rate entry, in the order the return holds them. The
        // supply type is taken from InterState.
        foreach (var b in r.B2cs)
            t.Rows.Add(new ReportRow(
            [
                GstCommon.StateLabel(b.Pos), b.InterState ? "Inter-state" : "Intra-state", b.Rate,
                b.Amounts.Taxable, b.Amounts.Igst, b.Amounts.Cgst, b.Amounts.Sgst, b.Amounts.Cess,
            ]));

        var tot = Gstr1Amounts.Sum(r.B2cs.Select(x => x.Amounts));
        t.Totals = ["Total", $"{r.B2cs.Count} rows", null, tot.Taxable, tot.Igst, tot.Cgst, tot.Sgst, tot.Cess];

        return t;
    }

    // ------------------------------------------------------------------ 8

    private static ReportTable Nil(Gstr1Return r)
    {
        var t = new ReportTable
        {
            Title = Title(r, 4),
            Columns =
            [
                new("Supply", ColKind.Text),
                new("Nil rated", ColKind.Money), new("Exempted", ColKind.Money), new("Non-GST", ColKind.Money),
            ],
            Basis = Basis("Table 8: lines with GST 0 %, less their credit notes, by the item's GST type in " +
                          "Item Master: Exempt and Non-GST as marked; Nil rated, and a Taxable item at 0 %, nil rated."),
        };

        foreach (var n in r.Nil)
            t.Rows.Add(new ReportRow([n.Description, n.NilRated, n.Exempted, n.NonGst]));

        // Each money kind is totalled in its own column. The Summary tab instead adds all three
        // kinds into one figure.
        t.Totals = ["Total", r.Nil.Sum(n => n.NilRated), r.Nil.Sum(n => n.Exempted), r.Nil.Sum(n => n.NonGst)];

        return t;
    }

    // ------------------------------------------------------------------ 12

    private static ReportTable Hsn(Gstr1Return r, bool b2b)
    {
        // Table 12 is split into two tabs on the B2b flag. Index 7 takes the registered lines and
        // index 8 the rest, and each tab totals only its own rows.
        var rows = r.Hsn.Where(h => h.B2b == b2b).ToList();

        var t = new ReportTable
        {
            Title = Title(r, b2b ? 7 : 8),
            Columns =
            [
                new("HSN", ColKind.Text), new("Item (first on the bills)", ColKind.Text),
                new("UQC", ColKind.Text), new("Qty", ColKind.Qty), new("Rate", ColKind.Percent),
                new("Taxable", ColKind.Money), new("IGST", ColKind.Money),
                new("CGST", ColKind.Money), new("SGST", ColKind.Money),
                new("Cess", ColKind.Money),
            ],
            Basis = Basis($"Table 12, {(b2b ? "B2B tab: sales to registered customers" : "B2C tab: sales to unregistered customers")}, " +
                          $"less credit notes, by HSN, unit and rate, as saved on each bill line. " +
                          $"At least {r.HsnDigits} HSN digits (6 when last year's turnover was above ₹5 crore; " +
                          $"Prilarex's books: ₹{Inv.Inr(r.TurnoverLastYear)}). " +
                          "Services (HSN 99…) have UQC NA. " +
                          "Lines with no usable HSN are listed in Check these, never given a made-up one."),
        };

        foreach (var h in rows)
            t.Rows.Add(new ReportRow([h.Hsn, h.Description, h.Uqc, h.Qty, h.Rate,
                h.Amounts.Taxable, h.Amounts.Igst, h.Amounts.Cgst, h.Amounts.Sgst, h.Amounts.Cess]));

        var tot = Gstr1Amounts.Sum(rows.Select(x => x.Amounts));
        // UQC, quantity and rate are left blank in the totals because the rows can mix units and
        // rates.
        t.Totals = ["Total", $"{rows.Count} rows", null, null, null,
            tot.Taxable, tot.Igst, tot.Cgst, tot.Sgst, tot.Cess];

        return t;
    }

    // ------------------------------------------------------------------ 13

    private static ReportTable Docs(Gstr1Return r)
    {
        var t = new ReportTable
        {
            Title = Title(r, 9),
            Columns =
            [
                new("Nature of document", ColKind.Text), new("Series", ColKind.Text),
                new("From", ColKind.Text), new("To", ColKind.Text),
                new("Total", ColKind.Int), new("Cancelled", ColKind.Int), new("Net issued", ColKind.Int),
            ],
            Basis = Basis("Table 13: every sale bill and credit note number dated in this period, by series. " +
                          "A cancelled bill is counted as cancelled and is in no other table."),
        };

        foreach (var d in r.Docs)
            t.Rows.Add(new ReportRow([d.NatureName, d.Series, d.From, d.To, d.Total, d.Cancelled, d.NetIssued]));

        // The column totals let Total minus Cancelled be compared with Net issued across all
        // series.
        t.Totals = ["Total", null, null, null, r.Docs.Sum(d => d.Total), r.Docs.Sum(d => d.Cancelled),
            r.Docs.Sum(d => d.NetIssued)];

        return t;
    }

    // ------------------------------------------------------------------ Reconciliation: against the books

    private static ReportTable Reconciliation(Gstr1Return r)
    {
        var t = new ReportTable
        {
            Title = Title(r, 10),
            Columns =
            [
                new("Figure", ColKind.Text), new("Books", ColKind.Money),
                new("GSTR-1", ColKind.Money), new("Difference", ColKind.Money),
                new("Result", ColKind.Text),
            ],
            Basis = Basis(r.NotInReturnBills > 0
                ? $"Books: Reports › GST summary and the sale registers for the same dates, less the " +
                  $"{r.NotInReturnBills} bills made off the regular scheme."
                : "Books: Reports › GST summary and the sale registers for the same dates."),
        };

        // Each figure shows both sides and their difference. The Result comes from the figure's
        // own Matches flag.
        foreach (var d in r.Reconciliation)
            t.Rows.Add(new ReportRow([d.What, d.Books, d.Return, d.Difference, d.Matches ? "OK" : "DOES NOT MATCH"]));

        // The first cell states the outcome. With no mismatches it reads as matching, otherwise it
        // gives the count of figures that do not match.
        t.Totals = [r.Reconciles ? "All figures match" : $"{r.Reconciliation.Count(x => !x.Matches)} figures do not match",
            null, null, null, null];

        return t;
    }

    // ------------------------------------------------------------------ Check these

    /// <summary>
    /// One row for every line the return asks a person to check. Enter opens the bill, where the line is fixed.
    /// </summary>
    private static ReportTable Checks(Gstr1Return r)
    {
        var t = new ReportTable
        {
            Title = Title(r, 11),
            Columns =
            [
                new("Table", ColKind.Text), new("Check this", ColKind.Text),
            ],
            Basis = Basis("Fix what Prilarex can fix (Item Master, Ledger Master), then open GSTR-1 again. " +
                          "Enter opens the bill."),
        };

        // Each check keeps its DrillDocId, so the row traces to the bill where the line is fixed.
        foreach (var c in r.Checks)
            t.Rows.Add(new ReportRow([c.Table, c.Words], DrillDocId: c.DocId));

        // An empty list still gives a totals row, "Nothing to check", instead of a zero count.
        t.Totals = ["Total", r.Checks.Count == 0 ? "Nothing to check" : $"{r.Checks.Count} to check"];

        return t;
    }
}
