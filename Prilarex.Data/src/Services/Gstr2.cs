/*
 * Builds a GSTR-2 purchase register for a period from purchase bills and returns, and turns it
 * into a report table. Build sums each document's lines and flips the sign of returns. It decides
 * per document whether input tax credit applies and why, counts documents without a supplier GSTIN
 * that carry tax, and sorts the rows. Table then lays the rows out column by column. Its totals
 * come from ItcTotal, which adds only rows flagged as carrying ITC, so they can differ from the
 * column sums on screen.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>GSTR-2 purchase register: every purchase bill and every purchase return of a period.</summary>
public sealed record Gstr2PurchaseRow(string SupplierGstin, string Supplier, string BillNo,
    DateOnly? BillDate, DateOnly EntryDate, string PrilarexNo, string Kind,
    decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, decimal Cess,
    bool Itc, string ItcText, Guid DocId)
{
    /// <summary>
    /// Adds the four tax heads of the already signed amounts, so a return row gives a negative tax.
    /// </summary>
    public decimal Tax => Igst + Cgst + Sgst + Cess;
}

/// <summary>
/// Holds a built register; its rows and notes are filled only by Build and read by ItcTotal and
/// Table.
/// </summary>
public sealed class Gstr2Register
{
    public string Gstin { get; init; } = "";
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public List<Gstr2PurchaseRow> Rows { get; init; } = [];
    public List<string> Notes { get; init; } = [];

    /// <summary>Input tax credit of the rows that carry it; returns reduce it.</summary>
    public Gstr3bAmounts ItcTotal => Rows.Where(r => r.Itc)
        .Aggregate(Gstr3bAmounts.Zero, (a, r) => a + new Gstr3bAmounts(r.Taxable, r.Igst, r.Cgst, r.Sgst, r.Cess));

    /// <param name="docs">Every purchase bill and purchase return of the period, fully loaded (lines included).</param>
    internal static Gstr2Register Build(Store store, IEnumerable<Document> docs, DateOnly from, DateOnly to)
    {
        // itcLost collects the net GST on taxed documents that have no supplier GSTIN, and lost
        // counts those documents.
        var rows = new List<Gstr2PurchaseRow>();
        decimal itcLost = 0; int lost = 0;
        foreach (var d in docs)
        {
            // Any type other than Purchase is treated as a return and gets sign -1.
            int sign = d.Type == DocType.Purchase ? +1 : -1;
            var amt = d.Lines.Aggregate(Gstr3bAmounts.Zero, (a, l) => a + Gstr3bAmounts.Of(l));
            // Trimmed and upper-cased, so the GSTIN check, the sort and the row all see the same
            // text, and blank input becomes "".
            string gstin = d.PartyGstin.Trim().ToUpperInvariant();
            bool hasTax = amt.Tax != 0;

            bool itc; string text;
            // The first branch that fits wins. A document entered outside the Regular regime is
            // never counted as lost credit, even when it has no GSTIN.
            if (d.Regime != TaxRegime.Regular)
            {
                itc = false; text = "No: entered while the shop was not under Regular GST";
            }
            else if (gstin == "")
            {
                itc = false; text = "No: the supplier has no GSTIN";
                // A return is subtracted. For example, a bill with 180 of tax and a return with
                // 18, both without GSTIN, give lost = 2 and itcLost = 162.
                if (hasTax) { lost++; itcLost += sign * amt.Tax; }
            }
            else if (!hasTax)
            {
                itc = false; text = "No GST on this bill";
            }
            else if (!GstCommon.GstinValid(gstin))
            {
                // ITC is still claimed here; only the text flags the GSTIN for checking, so
                // ItcTotal includes these rows.
                itc = true; text = "Check: the supplier GSTIN is not a valid GSTIN";
            }
            else
            {
                itc = true; text = sign > 0 ? "Yes" : "Yes (reduces ITC)";
            }

            // A return is shown with reversed sign.
            var signed = sign > 0 ? amt : Gstr3bAmounts.Zero - amt;
            // The row keeps the signed amounts, so ItcTotal can add rows directly and returns
            // lower the total.
            rows.Add(new Gstr2PurchaseRow(
                gstin, d.PartyName, d.RefNo, d.RefDate, d.BusinessDate, d.DocNo,
                sign > 0 ? "Bill" : "Return",
                signed.Taxable, signed.Igst, signed.Cgst, signed.Sgst, signed.Cess, itc, text, d.Id));
        }

        // Sort keys are GSTIN, then bill date (falling back to entry date when missing), then bill
        // number, then PrilarexNo, giving a fixed order for equal suppliers.
        var r2 = new Gstr2Register
        {
            Gstin = store.Gstin, From = from, To = to,
            // Unregistered suppliers sort last.
            Rows = rows.OrderBy(x => x.SupplierGstin == "" ? 1 : 0).ThenBy(x => x.SupplierGstin, StringComparer.Ordinal)
                       .ThenBy(x => x.BillDate ?? x.EntryDate)
                       .ThenBy(x => x.BillNo, StringComparer.Ordinal).ThenBy(x => x.PrilarexNo, StringComparer.Ordinal).ToList(),
        };

        // This note appears only when some taxed document lacks a GSTIN; the next note is added on
        // every build.
        if (lost > 0)
            r2.Notes.Add($"{lost} purchase document(s) have no supplier GSTIN: ₹{Core.Inv.Inr(itcLost)} of GST on them " +
                $"is not input tax credit. If the supplier is registered, add the GSTIN in Masters › Suppliers " +
                $"and change the bill (Transactions › Change a purchase bill).");
        r2.Notes.Add("Since 1 Jan 2022 ITC can be taken only for bills in your GSTR-2B (CGST Act s.16(2)(aa)): " +
            "press F3 to load the GSTR-2B and match it.");
        return r2;
    }

    /// <summary>
    /// Each ReportRow value sits in the same position as its column, and there are 13 in all.
    /// </summary>
    public ReportTable Table()
    {
        var t = new ReportTable
        {
            Title = $"GSTR-2 purchase register {GstCommon.PeriodName(From, To)}" + (Gstin == "" ? "" : $" · GSTIN {Gstin}"),
            Columns = [
                new ReportColumn("Supplier GSTIN", ColKind.Text, false), new ReportColumn("Supplier", ColKind.Text, false),
                new ReportColumn("Bill no", ColKind.Text, false),
                new ReportColumn("Bill date", ColKind.Date, false), new ReportColumn("Entered", ColKind.Date, false),
                new ReportColumn("Prilarex no", ColKind.Text, false),
                new ReportColumn("Type", ColKind.Text, false), new ReportColumn("Taxable value", ColKind.Money, false),
                new ReportColumn("IGST", ColKind.Money, false), new ReportColumn("CGST", ColKind.Money, false),
                new ReportColumn("SGST", ColKind.Money, false), new ReportColumn("Cess", ColKind.Money, false),
                new ReportColumn("Input tax credit", ColKind.Text, false)],
            Basis = "Purchase bills and purchase returns entered in the period, as saved. Returns reduce ITC in the " +
                "month they are entered. Totals are of the rows that carry ITC. Check with your CA before filing. " +
                "Melrotro Prilarex prepares this return; it does not file it.",
        };
        foreach (var x in Rows)
            t.Rows.Add(new ReportRow([
                x.SupplierGstin, x.Supplier, x.BillNo, x.BillDate, x.EntryDate, x.PrilarexNo, x.Kind,
                x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Cess, x.ItcText],
                DrillDocId: x.DocId));
        var tot = ItcTotal;
        // The totals array also has 13 slots: null for the two date columns, empty text for the
        // others.
        t.Totals = ["Total ITC", "", "", null, null, "", "", tot.Taxable, tot.Igst, tot.Cgst, tot.Sgst, tot.Cess, ""];
        return t;
    }
}
