using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

public partial class ReceiptService
{
    /// <summary>
    /// The receipt of a posted document in a text format (58mm, 80mm or plain A4), one row per
    /// printed line. With totals the items sit in a fixed register table and the foot carries
    /// the tax, the rupees in words and E.&amp;O.E.; without, the receipt reads as it always did.
    /// </summary>
    /// <param name="withTotals">Null takes the choice from the shop's own print format.</param>
    private async Task<IReadOnlyList<ReceiptLine>> LinesAsync(Guid docId, string format, bool duplicate, bool? withTotals)
    {
        await using var db = dbs.Create();
        var doc = await db.Documents.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders)
            .SingleAsync(d => d.Id == docId);
        var store = await db.Stores.AsNoTracking().SingleAsync(s => s.Id == doc.StoreId);
        var policy = await SettingsStore.LoadPolicyAsync(db);
        var totals = withTotals ?? BillLayout.WithTotals(policy.PrintFormat);
        var width = Columns(format);
        // The printer may lack the ₹ glyph; the shop can ask for "Rs." instead.
        var rs = policy.PrintRsForRupee ? "Rs." : "₹";
        string Money(decimal v) => rs + Amount(v);
        var rule = new ReceiptLine(new string('-', width));
        var lines = new List<ReceiptLine>();

        lines.Add(new ReceiptLine(store.Name, true, true, true));
        foreach (var part in store.Address.Split('\n').Select(a => a.Trim()).Where(a => a != ""))
            lines.AddRange(Wrap(part, width).Select(t => new ReceiptLine(t, false, true)));
        if (store.Phone != "") lines.Add(new ReceiptLine("Ph: " + store.Phone, false, true));
        if (store.Gstin != "") lines.Add(new ReceiptLine("GSTIN: " + store.Gstin, false, true));
        lines.Add(new ReceiptLine(Title(doc, duplicate), true, true));
        lines.Add(new ReceiptLine(Spread("No: " + doc.DocNo, doc.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), width)));
        lines.AddRange(BillBuyer.Of(doc).TextLines(width).Select(t => new ReceiptLine(t)));
        lines.Add(rule);

        var items = doc.Lines.OrderBy(l => l.LineNo).ToList();
        if (totals)
        {
            // The register table: the item on its own line, then quantity, rate and amount in
            // fixed columns under their headings.
            lines.Add(new ReceiptLine(Row("Item / Qty", "Rate", "Amount", width), true));
            lines.Add(rule);
            foreach (var l in items)
            {
                lines.AddRange(Wrap(l.ProductName, width).Select(t => new ReceiptLine(t)));
                lines.Add(new ReceiptLine(Row($"  {Qty(l.Qty)} {l.Unit}", Amount(l.UnitPrice), Amount(l.LineTotal), width)));
            }
        }
        else
        {
            foreach (var l in items)
            {
                lines.AddRange(Wrap(l.ProductName, width).Select(t => new ReceiptLine(t)));
                lines.Add(new ReceiptLine(Spread($"  {Qty(l.Qty)} x {Amount(l.UnitPrice)}", Money(l.LineTotal), width)));
            }
        }
        lines.Add(rule);
        lines.Add(new ReceiptLine(Spread($"Items: {items.Count}", "Qty: " + Qty(items.Sum(l => l.Qty)), width)));
        var discount = doc.ItemDiscount + doc.SchemeDiscount + doc.BillDiscount;
        if (discount != 0) lines.Add(new ReceiptLine(Spread("Discount", Money(discount), width)));
        if (totals)
        {
            lines.Add(new ReceiptLine(Spread("Taxable value", Money(doc.Taxable), width)));
            if (doc.Igst != 0) lines.Add(new ReceiptLine(Spread("IGST", Money(doc.Igst), width)));
            if (doc.Cgst != 0 || doc.Sgst != 0)
            {
                lines.Add(new ReceiptLine(Spread("CGST", Money(doc.Cgst), width)));
                lines.Add(new ReceiptLine(Spread("SGST", Money(doc.Sgst), width)));
            }
            if (doc.Cess != 0) lines.Add(new ReceiptLine(Spread("Cess", Money(doc.Cess), width)));
        }
        if (doc.RoundOff != 0) lines.Add(new ReceiptLine(Spread("Round off", Money(doc.RoundOff), width)));
        lines.Add(new ReceiptLine(Spread("TOTAL", Money(doc.Total), width), true, false, true));
        if (totals)
            lines.AddRange(Wrap(AmountInWords.Rupees(doc.Total), width).Select(t => new ReceiptLine(t)));

        // What was paid, and how; the change goes back on the cash line.
        foreach (var t in doc.Tenders.Where(t => t.Amount != 0))
        {
            lines.Add(new ReceiptLine(Spread(t.Mode.Name(), Money(t.Mode == TenderMode.Cash ? t.Tendered : t.Amount), width)));
            if (t.Change != 0) lines.Add(new ReceiptLine(Spread("Change", Money(t.Change), width)));
        }
        // The saving on MRP is the customer's reason to keep the paper; lines in a packed unit
        // store the packet's MRP, so it is compared per line as stored.
        var saving = MrpSaving(items.Select(l => (l.Mrp, l.Qty, l.LineTotal)));
        if (saving > 0) lines.Add(new ReceiptLine($"You saved {Money(saving)} on MRP", true, true));

        lines.Add(rule);
        if (policy.ReceiptFooter.Trim() is { Length: > 0 } footer)
            lines.AddRange(Wrap(footer, width).Select(t => new ReceiptLine(t, false, true)));
        if (totals) lines.Add(new ReceiptLine(BillLayout.Eoe, false, true));
        // A real shop's paper carries the Melrotro QR; a practice shop's the software line.
        lines.Add(store.IsDemo
            ? new ReceiptLine(SoftwareLine, false, true)
            : new ReceiptLine("[Melrotro QR]", false, true, false, MelrotroQr.Link(store.Code, store.Id), MelrotroQr.Caption));
        return lines;
    }

    /// <summary>The heading under the shop's name: what the paper is, and DUPLICATE on a reprint.</summary>
    private static string Title(Document doc, bool duplicate)
    {
        var what = doc.Type switch
        {
            DocType.SaleReturn or DocType.CreditNote => "CREDIT NOTE",
            DocType.SaleChallan or DocType.CounterChallan => "DELIVERY CHALLAN",
            _ => doc.Regime == TaxRegime.Regular ? "TAX INVOICE" : "BILL OF SUPPLY",
        };
        return duplicate ? what + " (DUPLICATE)" : what;
    }

    /// <summary>Left text and right text on one line, the right one flush with the width; when
    /// both do not fit, they are kept apart by one space and the line runs long.</summary>
    private static string Spread(string left, string right, int width) =>
        left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;

    /// <summary>A register row: the first column takes what the two right-aligned money
    /// columns leave.</summary>
    private static string Row(string first, string rate, string amount, int width)
    {
        // Each money column is a quarter of the paper, at least ten characters.
        var col = Math.Max(10, width / 4);
        var left = Math.Max(1, width - 2 * col);
        return (first.Length > left ? first[..left] : first.PadRight(left)) + rate.PadLeft(col) + amount.PadLeft(col);
    }

    /// <summary>A quantity as printed: up to three decimals, no trailing zeros.</summary>
    private static string Qty(decimal q) => q.ToString("0.###", CultureInfo.InvariantCulture);
}
